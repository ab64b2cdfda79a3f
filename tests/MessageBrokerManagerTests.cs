/*
 * Checks the provider registry of MessageBrokerManager<TestMessage>. A provider registered by
 * assembly name or by Assembly stays under its name, and reusing a taken name returns the kept
 * provider. An assembly with no provider class fails with a message naming the dll. Unregistering
 * takes the provider's consumers off the shared broker.
 */
using System;
using Xunit;

// MessageBrokerManager<T> and IsolationMode are static per T, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaNo.TDMessage.Core.Tests
{
	public class MessageBrokerManagerTests
	{
		[Fact]
		public void RegisterProviderByAssemblyNameOrAssemblyKeepsItUnderItsName()
		{
			var byName = MessageBrokerManager<TestMessage>.RegisterProvider(MessageBrokerManager<TestMessage>.DefaultProviderName, "InMemoryBroker");
			var byAssembly = MessageBrokerManager<TestMessage>.RegisterProvider("byAssembly", byName.GetType().Assembly);

			Assert.NotSame(byName, byAssembly);
			Assert.Same(byName, MessageBrokerManager<TestMessage>.Default);
			Assert.Same(byAssembly, MessageBrokerManager<TestMessage>.GetProvider("byAssembly"));
			// The name is already taken, so the stored provider comes back and the unknown
			// assembly name raises no error.
			Assert.Same(byAssembly, MessageBrokerManager<TestMessage>.RegisterProvider("byAssembly", "NoSuchAssembly"));

			// Frees the default name for the other tests, which run one after another.
			MessageBrokerManager<TestMessage>.UnregisterProvider(MessageBrokerManager<TestMessage>.DefaultProviderName);
		}

		[Fact]
		public void RegisterProviderFailsOnAnAssemblyWithoutProviderClass()
		{
			// The library's own assembly holds only the open MessageBrokerProvider<> itself.
			var e = Assert.Throws<Exception>(() => MessageBrokerManager<TestMessage>.RegisterProvider("none", typeof(MessageBrokerProvider<>).Assembly));

			Assert.Contains("Failed to find a class derived from", e.Message);
			Assert.Contains("RaldaNo.TDMessage.Core.dll", e.Message);
			Assert.Null(MessageBrokerManager<TestMessage>.GetProvider("none"));
		}

		[Fact]
		public void UnregisterProviderTakesItsConsumersOffTheBroker()
		{
			MessageBrokerProviderTests.Connect("gone", "unregister").QueueSubscribe("q", new Inbox().Take);
			var sender = MessageBrokerProviderTests.Connect("sender", "unregister");

			MessageBrokerManager<TestMessage>.UnregisterProvider("gone");
			// Unregistering a name that was never registered is expected to pass silently.
			MessageBrokerManager<TestMessage>.UnregisterProvider("unknown");
			sender.QueueSend("q", new TestMessage {Text = "1"});

			Assert.Null(MessageBrokerManager<TestMessage>.GetProvider("gone"));
			// No consumer of q remains on the "unregister" broker, so "1" is left waiting in the
			// queue.
			Assert.False(sender.QueueIsEmpty("q"));
		}
	}
}
