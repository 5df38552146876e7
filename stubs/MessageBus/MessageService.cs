// Stand-in for NI's MessageService and MessageServiceBuilder of NationalInstruments.Skyline.MessageBus, written from
// their callers in src/. Messages go through one direct exchange, routed by the full name of their type; each
// service reads its own queue, and an answer goes to the queue of the service that asked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The settings of a <see cref="MessageService"/>.
    /// </summary>
    public class MessageServiceBuilder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageServiceBuilder"/> class.
        /// </summary>
        /// <param name="serviceName"> The name of the service. </param>
        public MessageServiceBuilder(string serviceName)
        {
            ServiceName = serviceName;
        }

        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        public string ServiceName { get; }

        /// <summary>
        /// Gets or sets the connection that the service uses.
        /// </summary>
        public AmqpConnectionManager ConnectionManager { get; set; }
    }

    /// <summary>
    /// A service on the message bus that publishes messages and receives those of the types it registers.
    /// </summary>
    public sealed class MessageService : IDisposable
    {
        private const string ExchangeName = "skyline.messages";

        private const string ErrorHeader = "error";

        private readonly IModel _model;

        private readonly string _queueName;

        private readonly ConcurrentDictionary<string, Action<GenericMessage>> _callbacks =
            new ConcurrentDictionary<string, Action<GenericMessage>>();

        private readonly ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>> _pendingRequests =
            new ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageService"/> class.
        /// </summary>
        /// <param name="builder"> The settings of the service. </param>
        public MessageService(MessageServiceBuilder builder)
        {
            _model = builder.ConnectionManager.Connection.CreateModel();
            _model.ExchangeDeclare(ExchangeName, ExchangeType.Direct);
            _queueName = _model.QueueDeclare(string.Empty, false, true, true).QueueName;
            var consumer = new EventingBasicConsumer(_model);
            consumer.Received += (sender, args) => Dispatch(args);
            _model.BasicConsume(_queueName, true, consumer);
        }

        /// <summary>
        /// Gets the time, in milliseconds, to wait for the response to a request.
        /// </summary>
        public int RequestTimeout { get; } = 30000;

        /// <summary>
        /// Publishes a request; its response arrives at the callback registered for the response's type.
        /// </summary>
        /// <param name="message"> The request. </param>
        public void PublishRequest(RequestMessage message)
        {
            Publish(message, message.CorrelationId, _queueName);
        }

        /// <summary>
        /// Publishes a request and waits for its response.
        /// </summary>
        /// <param name="message"> The request. </param>
        /// <param name="timeoutMilliseconds"> The time to wait for the response. </param>
        /// <returns> The response, or null when none came in time. </returns>
        public GenericMessage PublishSynchronousMessage(RequestMessage message, int timeoutMilliseconds)
        {
            var response = new TaskCompletionSource<GenericMessage>();
            _pendingRequests[message.CorrelationId] = response;
            try
            {
                PublishRequest(message);
                return response.Task.Wait(timeoutMilliseconds) ? response.Task.Result : null;
            }
            finally
            {
                _pendingRequests.TryRemove(message.CorrelationId, out _);
            }
        }

        /// <summary>
        /// Publishes a message to every service registered for its type.
        /// </summary>
        /// <param name="message"> The message. </param>
        public void PublishBroadcast(BroadcastMessage message)
        {
            Publish(message, null, null);
        }

        /// <summary>
        /// Publishes a message to the receivers of its type.
        /// </summary>
        /// <param name="message"> The message. </param>
        /// <param name="ignoreResponse"> Whether a receiver's answer is ignored. </param>
        public void PublishRoutedMessage(RoutedMessage message, bool ignoreResponse)
        {
            Publish(message, null, ignoreResponse ? null : _queueName);
        }

        /// <summary>
        /// Answers a request that this service received.
        /// </summary>
        /// <param name="request"> The request as received. </param>
        /// <param name="response"> The response. </param>
        /// <param name="error"> The error to report instead of a result, or null. </param>
        public void PublishResponse(GenericMessage request, ResponseMessage response, string error = null)
        {
            Publish(response, request.CorrelationId, null, request.ReplyTo, error);
        }

        /// <summary>
        /// Registers the callback that receives the messages of a type.
        /// </summary>
        /// <param name="messageType"> The message type. </param>
        /// <param name="callback"> The callback. </param>
        public void RegisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            _callbacks[messageType.FullName] = callback;
            lock (_model)
            {
                _model.QueueBind(_queueName, ExchangeName, messageType.FullName);
            }
        }

        /// <summary>
        /// Stops the messages of a type from reaching this service.
        /// </summary>
        /// <param name="messageType"> The message type. </param>
        public void UnregisterCallback(Type messageType)
        {
            _callbacks.TryRemove(messageType.FullName, out _);
            lock (_model)
            {
                _model.QueueUnbind(_queueName, ExchangeName, messageType.FullName, null);
            }
        }

        /// <summary>
        /// Closes the service's channel and queue.
        /// </summary>
        public void Dispose()
        {
            _model.Dispose();
        }

        /// <summary>
        /// Publishes a message to the services registered for its type or, when <paramref name="answerQueue"/> is given,
        /// to that queue alone.
        /// </summary>
        private void Publish(object message, string correlationId, string replyTo, string answerQueue = null, string error = null)
        {
            string messageType = message.GetType().FullName;
            lock (_model)
            {
                var properties = _model.CreateBasicProperties();
                properties.Type = messageType;
                properties.CorrelationId = correlationId;
                properties.ReplyTo = replyTo;
                if (error != null)
                {
                    properties.Headers = new Dictionary<string, object> { [ErrorHeader] = error };
                }
                _model.BasicPublish(answerQueue == null ? ExchangeName : string.Empty, answerQueue ?? messageType, properties, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
            }
        }

        private void Dispatch(BasicDeliverEventArgs args)
        {
            var properties = args.BasicProperties;
            object error = null;
            properties.Headers?.TryGetValue(ErrorHeader, out error);
            var message = new GenericMessage
            {
                MessageType = properties.Type,
                CorrelationId = properties.CorrelationId,
                ReplyTo = properties.ReplyTo,
                Body = Encoding.UTF8.GetString(args.Body.ToArray()),
                Error = error == null ? null : Encoding.UTF8.GetString((byte[])error),
            };
            if (message.CorrelationId != null && _pendingRequests.TryGetValue(message.CorrelationId, out var pending))
            {
                pending.TrySetResult(message);
            }
            if (message.MessageType != null && _callbacks.TryGetValue(message.MessageType, out var callback))
            {
                // Off the consumer's thread, so that a callback may wait for another message.
                Task.Run(() => callback(message));
            }
        }
    }
}
