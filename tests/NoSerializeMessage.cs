/*
 * A message type with no static Serialize method, for the failure test.
 */
namespace RaldaNo.TDMessage.Core.Tests
{
	public class NoSerializeMessage
	{
	}
}
