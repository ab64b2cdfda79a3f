/*
 * A parameterless callback that gives a true or false answer.
 */
namespace RaldaNo.TDMessage.Core
{
	public delegate bool GetBoolValueDelegate();
}
