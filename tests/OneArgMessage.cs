/*
 * Test message whose Serialize takes only the message and returns no bytes.
 */
namespace RaldaNo.TDMessage.Core.Tests
{
	public class OneArgMessage
	{
		public static byte[] Serialize(OneArgMessage message) => new byte[0];
	}
}
