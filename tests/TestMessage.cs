using System.Text;
using RaldaNo.TDMessage.Core;

namespace RaldaNo.TDMessage.Core.Tests
{
	public class TestMessage
	{
		public string Text { get; set; }

		// Takes null too, so that only the helper's own check keeps a null message from a queue.
		public static byte[] Serialize(TestMessage message, MessageSerializerEnum serializer) => Encoding.UTF8.GetBytes(message?.Text ?? string.Empty);
	}
}
