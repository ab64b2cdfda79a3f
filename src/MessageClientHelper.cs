/*
 * Sends T messages through the provider registered under
 * MessageBrokerManager<T>.DefaultProviderName. The public InitMessenger stores the settings,
 * lazily registers and initialises the provider, then connects it. Later sends call the private
 * InitMessenger again, which does nothing once a provider is assigned. Send paths skip quietly
 * when the static IsolationMode delegate returns true, and send failures are logged as warnings
 * rather than thrown. The Async variants queue the same synchronous sends on this helper's
 * m_MessageTaskScheduler.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;

namespace RaldaNo.TDMessage.Core
{
	public abstract class MessageClientHelper<T> : IDisposable, IMessageClientHelper<T>
	{
		/// <summary>
		/// Shared by every helper of this T. Null means isolation is off.
		/// </summary>
		public static GetBoolValueDelegate IsolationMode = null;

		public IMessageBrokerProvider<T> MessageClient { get; private set; }

		~MessageClientHelper()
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
			if (m_IsDisposed) return;

			if (disposing)
			{
				// Unregisters by the default provider name, so disposing any helper tears down the
				// provider shared by all helpers of this T, even one that never registered it.
				MessageBrokerManager<T>.UnregisterProvider(MessageBrokerManager<T>.DefaultProviderName);
			}

			m_IsDisposed = true;
		}

		public void InitMessenger(string messengerProvider, string messengerBrokerName, string messengerHost, int? messengerPort, string messengerUser, string messengerPassword, MessageSerializerEnum messageSerializer = MessageSerializerEnum.Default)
		{
			m_MessengerProvider = messengerProvider;
			m_MessengerBrokerName = messengerBrokerName;
			m_MessengerHost = messengerHost;
			m_MessengerPort = messengerPort;
			m_MessengerUser = messengerUser;
			m_MessengerPassword = messengerPassword;
			m_MessageSerializer = messageSerializer;
			InitMessenger();
			if (!MessageClient.IsConnected)
				MessageClient.Connect();
		}

		private void InitMessenger()
		{
			// Fast path without the lock. Once MessageClient is set, settings are never validated
			// or applied again, even if InitMessenger is called with new ones.
			if (MessageClient != null && MessageClient.IsConnected) return;

			lock (m_Locker)
			{
				if (MessageClient == null)
				{
					// All string settings must be non-empty and the port must have a value. The
					// password appears only as *** in the error message.
					if (string.IsNullOrEmpty(m_MessengerProvider) || string.IsNullOrEmpty(m_MessengerBrokerName) || string.IsNullOrEmpty(m_MessengerHost) || string.IsNullOrEmpty(m_MessengerUser) || string.IsNullOrEmpty(m_MessengerPassword) || !m_MessengerPort.HasValue)
						throw new Exception($"Incorrect Messenger Settings: Provider:'{m_MessengerProvider}'. BrokerName:'{m_MessengerBrokerName}'. Host:'{m_MessengerHost}'. Port:'{m_MessengerPort}'. User:'{m_MessengerUser}'. Password = '{(string.IsNullOrEmpty(m_MessengerPassword) ? string.Empty : "***")}'.");

					// RegisterProvider returns the instance already registered under this name, so
					// helpers of the same T share one provider. Each new helper calls Init on it
					// again with its own settings.
					MessageClient = MessageBrokerManager<T>.RegisterProvider(MessageBrokerManager<T>.DefaultProviderName, m_MessengerProvider);
					if (MessageClient == null) throw new Exception("Could not register Message Client.");

					MessageClient.Init(m_MessengerBrokerName, m_MessengerHost, m_MessengerPort, m_MessengerUser, m_MessengerPassword, null, m_MessageSerializer);
				}
			}
		}

		public void BroadcastMessage(object sender, string topicName, T message, string routingKey = "", bool echo = false)
		{
			if(IsolationMode?.Invoke() ?? false)
			{
				m_Log.Info($"Skip broadcasting message {topicName}. Isolation mode is On");
				return;
			}

			try
			{
				// A missing or invalid configuration throws here and is caught below, so an
				// unconfigured helper only logs a warning.
				InitMessenger();
				MessageClient.TopicSend(sender, topicName, message, routingKey, echo);
			}
			catch (Exception e)
			{
				m_Log.Warn("Failed to Broadcast the Message.", e);
			}
		}

		public Task BroadcastMessageAsync(object sender, string topicName, T message, string routingKey = "", bool echo = false)
		{
			if(IsolationMode?.Invoke() ?? false)
			{
				m_Log.Info($"Skip broadcasting message {topicName}. Isolation mode is On");
				return Task.CompletedTask;
			}

			// Isolation is checked now and again when BroadcastMessage runs. BroadcastMessage
			// catches exceptions from sending, so they do not fault the returned task.
			return Task.Factory.StartNew(() => BroadcastMessage(sender, topicName, message, routingKey, echo), CancellationToken.None, TaskCreationOptions.None, m_MessageTaskScheduler);
		}

		public void QueueSend(string queueName, T message)
		{
			// A null message is dropped without logging, before the isolation check.
			if (message == null) return;
			if (string.IsNullOrEmpty(queueName))
			{
				m_Log.WarnFormat("Skip sending message {0}. QueueName is empty", message.GetType().Name);
				return;
			}

			if(IsolationMode?.Invoke() ?? false)
			{
				m_Log.Info($"Skip sending message to {queueName}. Isolation mode is On");
				return;
			}

			try
			{
				InitMessenger();
				MessageClient.QueueSend(queueName, message);
			}
			catch (Exception e)
			{
				m_Log.Warn("Failed to Queue the Message.", e);
			}
		}

		public Task QueueSendAsync(string queueName, T message)
		{
			if(IsolationMode?.Invoke() ?? false)
			{
				m_Log.Info($"Skip sending message to {queueName}. Isolation mode is On");
				return Task.CompletedTask;
			}

			// There are no null or empty-name checks here; QueueSend applies them when the task
			// runs.
			return Task.Factory.StartNew(() => QueueSend(queueName, message), CancellationToken.None, TaskCreationOptions.None, m_MessageTaskScheduler);
		}

		private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

		protected readonly OrderedTaskScheduler m_MessageTaskScheduler = new OrderedTaskScheduler();

		private string m_MessengerProvider;
		private string m_MessengerBrokerName;
		private string m_MessengerHost;
		private int? m_MessengerPort;
		private string m_MessengerUser;
		private string m_MessengerPassword;
		private MessageSerializerEnum m_MessageSerializer;

		private readonly object m_Locker = new object();
		private bool m_IsDisposed;
	}
}
