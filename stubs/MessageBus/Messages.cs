// Stand-in for NI's message classes of NationalInstruments.Skyline.MessageBus, written from their callers in src/:
// a message travels as JSON, named by its type.
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// A message that asks for a response.
    /// </summary>
    public class RequestMessage
    {
        /// <summary>
        /// Gets or sets the identifier that the response to this request carries.
        /// </summary>
        public string CorrelationId { get; set; } = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// A message that answers a request.
    /// </summary>
    public class ResponseMessage
    {
    }

    /// <summary>
    /// A message sent to every service that listens for its type.
    /// </summary>
    public class BroadcastMessage
    {
    }

    /// <summary>
    /// A message handed to a receiver of its type.
    /// </summary>
    public class RoutedMessage
    {
    }

    /// <summary>
    /// A message as received from the bus, before it is turned into its own type.
    /// </summary>
    public class GenericMessage
    {
        /// <summary>
        /// Gets or sets the full name of the message's type.
        /// </summary>
        public string MessageType { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the request that the message belongs to.
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets the queue of the service that waits for an answer, or null.
        /// </summary>
        public string ReplyTo { get; set; }

        /// <summary>
        /// Gets or sets the message as JSON.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Gets or sets the error that the message reports, or null.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets a value indicating whether the message reports an error.
        /// </summary>
        public bool HasError => Error != null;
    }
}
