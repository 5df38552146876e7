namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using MessageBus;
    using Interfaces;

    /// <summary>
    /// Represents a connection to the message bus which can be used to publish and subscribe to request/response and
    /// broadcast messages.
    /// This class is thread-safe.
    /// </summary>
    public sealed class MessageBusConnection : IMessageBusConnection
    {
        #region Public Members

        /// <summary>
        /// Callback that can be registered to receive notifications of all incoming messages for
        /// a given message type.
        /// </summary>
        /// <param name="msg"> The generic message. </param>
        public delegate void MessageCallback(GenericMessage msg);

        #endregion

        #region Private Members

        /// <summary>
        /// Used to distinguish the message service used by the CA.
        /// </summary>
        private const string ServiceName = "SystemLink Server Configuration";

        /// <summary>
        /// The AMQP connection manager providing the connection for message service publication.
        /// </summary>
        private AmqpConnectionManager _manager;

        /// <summary>
        /// The message service used to publish and subscribe to messages.
        /// </summary>
        private MessageService _messageService;

        /// <summary>
        /// Dictionary mapping message types to subscribed callbacks.
        /// </summary>
        private readonly Dictionary<Type, MessageCallback> _callbacks;

        /// <summary>
        /// Flag to indicate whether this object has been disposed.
        /// </summary>
        private bool _disposed;

       #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBusConnection"/> class.
        /// </summary>
        public MessageBusConnection()
        {
            // This dictionary is also the lock for all callback bookkeeping. Its keys outlive
            // Disconnect, so RegisterCallbacks can subscribe them again on the next Connect.
            _callbacks = new Dictionary<Type, MessageCallback>();
        }

        #region Public Members

        /// <summary>
        /// Gets a value indicating whether this is a successfully connected.
        /// </summary>
        public bool IsConnected => _messageService != null;

        /// <summary>
        /// Attempts to make a connection to the Message Bus.
        /// </summary>
        /// <param name="timeoutMilliseconds"> The maximum amount of time, in milliseconds, to wait for the connection to be established. </param>
        public void Connect(int timeoutMilliseconds)
        {
            // Connecting again while a message service exists does nothing. Call Disconnect first
            // to connect with fresh configuration.
            if (_messageService != null)
            {
                return;
            }

            // Have to reset configuration manager otherwise it will use the cached connection information. The cached
            // information is bad because AmqpConnectionManager overwrites the username and password fields of AmqpConfiguration
            // if we are using local HTTPS.
            AmqpConfigurationManager.Reset();

            // The manager is held in a local and stored in _manager only after the service is
            // built. If opening or building throws, both fields stay null and IsConnected stays
            // false.
            var manager = new AmqpConnectionManager(AmqpConfigurationManager.GetConfiguration("skyline_localhost", false));
            try
            {
                // OpenConnection blocks the calling thread for up to timeoutMilliseconds.
                manager.OpenConnection(timeoutMilliseconds);
                var builder = new MessageServiceBuilder(ServiceName) { ConnectionManager = manager };
                _messageService = new MessageService(builder);
                _manager = manager;
            }
            catch
            {
                // On any failure the manager is disposed so no half-open connection is kept, and
                // the original exception is rethrown with its stack intact.
                manager.Dispose();
                throw;
            }
            // Callbacks registered while disconnected were only recorded in _callbacks. This
            // attaches them to the new service.
            RegisterCallbacks();
        }

        /// <summary>
        /// Attempts to make a connection to the Message Bus.
        /// </summary>
        /// <param name="timeout"> The maximum amount of time, in milliseconds, to wait for the connection to be established. </param>
        /// <param name="token">
        /// Token that can be used to cancel the operation.
        /// This token should be used to cancel the returned task.
        /// </param>
        /// <returns> A Task that can be awaited. </returns>
        public async Task ConnectAsync(int timeout, CancellationToken token)
        {
            // This is the same guard as Connect: an existing service makes this a no-op.
            if (_messageService != null)
            {
                return;
            }

            // Have to reset configuration manager otherwise it will use the cached connection information. The cached
            // information is bad because AmqpConnectionManager overwrites the username and password fields of AmqpConfiguration
            // if we are using local HTTPS.
            AmqpConfigurationManager.Reset();

            var amqpConfiguration = AmqpConfigurationManager.GetConfiguration("skyline_localhost", false);
            var manager = new AmqpConnectionManager(amqpConfiguration);
            // The token given to Task.Run only stops the work if it is already cancelled before
            // the delegate starts. Once OpenConnection is running, cancellation does not interrupt
            // it. After ConfigureAwait(false), the rest of this method may run on a thread-pool
            // thread.
            try
            {
                // AmqpConnectionManager.OpenConnection blocks. Dispatch this work to another thread.
                await Task.Run(() => { manager.OpenConnection(timeout); }, token).ConfigureAwait(false);
                var builder = new MessageServiceBuilder(ServiceName) { ConnectionManager = manager };
                _messageService = new MessageService(builder);
                _manager = manager;
            }
            catch
            {
                // This also runs when the token was cancelled before the open started. The manager
                // is disposed and the cancellation exception is rethrown.
                manager.Dispose();
                throw;
            }
            RegisterCallbacks();
        }

        /// <summary>
        /// Disconnects from the Message Bus.  Any previously connected session will be closed.
        /// </summary>
        public void Disconnect()
        {
            // Disconnecting while not connected is a no-op.
            if (_messageService == null)
            {
                return;
            }

            // The service is disposed before the manager that supplies its connection. Entries in
            // _callbacks are kept so a later Connect registers them again.
            _messageService.Dispose();
            _messageService = null;
            _manager.Dispose();
            _manager = null;
        }

        /// <summary>
        /// Publishes a request message to the Message Bus and blocks, waiting until a response message is received, up to the specified timeout.
        /// </summary>
        /// <param name="message"> The request message to publish. </param>
        /// <param name="timeoutMilliseconds"> The amount of time, in milliseconds, to wait for the response message before timing out. </param>
        /// <returns> The response message that was received, or <c>null</c> if the response timed out. </returns>
        /// <exception cref="InvalidOperationException"> Thrown if the message service is not connected. </exception>
        public GenericMessage PublishSynchronousMessage(RequestMessage message, int timeoutMilliseconds)
        {
            // The field is read once into a local so the null check and the call act on the same
            // instance, even if Disconnect runs concurrently.
            var ms = _messageService;
            if (ms == null)
            {
                throw new InvalidOperationException("The message bus is not connected");
            }
            return ms.PublishSynchronousMessage(message, timeoutMilliseconds);
        }

        /// <summary>
        /// Publishes a request message to the Message Bus and returns a task that completes when the response message has been received.
        /// </summary>
        /// <param name="message"> The request message to publish. </param>
        /// <param name="toResponse">
        /// A delegate which converts a <see cref="GenericMessage"/> into the
        /// specific instance of a response message type associated with the
        /// request message.
        /// </param>
        /// <param name="token">
        /// Token that can be used to cancel the operation.
        /// This token should be used to cancel the returned task.
        /// </param>
        /// <typeparam name="TResponse"> The response message type which is associated with the request message. </typeparam>
        /// <returns> A Task that can be awaited. The result of the returned task is the generic message that was received in response, or null if the operation timed out. </returns>
        public Task<TResponse> PublishSynchronousMessageAsync<TResponse>(RequestMessage message,
            Func<GenericMessage, TResponse> toResponse, CancellationToken token)
            where TResponse : ResponseMessage
        {
            // When not connected, the failure is returned as a faulted task rather than thrown, so
            // callers see it when they await.
            var ms = _messageService;
            if (ms == null)
            {
                return
                    Task.FromException<TResponse>(new InvalidOperationException("The message bus is not connected"));
            }
            // The connected service's RequestTimeout is used as the timeout.
            return PublishSynchronousMessageAsync(message, toResponse, ms.RequestTimeout, token);
        }

        /// <summary>
        /// Publishes a request message to the Message Bus and returns a task that completes when the response message has been received or the request has timed out.
        /// </summary>
        /// <param name="message"> The request message to publish. </param>
        /// <param name="toResponse">
        /// A delegate which converts a <see cref="GenericMessage"/> into the
        /// specific instance of a response message type associated with the
        /// request message.
        /// </param>
        /// <param name="timeout">
        /// The amount of time, in milliseconds, to wait for the response message
        /// before timing out.
        /// </param>
        /// <param name="token">
        /// Optional cancellation token to allow the operation to be cancelled.
        /// </param>
        /// <typeparam name="TResponse"> The response message type which is associated with the request message. </typeparam>
        /// <returns> A Task that can be awaited. The result of the returned task is the generic message that was received in response, or null if the operation timed out. </returns>
        public async Task<TResponse> PublishSynchronousMessageAsync<TResponse>(RequestMessage message,
            Func<GenericMessage, TResponse> toResponse, int timeout, CancellationToken token)
            where TResponse : ResponseMessage
        {
            var ms = _messageService;
            if (ms == null)
            {
                throw new InvalidOperationException("The message bus is not connected");
            }

            // TrySet* is used because several messages with the same correlation id, or a late
            // one, may reach the callback. Only the first outcome is kept.
            var tcs = new TaskCompletionSource<TResponse>();
            // Every response of type TResponse reaches this callback, including replies to other
            // requests in flight. Hence the correlation-id filter below.
            MessageCallback callback = generic =>
            {
                // only handle the callback if the correlationId of the message matches the correlationId of the request
                if (generic.CorrelationId != message.CorrelationId)
                {
                    return;
                }

                if (generic.HasError)
                {
                    // An error response faults the task with a SkylineException carrying the
                    // error.
                    tcs.TrySetException(new SkylineException(generic.Error));
                }
                else
                {
                    try
                    {
                        // CheckResponse throws when toResponse yields null. Any exception from
                        // converting or checking is wrapped in TargetInvocationException and
                        // surfaces on await.
                        tcs.TrySetResult(toResponse(generic).CheckResponse());
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(new TargetInvocationException(ex));
                    }
                }
            };

            // The callback is registered before the request is published, so a response that
            // arrives quickly is not missed.
            RegisterCallback(typeof(TResponse), callback);
            try
            {
                // Cancellation is checked before publishing, so a request that is already
                // cancelled is never sent. The finally still unregisters.
                token.ThrowIfCancellationRequested();
                ms.PublishRequest(message);
                return await tcs.WaitWithTimeoutAsync(timeout, token).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, timeout, cancellation and failure alike, so per-request
                // callbacks never pile up on the type.
                UnregisterCallback(typeof(TResponse), callback);
            }
        }

        /// <summary>
        /// Publishes a broadcast message to the bus.  There is no response associated with a broadcast, so this
        /// function returns immediately.
        /// </summary>
        /// <param name="message"> Message to publish. </param>
        public void PublishBroadcast(BroadcastMessage message)
        {
            var ms = _messageService;
            if (ms == null)
            {
                throw new InvalidOperationException("The message bus is not connected");
            }
            ms.PublishBroadcast(message);
        }

        /// <summary>
        /// Publishes a routed message to be handled by a receiver.
        /// </summary>
        /// <param name="message"> Message to publish. </param>
        /// <param name="ignoreResponse"> Whether or not to receive the response or ignore. </param>
        public void PublishRoutedMessage(RoutedMessage message, bool ignoreResponse)
        {
            var ms = _messageService;
            if (ms == null)
            {
                throw new InvalidOperationException("The message bus is not connected");
            }
            ms.PublishRoutedMessage(message, ignoreResponse);
        }

        /// <summary>
        /// Registers a callback that will be invoked for all received messages that are instances of the specified type.
        /// </summary>
        /// <param name="messageType"> The message type. </param>
        /// <param name="callback"> The callback to be invoked with all messages matching the specified message type. </param>
        public void RegisterCallback(Type messageType, MessageCallback callback)
        {
            // Every read and write of _callbacks happens under this lock.
            lock (_callbacks)
            {
                MessageCallback cbs;
                // Only the first callback for a type subscribes with the service; later ones are
                // combined into the existing multicast delegate. While disconnected the type is
                // only recorded, and RegisterCallbacks subscribes it on Connect.
                if (!_callbacks.TryGetValue(messageType, out cbs))
                {
                    var ms = _messageService;
                    ms?.RegisterCallback(
                        messageType,
                        msg => HandleCallback(messageType, msg));
                }

                // Delegate.Combine with a null first argument returns callback itself. Registering
                // the same delegate twice makes it run twice per message, and it must then be
                // unregistered twice.
                _callbacks[messageType] = (MessageCallback)Delegate.Combine(cbs, callback);
            }
        }

        /// <summary>
        /// Removes registered callbacks and un-registers the notifications with the server.
        /// </summary>
        /// <param name="messageType"> The message type. </param>
        /// <param name="callback"> The callback. </param>
        /// <returns> true if a callback was successfully removed; otherwise, false. The value is also false when messageType/callback does not exist. </returns>
        public bool UnregisterCallback(Type messageType, MessageCallback callback)
        {
            lock (_callbacks)
            {
                MessageCallback cbs;
                if (!_callbacks.TryGetValue(messageType, out cbs))
                {
                    return false;
                }

                // Delegate.Remove returns the same instance when callback is not in the list. The
                // reference comparison below relies on that to report "not found".
                var newcbs = (MessageCallback)Delegate.Remove(cbs, callback);
                if (newcbs == cbs)
                {
                    return false;
                }

                if (newcbs != null)
                {
                    _callbacks[messageType] = newcbs;
                }
                else
                {
                    // When the last callback for a type goes, the type is unsubscribed and its key
                    // dropped, so a later Connect does not subscribe it again.
                    _messageService?.UnregisterCallback(messageType);
                    _callbacks.Remove(messageType);
                }
                return true;
            }
        }

        /// <summary>
        /// Register to receive notifications for all messages.
        /// </summary>
        private void RegisterCallbacks()
        {
            lock (_callbacks)
            {
                foreach (var msgType in _callbacks.Keys)
                {
                    // Since C# 5 each foreach iteration has its own msgType, so every lambda
                    // dispatches for its own type.
                    _messageService.RegisterCallback(
                        msgType,
                        msg => HandleCallback(msgType, msg));
                }
            }
        }

        /// <summary>
        /// Handle incoming message callback by dispatching callback registered for a specific message
        /// type (if there is such a registration).
        /// </summary>
        /// <param name="type"> The message type. </param>
        /// <param name="msg"> The message. </param>
        private void HandleCallback(Type type, GenericMessage msg)
        {
            MessageCallback cb;
            // The delegate is copied under the lock and invoked outside it, so a slow callback
            // does not block registration on other threads. Delegates are immutable, so later
            // changes do not alter the copy.
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(type, out cb) || cb == null)
                {
                    return;
                }
            }
            // If one callback in the multicast list throws, the callbacks after it are not invoked
            // for this message.
            cb(msg);
        }

        /// <summary>
        /// Disposes of this message bus connection and any associated resources.
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether this call is from an explicit Dispose or from an
        /// implicit finalizer.
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing.
            if (!_disposed)
            {
                // Free other state (managed objects).
                if (disposing)
                {
                    // Disposal order matches Disconnect: the service first, then its manager.
                    if (_messageService != null)
                    {
                        _messageService.Dispose();
                        _messageService = null;
                    }

                    if (_manager != null)
                    {
                        _manager.Dispose();
                        _manager = null;
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Disposes of this message bus connection and any associated resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }

    /// <summary>
    /// Collection of useful extension methods to enhance the message bus connection.
    /// </summary>
    internal static class MessageExtensions
    {
        /// <summary>
        /// Extension method to throw a <see cref="SkylineException"/> if the given response message is not of the 
        /// correct type.
        /// </summary>
        /// <typeparam name="T"> The response message type. </typeparam>
        /// <param name="message"> The message to check. </param>
        /// <returns> Returns the original message if all checks are OK. </returns>
        /// <exception cref="SkylineException"> Thrown if the message cannot be verified. </exception>
        public static T CheckResponse<T>(this T message)
            where T : ResponseMessage
        {
            // A null here means toResponse could not produce the expected response type from the
            // message.
            if (message == null)
            {
                throw new SkylineException("Unexpected response message type");
            }
            return message;
        }
    }
}
