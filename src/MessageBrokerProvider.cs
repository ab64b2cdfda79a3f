/*
 * Base for broker-specific providers of T messages: it holds the connection settings and state,
 * and keeps topic and queue consumers in two lists, each under its own lock. Derived classes
 * implement connecting, sending, subscribing and ConnectConsumer. The base handles unsubscribing,
 * lookup, suspend and resume, retrying the consumers parked in m_PendingConsumers, and the
 * connection events. The static constructor binds T's public static Serialize method once per
 * closed type, and Dispose tears down every consumer before calling DisposeProvider.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.TDMessage.Core
{
	public abstract class MessageBrokerProvider<T> : IMessageBrokerProvider<T>
	{
		public event EventHandler ConnectionInterrupted;
		public event EventHandler ConnectionResumed;

		public string Host { get; protected set; }
		public int? Port { get; protected set; }
		public string BrokerName { get; protected set; }
		public string User { get; protected set; }
		public string Password { get; protected set; }
		public MessageSerializerEnum MessageSerializer { get; protected set; }
		public bool IsConnected => m_IsConnected;

		public string LastConnectionError { get; protected set; }

		protected MessageBrokerProvider()
		{
			BrokerName = string.Empty;
			m_IsConnected = false;
		}

		public virtual void Init(string brokerName, string brokerHost, int? brokerPort, string user = null, string password = null, Dictionary<string, object> options = null, MessageSerializerEnum messageSerializer = MessageSerializerEnum.Default)
		{
			Host = brokerHost;
			Port = brokerPort;
			BrokerName = brokerName;
			User = user;
			Password = password;
			MessageSerializer = messageSerializer;
		}

		public abstract void Connect();
		public abstract void Disconnect();

		public abstract void TopicSubscribe(string topicName, Predicate<T> subscriber, string routingKey = "", int? maxDegreeOfParallelism = null);
		public abstract void TopicSend(object sender, string topicName, T message, string routingKey = "", bool echo = false);
		/// <summary>
		/// An empty routingKey matches consumers with any key, because SubscriberRemove treats
		/// empty filters as wildcards.
		/// </summary>
		public virtual void TopicUnsubscribe(string topicName, Predicate<T> subscriber, string routingKey = "")
		{
			lock (m_TopicConsumersLocker)
			{
				SubscriberRemove(m_TopicConsumers, subscriber, topicName, routingKey);
			}
		}

		/// <summary>
		/// Passes no destination or key filter, so the subscriber is removed from every topic
		/// consumer that holds it.
		/// </summary>
		public void TopicUnsubscribe(Predicate<T> subscriber)
		{
			lock (m_TopicConsumersLocker)
			{
				SubscriberRemove(m_TopicConsumers, subscriber);
			}
		}

		protected MessageConsumer<T> TopicFindConsumer(string topicName, string routingKey)
		{
			lock (m_TopicConsumersLocker)
			{
				return ConsumerFind(m_TopicConsumers, topicName, routingKey);
			}
		}

		public abstract void QueueSubscribe(string queueName, Predicate<T> subscriber, ushort? queuePrefetchCount = null, int? maxDegreeOfParallelism = null);
		public abstract void QueueSend(string queueName, T message);
		public abstract bool QueueIsEmpty(string queueName);

		public virtual void QueueUnsubscribe(string queueName, Predicate<T> subscriber)
		{
			lock (m_QueueConsumersLocker)
			{
				SubscriberRemove(m_QueueConsumers, subscriber, queueName);
			}
		}

		public void QueueUnsubscribe(Predicate<T> subscriber)
		{
			lock (m_QueueConsumersLocker)
			{
				SubscriberRemove(m_QueueConsumers, subscriber);
			}
		}

		protected MessageConsumer<T> QueueFindConsumer(string queueName)
		{
			lock (m_QueueConsumersLocker)
			{
				// Matches only queue consumers whose RoutingKey equals string.Empty.
				return ConsumerFind(m_QueueConsumers, queueName, string.Empty);
			}
		}

		protected abstract bool ConnectConsumer(MessageConsumer<T> consumer);

		protected void ConnectPendingConsumers()
		{
			// Failed consumers are re-enqueued only after the loop. Re-enqueuing inside the loop
			// would retry a consumer that keeps failing forever while connected. If the connection
			// drops partway through, the loop stops and the rest of the queue stays for the next
			// call.
			var failedToConnectConsumers = new List<MessageConsumer<T>>();
			MessageConsumer<T> consumer;
			while (IsConnected && m_PendingConsumers.TryDequeue(out consumer)) if (!ConnectConsumer(consumer)) failedToConnectConsumers.Add(consumer);
			foreach (var c in failedToConnectConsumers)
				m_PendingConsumers.Enqueue(c);

			failedToConnectConsumers.Clear();
		}

		/// <summary>
		/// Exact, case-sensitive match on both destination and routing key. Returns the first such
		/// consumer, or null.
		/// </summary>
		private static MessageConsumer<T> ConsumerFind(IEnumerable<MessageConsumer<T>> consumers, string destinationName, string routingKey) => consumers.FirstOrDefault(c => c.DestinationName.Equals(destinationName) && c.RoutingKey.Equals(routingKey));

		private void ConsumerRemove(ICollection<MessageConsumer<T>> consumers, MessageConsumer<T> consumer)
		{
			try
			{
				// Errors from Remove or Dispose are logged and swallowed, so one failing consumer
				// does not stop Dispose or an unsubscribe loop from handling the rest.
				consumers.Remove(consumer);
				consumer.Dispose();
			}
			catch (Exception e)
			{
				m_Log.Error("Failed to Remove a Consumer.", e);
			}
		}

		private void SubscriberRemove(ICollection<MessageConsumer<T>> consumers, Predicate<T> subscriber, string destinationName = "", string routingKey = "")
		{
			// An empty destinationName or routingKey acts as a wildcard. ToList copies the matches
			// because ConsumerRemove changes the collection being filtered. A consumer left with
			// zero subscribers is removed and disposed.
			var cs = (from c in consumers where (string.IsNullOrEmpty(destinationName) || c.DestinationName.Equals(destinationName)) && (string.IsNullOrEmpty(routingKey) || c.RoutingKey.Equals(routingKey)) && c.SubscriberFind(subscriber) select c).ToList();
			foreach (var c in cs)
			{
				c.SubscriberRemove(subscriber);
				if (c.SubscriberCount == 0) ConsumerRemove(consumers, c);
			}
		}

		public virtual void SuspendMessages(object subscribersOwner)
		{
			// Only topic consumers are suspended; queue consumers are not touched.
			lock(m_TopicConsumersLocker)
				foreach (var c in m_TopicConsumers.Where(c => c.SubscriberFind(subscribersOwner)))
					c.SuspendMessages(subscribersOwner);
		}

		public virtual void ResumeMessages(object subscribersOwner)
		{
			lock(m_TopicConsumersLocker)
				foreach (var c in m_TopicConsumers.Where(c => c.SubscriberFind(subscribersOwner)))
					c.ResumeMessages(subscribersOwner);
		}

		protected void OnConnectionInterrupted()
		{
			m_Log.Debug("Connection is interrupted.");

			m_IsConnected = false;
			ConnectionInterrupted?.Invoke(this, EventArgs.Empty);
		}

		protected void OnConnectionResumed()
		{
			m_Log.Debug("Connection is resumed.");

			// Nothing in this class sets m_HasBeenConnected, so unless a derived class sets it, a
			// resume calls Connect instead of just marking the connection up.
			if (m_HasBeenConnected)
				m_IsConnected = true;
			else
				Connect();

			// Pending consumers are connected before ConnectionResumed is raised, both off the
			// calling thread. Handlers therefore run after every consumer that could attach has
			// done so.
			Task.Factory.StartNew(() =>
			{
				ConnectPendingConsumers();
				ConnectionResumed?.Invoke(this, EventArgs.Empty);
			});
		}

		protected void CheckConnection()
		{
			if (!IsConnected) throw new Exception("There is no established connection to the Message Broker.");
		}

		~MessageBrokerProvider()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The finalizer's Dispose(false) only sets the flag. Consumers and DisposeProvider are
			// handled only on an explicit Dispose, and a second call returns here.
			if (m_IsDisposed) return;

			if (disposing)
			{
				lock (m_TopicConsumersLocker)
				{
					// Iterates over a copy because ConsumerRemove removes items from
					// m_TopicConsumers.
					foreach (var c in m_TopicConsumers.ToList())
						ConsumerRemove(m_TopicConsumers, c);
				}
				lock (m_QueueConsumersLocker)
				{
					foreach (var c in m_QueueConsumers.ToList())
						ConsumerRemove(m_QueueConsumers, c);
				}

				DisposeProvider();
			}

			m_IsDisposed = true;
		}

		protected abstract void DisposeProvider();

		private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

		protected readonly object m_QueueConsumersLocker = new object();
		protected readonly object m_TopicConsumersLocker = new object();

		protected readonly List<MessageConsumer<T>> m_QueueConsumers = new List<MessageConsumer<T>>();
		protected readonly List<MessageConsumer<T>> m_TopicConsumers = new List<MessageConsumer<T>>();

		protected readonly ConcurrentQueue<MessageConsumer<T>> m_PendingConsumers = new ConcurrentQueue<MessageConsumer<T>>();

		/// <summary>
		/// Volatile because the background task in ConnectPendingConsumers reads IsConnected while
		/// other threads change it.
		/// </summary>
		protected volatile bool m_IsConnected;
		protected bool m_HasBeenConnected = false;

		protected static readonly Func<T, MessageSerializerEnum, byte[]> Serialize;
		private bool m_IsDisposed;

		static MessageBrokerProvider()
		{
			// Runs once per closed T. The first public static Serialize method whose delegate is
			// Func<T, MessageSerializerEnum, byte[]> or Func<T, byte[]> wins. The one-argument
			// form is wrapped and ignores the serializer choice.
			var methods = typeof(T).GetMethods(BindingFlags.Static | BindingFlags.Public);
			foreach (var method in methods)
			{
				if (method.Name != "Serialize")
					continue;

				var serializeDelegate = MessageTools.CreateDelegate(method);

				switch (serializeDelegate)
				{
					case Func<T, MessageSerializerEnum, byte[]> twoArgumentSerialize:
						Serialize = twoArgumentSerialize;
						return;
					case Func<T, byte[]> oneArgumentSerialize:
						Serialize = (message, messageSerializer) => oneArgumentSerialize(message);
						return;
				}
			}

			// This is thrown from a static constructor, so the runtime surfaces it as a
			// TypeInitializationException and this provider type stays unusable for that T.
			if(Serialize == null)
				throw new MissingMethodException($"Could not find method: public static byte[] Serialize({typeof(T).Name} message) in class: {typeof(T).Name}");
		}
	}
}
