/*
 * Closes the generic client helper over any test message type.
 */
using RaldaNo.TDMessage.Core;

namespace RaldaNo.TDMessage.Core.Tests
{
	public class TestClientHelper<T> : MessageClientHelper<T>
	{
	}
}
