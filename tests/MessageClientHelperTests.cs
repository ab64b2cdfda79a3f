using System;
using Xunit;

namespace RaldaNo.TDMessage.Core.Tests
{
	public class MessageClientHelperTests
	{
		[Fact]
		public void InitMessengerRejectsMissingSettingsWithoutShowingThePassword()
		{
			using var helper = new TestClientHelper<TestMessage>();

			var e = Assert.Throws<Exception>(() => helper.InitMessenger("InMemoryBroker", "broker", "localhost", null, "guest", "secret"));

			Assert.StartsWith("Incorrect Messenger Settings", e.Message);
			Assert.DoesNotContain("secret", e.Message);
			Assert.Null(helper.MessageClient);
		}
	}
}
