using System.Text;
using RaldaNo.TDMessage.Core;

namespace RaldaNo.TDMessage.Core.Tests
{
	public class TestMessage
	{
		public string Text { get; set; }

		public static byte[] Serialize(TestMessage message, MessageSerializerEnum serializer) => Encoding.UTF8.GetBytes(message.Text);
	}
}
