/*
 * Contract of a client wrapper around one broker provider. InitMessenger takes a provider name and
 * broker settings, after which MessageClient gives that provider. Messages go out as topic
 * broadcasts or queue sends, each in a blocking form and a Task-returning form.
 */
using System;
using System.Threading.Tasks;

namespace RaldaNo.TDMessage.Core
{
	public interface IMessageClientHelper<T> : IDisposable
	{
		IMessageBrokerProvider<T> MessageClient { get; }

		void InitMessenger(string messengerProvider, string messengerBrokerName, string messengerHost, int? messengerPort, string messengerUser, string messengerPassword, MessageSerializerEnum messageSerializer = MessageSerializerEnum.Default);

		void BroadcastMessage(object sender, string topicName, T message, string routingKey = "", bool echo = false);
		Task BroadcastMessageAsync(object sender, string topicName, T message, string routingKey = "", bool echo = false);

		void QueueSend(string queueName, T message);
		Task QueueSendAsync(string queueName, T message);
	}
}
