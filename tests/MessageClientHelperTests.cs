/*
 * Tests the client helper on the InMemoryBroker provider. The cases are the InitMessenger settings
 * check, registration and connection of the default provider, Dispose unregistering it, finding
 * the message type's Serialize, call order of the async sends, IsolationMode, and skipped queue
 * sends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RaldaNo.TDMessage.Core.Tests
{
	public class MessageClientHelperTests
	{
		private static TestClientHelper<T> Init<T>(string brokerName)
		{
			var helper = new TestClientHelper<T>();
			helper.InitMessenger("InMemoryBroker", brokerName, "localhost", 5672, "guest", "guest");
			return helper;
		}

		/// <summary>
		/// Starts five sends without awaiting each one, then expects the texts "0" to "4" in call
		/// order.
		/// </summary>
		private static void AssertArriveInCallOrder(Inbox inbox, Func<TestMessage, Task> send)
		{
			var texts = Enumerable.Range(0, 5).Select(i => i.ToString()).ToArray();
			Task.WaitAll(texts.Select(t => send(new TestMessage {Text = t})).ToArray());
			Assert.Equal(texts, texts.Select(t => inbox.Next()).ToArray());
		}

		[Fact]
		public void InitMessengerRejectsMissingSettingsWithoutShowingThePassword()
		{
			using var helper = new TestClientHelper<TestMessage>();

			// A null port counts as a missing setting, and the error message must not show the
			// password.
			var e = Assert.Throws<Exception>(() => helper.InitMessenger("InMemoryBroker", "broker", "localhost", null, "guest", "secret"));

			Assert.StartsWith("Incorrect Messenger Settings", e.Message);
			Assert.DoesNotContain("secret", e.Message);
			// A failed InitMessenger leaves no MessageClient.
			Assert.Null(helper.MessageClient);
		}

		[Fact]
		public void InitMessengerRegistersAndConnectsTheDefaultProvider()
		{
			using var helper = Init<TestMessage>("init");

			Assert.Same(MessageBrokerManager<TestMessage>.Default, helper.MessageClient);
			Assert.True(helper.MessageClient.IsConnected);
		}

		[Fact]
		public void DisposeUnregistersTheDefaultProvider()
		{
			Init<TestMessage>("dispose").Dispose();

			Assert.Null(MessageBrokerManager<TestMessage>.Default);
		}

		[Fact]
		public void SerializeIsFoundInEitherShape()
		{
			// OneArgMessage's Serialize takes only the message, with no serializer argument.
			using var helper = Init<OneArgMessage>("oneArg");
			using var received = new ManualResetEventSlim();
			helper.MessageClient.TopicSubscribe("t", m =>
			{
				received.Set();
				return true;
			});
			helper.BroadcastMessage(null, "t", new OneArgMessage());
			Assert.True(received.Wait(5000));

			// NoSerializeMessage has no Serialize, so the manager's type initialization fails. The
			// assert accepts a TypeInitializationException thrown directly or one wrapped as the
			// inner exception.
			var e = Assert.ThrowsAny<Exception>(() => MessageBrokerManager<NoSerializeMessage>.RegisterProvider("none", "InMemoryBroker"));
			Assert.IsType<TypeInitializationException>(e.InnerException ?? e);
		}

		[Fact]
		public async Task BroadcastMessageAsyncKeepsCallOrderAndIsolationModeSkipsIt()
		{
			using var helper = Init<TestMessage>("broadcast");
			var inbox = new Inbox();
			helper.MessageClient.TopicSubscribe("t", inbox.Take);

			AssertArriveInCallOrder(inbox, m => helper.BroadcastMessageAsync(null, "t", m));

			// While IsolationMode answers true, neither broadcast form may deliver, so the next
			// text is "open".
			MessageClientHelper<TestMessage>.IsolationMode = () => true;
			helper.BroadcastMessage(null, "t", new TestMessage {Text = "isolated"});
			await helper.BroadcastMessageAsync(null, "t", new TestMessage {Text = "isolated"});
			// Reset to null so that the static setting does not carry into later tests.
			MessageClientHelper<TestMessage>.IsolationMode = null;
			helper.BroadcastMessage(null, "t", new TestMessage {Text = "open"});
			Assert.Equal("open", inbox.Next());
		}

		[Fact]
		public void QueueSendAsyncKeepsCallOrderAndSkipsNullMessagesAndEmptyQueueNames()
		{
			using var helper = Init<TestMessage>("queue");
			var inbox = new Inbox();
			helper.MessageClient.QueueSubscribe("q", inbox.Take);

			AssertArriveInCallOrder(inbox, m => helper.QueueSendAsync("q", m));

			// A null message and an empty queue name are expected to be dropped, leaving both
			// queues empty.
			helper.QueueSend("n", null);
			helper.QueueSend("", new TestMessage {Text = "nameless"});
			Assert.True(helper.MessageClient.QueueIsEmpty("n"));
			Assert.True(helper.MessageClient.QueueIsEmpty(""));
		}
	}
}
