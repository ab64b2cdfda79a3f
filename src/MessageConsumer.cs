using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.TDMessage.Core
{
	/// <summary>
	/// The subscribers of one topic and routing key, or of one queue (routing key empty).
	/// </summary>
	public class MessageConsumer<T> : IDisposable
	{
		public string DestinationName { get; }
		public string RoutingKey { get; }

		public int SubscriberCount
		{
			get { lock (m_Locker) return m_Subscribers.Count; }
		}

		public MessageConsumer(string destinationName, string routingKey, int? maxDegreeOfParallelism)
		{
			DestinationName = destinationName;
			RoutingKey = routingKey;
			// With no degree given, messages are handled one at a time in arrival order.
			m_Scheduler = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, maxDegreeOfParallelism ?? 1).ConcurrentScheduler;
		}

		public void SubscriberAdd(Predicate<T> subscriber)
		{
			lock (m_Locker) m_Subscribers.Add(subscriber);
		}

		public void SubscriberRemove(Predicate<T> subscriber)
		{
			lock (m_Locker) m_Subscribers.Remove(subscriber);
		}

		public bool SubscriberFind(Predicate<T> subscriber)
		{
			lock (m_Locker) return m_Subscribers.Contains(subscriber);
		}

		/// <summary>
		/// The owner of a subscriber is its delegate's Target.
		/// </summary>
		public bool SubscriberFind(object subscribersOwner)
		{
			lock (m_Locker) return m_Subscribers.Any(s => s.Target == subscribersOwner);
		}

		/// <summary>
		/// What arrives while an owner is suspended is not kept for its subscribers.
		/// </summary>
		public void SuspendMessages(object subscribersOwner)
		{
			lock (m_Locker) m_SuspendedOwners.Add(subscribersOwner);
		}

		public void ResumeMessages(object subscribersOwner)
		{
			lock (m_Locker) m_SuspendedOwners.Remove(subscribersOwner);
		}

		/// <summary>
		/// Calls every subscriber that is neither suspended nor owned by skippedSender; the result
		/// says whether any of them took the message.
		/// </summary>
		public Task<bool> HandleMessage(T message, object skippedSender = null)
		{
			return Task.Factory.StartNew(() =>
			{
				List<Predicate<T>> subscribers;
				lock (m_Locker)
					subscribers = m_Subscribers.Where(s => !m_SuspendedOwners.Contains(s.Target) && (skippedSender == null || s.Target != skippedSender)).ToList();

				var taken = false;
				foreach (var subscriber in subscribers)
				{
					if (m_IsDisposed) break;

					// One failing subscriber must not keep the message from the others.
					try
					{
						taken |= subscriber(message);
					}
					catch (Exception e)
					{
						m_Log.Error("A subscriber failed to handle the Message.", e);
					}
				}

				return taken;
			}, CancellationToken.None, TaskCreationOptions.None, m_Scheduler);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			m_IsDisposed = true;
		}

		private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

		private readonly List<Predicate<T>> m_Subscribers = new List<Predicate<T>>();
		private readonly HashSet<object> m_SuspendedOwners = new HashSet<object>();
		private readonly TaskScheduler m_Scheduler;
		private readonly object m_Locker = new object();
		private volatile bool m_IsDisposed;
	}
}
