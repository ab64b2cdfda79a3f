/*
 * A chat text whose Serialize ignores the serializer choice and returns the text's UTF-8 bytes.
 */
using System.Text;
using RaldaNo.TDMessage.Core;

namespace Example
{
	public class ChatMessage
	{
		public string Text { get; set; }

		public static byte[] Serialize(ChatMessage message, MessageSerializerEnum serializer) => Encoding.UTF8.GetBytes(message.Text);
	}
}
