// Stand-in for the maker's RaldaNo.Logger library: one log4net logger per type.
using System;
using log4net;

namespace RaldaNo.Logger
{
	public static class LogWrapperManager
	{
		public static ILogWrapper GetLogWrapper(Type type) => new LogWrapper(LogManager.GetLogger(type));
	}
}
