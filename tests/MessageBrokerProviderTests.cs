/*
 * Drives providers from the InMemoryBroker assembly over their shared in-process broker. The tests
 * cover connection loss and resume, routing keys and echo, unsubscribing, parallel delivery,
 * queues keeping unclaimed messages, and per-owner suspension. Each test gives its provider and
 * its broker names of their own, so the consumers and waiting messages of different tests stay
 * apart.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace RaldaNo.TDMessage.Core.Tests
{
	public class MessageBrokerProviderTests
	{
		/// <summary>
		/// Registers a provider under name, then inits it and connects it to broker brokerName; the
		/// other test class reuses this. A taken name would give back the first provider, so each
		/// caller passes a new name.
		/// </summary>
		internal static MessageBrokerProvider<TestMessage> Connect(string name, string brokerName)
		{
			var provider = MessageBrokerManager<TestMessage>.RegisterProvider(name, "InMemoryBroker");
			provider.Init(brokerName, "localhost", 5672, "guest", "guest");
			provider.Connect();
			return provider;
		}

		private static TestMessage Message(string text) => new TestMessage {Text = text};

		[Fact]
		public void LostConnectionFailsSendsUntilItIsResumed()
		{
			using var helper = new TestClientHelper<TestMessage>();
			helper.InitMessenger("InMemoryBroker", "connection", "localhost", 5672, "guest", "guest");
			var client = helper.MessageClient;
			var interrupted = 0;
			using var resumed = new ManualResetEventSlim();
			client.ConnectionInterrupted += (s, e) => interrupted++;
			client.ConnectionResumed += (s, e) => resumed.Set();
			var inbox = new Inbox();

			// The subscription is made while disconnected and must still receive after Connect.
			client.Disconnect();
			client.TopicSubscribe("t", inbox.Take);

			Assert.Equal(1, interrupted);
			Assert.Throws<Exception>(() => client.TopicSend(null, "t", Message("lost")));
			// The helper's broadcast of the same message is expected not to throw, and "lost"
			// never arrives, since the first text Next returns is "resumed".
			helper.BroadcastMessage(null, "t", Message("lost"));

			client.Connect();
			Assert.True(resumed.Wait(5000));
			helper.BroadcastMessage(null, "t", Message("resumed"));
			Assert.Equal("resumed", inbox.Next());
		}

		// Subscribers of one consumer are called in turn, so once `other` has a message, `mine`
		// (subscribed before it) has been offered it too.
		[Fact]
		public void TopicSendFollowsRoutingKeyAndEcho()
		{
			var provider = Connect("topics", "topics");
			Inbox keyed = new Inbox(), mine = new Inbox(), other = new Inbox();
			provider.TopicSubscribe("t", keyed.Take, "a");
			provider.TopicSubscribe("t", mine.Take);
			provider.TopicSubscribe("t", other.Take);

			// Routing key "b" skips keyed, which listens on "a", but reaches the keyless consumer.
			// So mine gets "b" and then "a", while keyed sees only "a".
			provider.TopicSend(null, "t", Message("b"), "b");
			provider.TopicSend(null, "t", Message("a"), "a");
			Assert.Equal("a", keyed.Next());
			Assert.Equal("b", mine.Next());
			Assert.Equal("a", mine.Next());

			// With mine as sender and echo off, mine's subscriber is skipped for "own", so the
			// next text mine gets is "echo".
			provider.TopicSend(mine, "t", Message("own"));
			provider.TopicSend(mine, "t", Message("echo"), "", true);
			Assert.Equal("echo", mine.Next());
		}

		[Fact]
		public void TopicUnsubscribeFromOneTopicOrFromAll()
		{
			var provider = Connect("unsubscribe", "unsubscribe");
			Inbox mine = new Inbox(), other = new Inbox();
			foreach (var topic in new[] {"t", "u"})
			{
				provider.TopicSubscribe(topic, mine.Take);
				provider.TopicSubscribe(topic, other.Take);
			}

			provider.TopicUnsubscribe("t", mine.Take);
			provider.TopicSend(null, "t", Message("t1"));
			provider.TopicSend(null, "u", Message("u1"));
			// Once other holds both t1 and u1, mine, which subscribed first on each topic, has
			// already been offered them.
			other.Next();
			other.Next();
			Assert.Equal("u1", mine.Next());
			Assert.Equal(0, mine.Count);

			// The one-argument form removes mine from every topic it still has.
			provider.TopicUnsubscribe(mine.Take);
			provider.TopicSend(null, "u", Message("u2"));
			Assert.Equal("u2", other.Next());
			Assert.Equal(0, mine.Count);
		}

		[Fact]
		public void MaxDegreeOfParallelismBoundsTheMessagesInASubscriber()
		{
			var provider = Connect("parallel", "parallel");
			StrongBox<int> topicMost = new StrongBox<int>(), queueMost = new StrongBox<int>();
			using CountdownEvent topicDone = new CountdownEvent(2), queueDone = new CountdownEvent(2);
			// The topic consumer may run two messages at once; the queue consumer keeps the
			// default of one.
			provider.TopicSubscribe("t", Counting(topicMost, topicDone), "", 2);
			provider.QueueSubscribe("q", Counting(queueMost, queueDone));

			provider.TopicSend(null, "t", Message("t1"));
			provider.TopicSend(null, "t", Message("t2"));
			Assert.True(topicDone.Wait(10000));
			provider.QueueSend("q", Message("q1"));
			provider.QueueSend("q", Message("q2"));
			Assert.True(queueDone.Wait(10000));

			Assert.Equal(2, topicMost.Value);
			Assert.Equal(1, queueMost.Value);
		}

		private static Predicate<TestMessage> Counting(StrongBox<int> most, CountdownEvent done)
		{
			// Counts the calls running in this subscriber right now, shared by every message it
			// gets.
			var inside = 0;
			return m =>
			{
				var now = Interlocked.Increment(ref inside);
				// The lock keeps the read-max-write of most from losing a larger value.
				lock (most) most.Value = Math.Max(most.Value, now);
				// Gives a second message the time to come in beside this one.
				SpinWait.SpinUntil(() => Volatile.Read(ref inside) == 2, 1000);
				Interlocked.Decrement(ref inside);
				done.Signal();
				return true;
			};
		}

		[Fact]
		public void QueueKeepsMessagesThatNobodyTook()
		{
			var provider = Connect("queues", "queues");
			Inbox taker = new Inbox(), refuser = new Inbox {Result = false};

			// No consumer is on q yet, so the message waits in the queue until the first
			// subscriber connects.
			provider.QueueSend("q", Message("1"));
			Assert.False(provider.QueueIsEmpty("q"));
			provider.QueueSubscribe("q", taker.Take);
			Assert.Equal("1", taker.Next());
			Assert.True(provider.QueueIsEmpty("q"));

			provider.QueueUnsubscribe("q", taker.Take);
			provider.QueueSubscribe("q", refuser.Take);
			provider.QueueSend("q", Message("2"));
			Assert.Equal("2", refuser.Next());
			// The refuser answers false, so the message goes back to wait after its call; the spin
			// covers the delay of that continuation.
			Assert.True(SpinWait.SpinUntil(() => !provider.QueueIsEmpty("q"), 5000));

			provider.QueueUnsubscribe(refuser.Take);
			provider.QueueSubscribe("q", taker.Take);
			Assert.Equal("2", taker.Next());
		}

		[Fact]
		public void SuspendMessagesStopsOnlyTheOwnersTopics()
		{
			var provider = Connect("suspend", "suspend");
			Inbox owner = new Inbox(), other = new Inbox();
			provider.TopicSubscribe("t", owner.Take);
			provider.TopicSubscribe("t", other.Take);
			provider.QueueSubscribe("q", owner.Take);

			// Only owner's topic subscription is expected to pause; its queue subscription still
			// receives below.
			provider.SuspendMessages(owner);
			provider.TopicSend(null, "t", Message("1"));
			Assert.Equal("1", other.Next());
			Assert.Equal(0, owner.Count);
			provider.QueueSend("q", Message("q"));
			Assert.Equal("q", owner.Next());

			provider.ResumeMessages(owner);
			provider.TopicSend(null, "t", Message("2"));
			Assert.Equal("2", owner.Next());
		}
	}
}
