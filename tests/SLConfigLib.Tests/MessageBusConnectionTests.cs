/*
 * Tests the message-bus connection against a RabbitMQ broker on this machine, using the connection
 * settings with the id skyline_localhost. Each test gets a fresh, unconnected MessageBusConnection
 * and a second MessageService named Other on its own AMQP connection. Other's Answer callback
 * handles TestRequest messages: it uppercases the text, refuses "fail" with an error and never
 * answers "silent". The tests call connect, publish and callback methods on the connection under
 * test and check the results, timeouts and exceptions. Dispose closes the connection under test
 * first, then Other's channel, then Other's connection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using Newtonsoft.Json;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Tests
{
    /// <summary>
    /// These four message types each carry one Text property. MessageService routes by the type's
    /// full name, so each type gets its own binding and its JSON body carries Text.
    /// </summary>
    public class TestRequest : RequestMessage
    {
        public string Text { get; set; }
    }

    public class TestResponse : ResponseMessage
    {
        public string Text { get; set; }
    }

    public class TestBroadcast : BroadcastMessage
    {
        public string Text { get; set; }
    }

    public class TestRouted : RoutedMessage
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Runs against the local RabbitMQ broker; a second service on the bus answers the requests.
    /// </summary>
    [Collection("MessageBus")]
    public sealed class MessageBusConnectionTests : IDisposable
    {
        /// <summary>
        /// With no skyline_localhost.json in the Skyline data folder, passing false yields the
        /// local broker's defaults: localhost, port 5672, user guest. The result is cached per id
        /// for the whole process.
        /// </summary>
        private readonly AmqpConnectionManager _otherManager =
            new AmqpConnectionManager(AmqpConfigurationManager.GetConfiguration("skyline_localhost", false));

        private readonly MessageService _otherService;

        /// <summary>
        /// This is the object under test. Every test starts with it unconnected, and
        /// Publish_NotConnected_ThrowsInvalidOperation relies on that.
        /// </summary>
        private readonly MessageBusConnection _connection = new MessageBusConnection();

        public MessageBusConnectionTests()
        {
            // This call must come before the MessageService constructor, which creates its channel
            // from Connection; Connection is null until this call. Passing 0 selects the 5000 ms
            // default timeout.
            _otherManager.OpenConnection(0);
            _otherService = new MessageService(new MessageServiceBuilder("Other") { ConnectionManager = _otherManager });
            // This binds Other's queue to TestRequest's full type name, so each request published
            // to the exchange reaches Answer.
            _otherService.RegisterCallback(typeof(TestRequest), Answer);
        }

        public void Dispose()
        {
            _connection.Dispose();
            // Other's channel is closed before the AMQP connection it was created on.
            _otherService.Dispose();
            _otherManager.Dispose();
        }

        [Fact]
        public async Task ConnectAndDisconnect_EachForm_ChangesIsConnected()
        {
            _connection.Connect(5000);
            Assert.True(_connection.IsConnected);
            _connection.Disconnect();
            Assert.False(_connection.IsConnected);

            await _connection.ConnectAsync(5000, CancellationToken.None);
            Assert.True(_connection.IsConnected);
            _connection.Disconnect();

            // Through the interface, ConnectAsync takes no timeout, and Dispose is expected to
            // leave the connection disconnected.
            IMessageBusConnection connection = _connection;
            await connection.ConnectAsync(CancellationToken.None);
            Assert.True(connection.IsConnected);
            connection.Dispose();
            Assert.False(connection.IsConnected);
        }

        [Fact]
        public async Task PublishSynchronousMessage_Answered_ReturnsTheResponse()
        {
            _connection.Connect(0);

            // Answer uppercases the text, so "one" comes back as "ONE". The three calls cover the
            // overload without a timeout, the overload with one, and the synchronous form that
            // returns the raw GenericMessage.
            var first = await _connection.PublishSynchronousMessageAsync(Request("one"), ToResponse, CancellationToken.None);
            var second = await _connection.PublishSynchronousMessageAsync(Request("two"), ToResponse, 5000, CancellationToken.None);
            var request = Request("three");
            var third = _connection.PublishSynchronousMessage(request, 5000);

            Assert.Equal("ONE", first.Text);
            Assert.Equal("TWO", second.Text);
            // The response carries the request's CorrelationId because PublishResponse copies it
            // from the received request.
            Assert.Equal(request.CorrelationId, third.CorrelationId);
            Assert.Equal("THREE", ToResponse(third).Text);
        }

        [Fact]
        public async Task PublishSynchronousMessage_ErrorNoAnswerOrCancelled_Fails()
        {
            _connection.Connect(0);

            // Answer replies to "fail" with an error header, which is expected to surface as a
            // SkylineException carrying that text. A "silent" request gets no reply, so the 300 ms
            // wait runs out.
            var error = await Assert.ThrowsAsync<SkylineException>(
                () => _connection.PublishSynchronousMessageAsync(Request("fail"), ToResponse, 5000, CancellationToken.None));
            await Assert.ThrowsAsync<TimeoutException>(
                () => _connection.PublishSynchronousMessageAsync(Request("silent"), ToResponse, 300, CancellationToken.None));
            // The synchronous form reports a missing answer as null instead of throwing.
            Assert.Null(_connection.PublishSynchronousMessage(Request("silent"), 300));
            // The token cancels after 300 ms, well before the 5000 ms timeout, so cancellation
            // rather than a TimeoutException ends the wait.
            using (var cancellation = new CancellationTokenSource(300))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => _connection.PublishSynchronousMessageAsync(Request("silent"), ToResponse, 5000, cancellation.Token));
            }

            Assert.Equal("fail refused", error.Message);
        }

        [Fact]
        public async Task Publish_NotConnected_ThrowsInvalidOperation()
        {
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => _connection.PublishSynchronousMessageAsync(Request("one"), ToResponse, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => _connection.PublishSynchronousMessageAsync(Request("one"), ToResponse, 1000, CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => _connection.PublishSynchronousMessage(Request("one"), 1000));
            Assert.Throws<InvalidOperationException>(() => _connection.PublishBroadcast(new TestBroadcast()));
            Assert.Throws<InvalidOperationException>(() => _connection.PublishRoutedMessage(new TestRouted(), true));
        }

        [Fact]
        public async Task Connect_BrokerUnreachable_Fails()
        {
            // Port 0 makes the operating system pick a free port. Stopping the listener then
            // leaves a port on which nothing accepts connections.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string settingsPath = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, "Config", "skyline_localhost.json");
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            File.WriteAllText(settingsPath, JsonConvert.SerializeObject(new AmqpConfiguration { Host = "127.0.0.1", Port = closedPort }));
            try
            {
                Assert.ThrowsAny<Exception>(() => _connection.Connect(2000));
                await Assert.ThrowsAnyAsync<Exception>(() => _connection.ConnectAsync(2000, CancellationToken.None));
                Assert.False(_connection.IsConnected);
            }
            finally
            {
                // Reset empties the cached settings, so a later lookup reads the Config folder
                // again instead of keeping the closed port.
                File.Delete(settingsPath);
                AmqpConfigurationManager.Reset();
            }
        }

        [Fact]
        public void RegisterCallback_BeforeAndAfterConnecting_ReceivesUntilUnregistered()
        {
            var received = new BlockingCollection<string>();
            MessageBusConnection.MessageCallback broadcastCallback = m => received.Add(JsonConvert.DeserializeObject<TestBroadcast>(m.Body).Text);
            MessageBusConnection.MessageCallback routedCallback = m => received.Add(JsonConvert.DeserializeObject<TestRouted>(m.Body).Text);
            // This callback is registered before Connect to check that it still takes effect once
            // the connection is open.
            _connection.RegisterCallback(typeof(TestBroadcast), broadcastCallback);
            _connection.Connect(0);
            _connection.RegisterCallback(typeof(TestRouted), routedCallback);
            // A second connection acts as the publisher, and the callbacks on _connection must
            // receive its messages.
            using (var sender = new MessageBusConnection())
            {
                sender.Connect(0);

                sender.PublishBroadcast(new TestBroadcast { Text = "broadcast" });
                Assert.True(received.TryTake(out string broadcast, 5000));
                sender.PublishRoutedMessage(new TestRouted { Text = "routed" }, true);
                Assert.True(received.TryTake(out string routed, 5000));

                Assert.True(_connection.UnregisterCallback(typeof(TestBroadcast), broadcastCallback));
                Assert.True(_connection.UnregisterCallback(typeof(TestRouted), routedCallback));
                // Unregistering the same callback a second time reports false.
                Assert.False(_connection.UnregisterCallback(typeof(TestRouted), routedCallback));
                sender.PublishBroadcast(new TestBroadcast { Text = "late" });
                sender.PublishRoutedMessage(new TestRouted { Text = "late" }, true);
                // Once both callbacks are gone, neither late message may arrive within 500 ms.
                Assert.False(received.TryTake(out _, 500));
                Assert.Equal(("broadcast", "routed"), (broadcast, routed));
            }
        }

        private static TestRequest Request(string text)
        {
            return new TestRequest { Text = text };
        }

        private static TestResponse ToResponse(GenericMessage message)
        {
            return JsonConvert.DeserializeObject<TestResponse>(message.Body);
        }

        private void Answer(GenericMessage message)
        {
            string text = JsonConvert.DeserializeObject<TestRequest>(message.Body).Text;
            // Answer runs on a Task.Run thread started by Dispatch. PublishResponse sends to the
            // request's ReplyTo queue with its CorrelationId, which is how the asking service
            // matches the reply.
            if (text == "fail")
            {
                _otherService.PublishResponse(message, new TestResponse(), "fail refused");
            }
            else if (text != "silent")
            {
                _otherService.PublishResponse(message, new TestResponse { Text = text.ToUpperInvariant() });
            }
        }
    }
}
