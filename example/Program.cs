/*
 * Sends each command-line argument to the "chat" topic and to the "jobs" queue through the
 * provider named "InMemoryBroker". It prints what the subscribers receive, then waits up to five
 * seconds for every delivery.
 */
using System;
using System.Threading;
using log4net.Config;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			BasicConfigurator.Configure();

			// Each argument is delivered twice, once by topic and once by queue, so three
			// arguments start the count at 6.
			using var received = new CountdownEvent(args.Length * 2);
			using var helper = new ChatClientHelper();
			helper.InitMessenger("InMemoryBroker", "example", "localhost", 5672, "guest", "guest");

			helper.MessageClient.TopicSubscribe("chat", m => Received("topic", m, received));
			helper.MessageClient.QueueSubscribe("jobs", m => Received("queue", m, received));

			foreach (var text in args)
			{
				helper.BroadcastMessage(null, "chat", new ChatMessage {Text = text});
				helper.QueueSend("jobs", new ChatMessage {Text = text});
			}

			received.Wait(TimeSpan.FromSeconds(5));
		}

		private static bool Received(string source, ChatMessage message, CountdownEvent received)
		{
			Console.WriteLine($"Received from the {source}: {message.Text}");
			received.Signal();
			return true;
		}
	}
}
