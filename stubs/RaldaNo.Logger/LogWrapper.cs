// Stand-in for the maker's RaldaNo.Logger library: hands each call on to a log4net logger.
using System;
using log4net;

namespace RaldaNo.Logger
{
	public class LogWrapper : ILogWrapper
	{
		public LogWrapper(ILog log)
		{
			m_Log = log;
		}

		public void Debug(string message) => m_Log.Debug(message);
		public void DebugFormat(string format, params object[] args) => m_Log.DebugFormat(format, args);
		public void Info(string message) => m_Log.Info(message);
		public void Warn(string message, Exception exception) => m_Log.Warn(message, exception);
		public void WarnFormat(string format, params object[] args) => m_Log.WarnFormat(format, args);
		public void Error(string message, Exception exception) => m_Log.Error(message, exception);

		private readonly ILog m_Log;
	}
}
