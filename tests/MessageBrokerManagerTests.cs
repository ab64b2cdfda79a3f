using System;
using Xunit;

namespace RaldaNo.TDMessage.Core.Tests
{
	public class MessageBrokerManagerTests
	{
		[Fact]
		public void RegisterProviderFailsOnAnAssemblyWithoutProviderClass()
		{
			// The library's own assembly holds only the open MessageBrokerProvider<> itself.
			var e = Assert.Throws<Exception>(() => MessageBrokerManager<TestMessage>.RegisterProvider("none", typeof(MessageBrokerProvider<>).Assembly));

			Assert.Contains("Failed to find a class derived from", e.Message);
			Assert.Contains("RaldaNo.TDMessage.Core.dll", e.Message);
			Assert.Null(MessageBrokerManager<TestMessage>.GetProvider("none"));
		}
	}
}
