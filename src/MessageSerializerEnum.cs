/*
 * Serializer choices passed to Serialize; Default is the only member.
 */
namespace RaldaNo.TDMessage.Core
{
	public enum MessageSerializerEnum
	{
		Default
	}
}
