/*
 * Declares a message bus connection. It is opened with a timeout and a cancellation token, and
 * closed or disposed when done. It sends a request and awaits the reply, which a caller-supplied
 * converter turns into a typed response. Incoming messages of a given type go to registered
 * callbacks. An extension adds a connect overload without a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces
{
    public interface IMessageBusConnection : IDisposable
    {
        bool IsConnected { get; }

        Task ConnectAsync(int timeout, CancellationToken token);

        void Disconnect();
        
        Task<TResponse> PublishSynchronousMessageAsync<TResponse>(RequestMessage message, Func<GenericMessage, TResponse> toResponse, CancellationToken token) where TResponse : ResponseMessage;
        
        Task<TResponse> PublishSynchronousMessageAsync<TResponse>(RequestMessage message, Func<GenericMessage, TResponse> toResponse, int timeout, CancellationToken token) where TResponse : ResponseMessage;
        
        void RegisterCallback(Type messageType, Utility.MessageBusConnection.MessageCallback callback);
    }

    public static class IMessageBusConnectionExtensions
    {
        public static Task ConnectAsync(this IMessageBusConnection connection, CancellationToken token)
        {
            return connection.ConnectAsync(0, token);
        }
    }
}
