// Stand-in for the maker's RaldaNo.Logger library, which cannot be had: only the members the
// library calls, each handed on to log4net.
using System;

namespace RaldaNo.Logger
{
	public interface ILogWrapper
	{
		void Debug(string message);
		void DebugFormat(string format, params object[] args);
		void Info(string message);
		void Warn(string message, Exception exception);
		void WarnFormat(string format, params object[] args);
		void Error(string message, Exception exception);
	}
}
