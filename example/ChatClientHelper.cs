/*
 * Closes the generic message client helper over ChatMessage.
 */
using RaldaNo.TDMessage.Core;

namespace Example
{
	public class ChatClientHelper : MessageClientHelper<ChatMessage>
	{
	}
}
