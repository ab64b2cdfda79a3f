/*
 * Contract of a broker connection for messages of type T. Init takes the broker name, host, port,
 * credentials, options and serializer. Subscribers are predicates attached to topics, which are
 * filtered by routing key, or to queues, and messages are sent to the same names. Loss and return
 * of the connection are raised as events.
 */
using System;
using System.Collections.Generic;

namespace RaldaNo.TDMessage.Core
{
	public interface IMessageBrokerProvider<T> : IDisposable
	{
		event EventHandler ConnectionInterrupted;
		event EventHandler ConnectionResumed;

		bool IsConnected { get; }

		void Init(string brokerName, string brokerHost, int? brokerPort, string user = null, string password = null, Dictionary<string, object> options = null, MessageSerializerEnum messageSerializer = MessageSerializerEnum.Default);
		void Connect();
		void Disconnect();

		/// <summary>
		/// The predicate's result tells whether the subscriber took the message; an empty
		/// routingKey matches every key.
		/// </summary>
		void TopicSubscribe(string topicName, Predicate<T> subscriber, string routingKey = "", int? maxDegreeOfParallelism = null);
		/// <summary>
		/// With echo false, the sender's own subscribers are skipped, as the tests expect.
		/// </summary>
		void TopicSend(object sender, string topicName, T message, string routingKey = "", bool echo = false);
		void TopicUnsubscribe(string topicName, Predicate<T> subscriber, string routingKey = "");
		void TopicUnsubscribe(Predicate<T> subscriber);

		void QueueSubscribe(string queueName, Predicate<T> subscriber, ushort? queuePrefetchCount = null, int? maxDegreeOfParallelism = null);
		void QueueSend(string queueName, T message);
		bool QueueIsEmpty(string queueName);
		void QueueUnsubscribe(string queueName, Predicate<T> subscriber);
		void QueueUnsubscribe(Predicate<T> subscriber);

		/// <summary>
		/// An owner is matched against the Target of the subscriber delegates.
		/// </summary>
		void SuspendMessages(object subscribersOwner);
		void ResumeMessages(object subscribersOwner);
	}
}
