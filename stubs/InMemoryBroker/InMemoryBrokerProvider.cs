// Stand-in for a broker provider plug-in and its broker server: routes messages inside this
// process. Its broker state is shared by every provider of the process, per BrokerName.
using System;
using System.Collections.Generic;
using System.Linq;
using RaldaNo.TDMessage.Core;

namespace InMemoryBroker
{
	public class InMemoryBrokerProvider<T> : MessageBrokerProvider<T>
	{
		public override void Connect()
		{
			if (m_HasBeenConnected)
			{
				OnConnectionResumed();
				return;
			}

			m_IsConnected = true;
			m_HasBeenConnected = true;
			ConnectPendingConsumers();
		}

		public override void Disconnect()
		{
			lock (m_BrokerLocker)
			{
				foreach (var e in m_Consumers.Where(e => e.Provider == this))
					m_PendingConsumers.Enqueue(e.Consumer);
				m_Consumers.RemoveAll(e => e.Provider == this);
			}

			OnConnectionInterrupted();
		}

		public override void TopicSubscribe(string topicName, Predicate<T> subscriber, string routingKey = "", int? maxDegreeOfParallelism = null) => Subscribe(m_TopicConsumersLocker, m_TopicConsumers, () => TopicFindConsumer(topicName, routingKey), topicName, routingKey, subscriber, maxDegreeOfParallelism);

		public override void TopicSend(object sender, string topicName, T message, string routingKey = "", bool echo = false)
		{
			CheckConnection();
			Serialize(message, MessageSerializer);

			foreach (var c in BrokerConsumers(false, topicName).Where(c => c.RoutingKey == "" || c.RoutingKey == routingKey))
				c.HandleMessage(message, echo ? null : sender);
		}

		public override void QueueSubscribe(string queueName, Predicate<T> subscriber, ushort? queuePrefetchCount = null, int? maxDegreeOfParallelism = null) => Subscribe(m_QueueConsumersLocker, m_QueueConsumers, () => QueueFindConsumer(queueName), queueName, string.Empty, subscriber, maxDegreeOfParallelism);

		public override void QueueSend(string queueName, T message)
		{
			CheckConnection();
			Serialize(message, MessageSerializer);

			var consumer = BrokerConsumers(true, queueName).FirstOrDefault();
			if (consumer == null)
				Wait(queueName, message);
			else
				Deliver(consumer, message);
		}

		public override bool QueueIsEmpty(string queueName)
		{
			lock (m_BrokerLocker) return !m_Waiting.Any(w => w.BrokerName == BrokerName && w.QueueName == queueName);
		}

		protected override bool ConnectConsumer(MessageConsumer<T> consumer)
		{
			bool isQueue;
			lock (m_QueueConsumersLocker) isQueue = m_QueueConsumers.Contains(consumer);

			List<(string BrokerName, string QueueName, T Message)> waiting;
			lock (m_BrokerLocker)
			{
				m_Consumers.Add((this, isQueue, consumer));
				waiting = m_Waiting.Where(w => isQueue && w.BrokerName == BrokerName && w.QueueName == consumer.DestinationName).ToList();
				m_Waiting.RemoveAll(waiting.Contains);
			}

			// The messages that waited in the queue go to the consumer that connects to it.
			foreach (var w in waiting)
				Deliver(consumer, w.Message);

			return true;
		}

		protected override void DisposeProvider()
		{
			lock (m_BrokerLocker) m_Consumers.RemoveAll(e => e.Provider == this);
		}

		private void Subscribe(object locker, List<MessageConsumer<T>> consumers, Func<MessageConsumer<T>> find, string destinationName, string routingKey, Predicate<T> subscriber, int? maxDegreeOfParallelism)
		{
			lock (locker)
			{
				var consumer = find();
				if (consumer == null)
				{
					consumer = new MessageConsumer<T>(destinationName, routingKey, maxDegreeOfParallelism);
					consumers.Add(consumer);
					m_PendingConsumers.Enqueue(consumer);
				}

				consumer.SubscriberAdd(subscriber);
			}

			if (IsConnected) ConnectPendingConsumers();
		}

		private List<MessageConsumer<T>> BrokerConsumers(bool isQueue, string destinationName)
		{
			lock (m_BrokerLocker)
			{
				// The base class disposes a consumer once its last subscriber is gone; that
				// consumer leaves the broker here.
				m_Consumers.RemoveAll(e => e.Consumer.SubscriberCount == 0);
				return m_Consumers.Where(e => e.IsQueue == isQueue && e.Provider.BrokerName == BrokerName && e.Consumer.DestinationName == destinationName).Select(e => e.Consumer).ToList();
			}
		}

		// A message that no subscriber took goes back to wait in its queue.
		private void Deliver(MessageConsumer<T> consumer, T message) => consumer.HandleMessage(message).ContinueWith(t =>
		{
			if (!t.Result) Wait(consumer.DestinationName, message);
		});

		private void Wait(string queueName, T message)
		{
			lock (m_BrokerLocker) m_Waiting.Add((BrokerName, queueName, message));
		}

		private static readonly List<(InMemoryBrokerProvider<T> Provider, bool IsQueue, MessageConsumer<T> Consumer)> m_Consumers = new List<(InMemoryBrokerProvider<T>, bool, MessageConsumer<T>)>();
		private static readonly List<(string BrokerName, string QueueName, T Message)> m_Waiting = new List<(string, string, T)>();
		private static readonly object m_BrokerLocker = new object();
	}
}
