/*
 * Drives StandardCommandManager over TCP and over a CAN adapter, with the test answering in place
 * of the device. Over TCP, each request is read as command code plus payload and answered by hand.
 * This shows how success, device error codes, short answers and timeouts map to CommandResponse,
 * and how unsolicited bytes and a peer close become events. Over CAN, a second handle on the same
 * channel replies with TUS frames, showing how chunked answers are joined and which broken
 * sequences fail. Both Answer helpers run ExecuteCommand on a task, because it blocks until a
 * reply or a timeout.
 */
using CanAdapter;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ZentaVan.Library.Senders;
using ZentaVan.Library.Senders.CanJ1939;
using ZentaVan.Library.VendorProtocols;
using ZentaVan.Library.VendorProtocols.MelreTix;

namespace ZentaVan.Library.Tests
{
    public class StandardCommandManagerTcpTests
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StandardCommandManager _manager;
        private readonly TcpClient _device;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own listener, connected
        /// manager and accepted device socket.
        /// </summary>
        public StandardCommandManagerTcpTests()
        {
            _listener.Start();
            _manager = new StandardCommandManager(new SenderConfigTcp(7, "127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port), NullLogger.Instance);
            Assert.True(_manager.Connect());
            _device = _listener.AcceptTcpClient();
        }

        private CommandResponse Answer(byte commandCode, byte[] answer)
        {
            // ExecuteCommand blocks until the answer, so it runs on a task while this thread reads
            // the request and writes the reply.
            var command = Task.Run(() => _manager.ExecuteCommand(commandCode, [0x01, 0x02]));
            var packet = new byte[3];
            _device.GetStream().ReadExactly(packet);
            // On the wire the request is the command code followed by the payload, with nothing
            // added.
            Assert.Equal([commandCode, 0x01, 0x02], packet);
            _device.GetStream().Write(answer);
            Assert.True(command.Wait(5000));
            return command.Result;
        }

        [Fact]
        public void Command_GetsItsAnswer_OrTheDeviceError_OrTooShort_OrTimeout()
        {
            // A second byte of 0x00 gives Success with MessageCode 0, and RawData holds the whole
            // answer including the echoed code.
            var response = Answer(0x10, [0x10, 0x00, 0xAA]);
            Assert.True(response.Success);
            Assert.Equal(0, response.MessageCode);
            Assert.Equal([0x10, 0x00, 0xAA], response.RawData);

            // A nonzero second byte becomes a failure with that byte as MessageCode, so 0x05 gives
            // 5. A one-byte answer has no such byte and yields -4001.
            response = Answer(0x11, [0x11, 0x05]);
            Assert.Equal((false, 5), (response.Success, response.MessageCode));
            response = Answer(0x12, [0x12]);
            Assert.Equal((false, -4001), (response.Success, response.MessageCode));

            // Nothing answers 0x13, so after the 200 ms ReceiveTimeoutMs the result is -4003.
            response = _manager.ExecuteCommand(0x13, [], new CommandExecutionOptions { ReceiveTimeoutMs = 200 });
            Assert.Equal((false, -4003), (response.Success, response.MessageCode));
        }

        [Fact]
        public void SpontaneousMessage_AndPeerClose_ReachTheCaller()
        {
            var messages = new BlockingCollection<SenderMessageReceivedEventArgs>();
            var disconnected = new BlockingCollection<DisconnectedEventArgs>();
            _manager.SpontaneousMessage += (_, e) => messages.Add(e);
            _manager.Disconnected += (_, e) => disconnected.Add(e);

            // Bytes that arrive with no command pending are raised as a Standard message, with
            // 0x30 as StandardType, 0x01 as StandardSubType and DeviceId 7 from the config.
            _device.GetStream().Write([0x30, 0x01, 0x02]);
            Assert.True(messages.TryTake(out var message, 5000));
            Assert.Equal((7, SenderMessageType.Standard, (int?)0x30, (int?)0x01), (message.DeviceId, message.MessageType, message.StandardType, message.StandardSubType));
            Assert.Equal([0x30, 0x01, 0x02], message.RawData);

            // Closing the device socket counts as a graceful close and leaves IsConnected false.
            _device.Close();
            Assert.True(disconnected.TryTake(out var args, 5000));
            Assert.True(args.ClosedGracefully);
            Assert.False(_manager.IsConnected);
        }
    }

    /// <summary>The test plays the device (0x20) answering the manager (0x80) with TUS frames on PGN 0x8400.</summary>
    [Collection("CAN bus")]
    public class StandardCommandManagerCanTests : IDisposable
    {
        /// <summary>
        /// Opens a separate handle on USBBUS1 at 250 kbit/s, matching the manager's channel and
        /// BAUD_250K so that both sit on one bus.
        /// </summary>
        private readonly CanChannel _device = CanChannel.Open("USBBUS1", 250_000);
        private readonly StandardCommandManager _manager = new StandardCommandManager(
            new SenderConfigCanJ1939(0x80, 0x20, SenderCanJ1939Channel.USBBUS1, SenderCanJ1939Baudrate.BAUD_250K), NullLogger.Instance);

        public StandardCommandManagerCanTests()
        {
            Assert.True(_manager.Connect());
        }

        public void Dispose()
        {
            _manager.Disconnect();
            _device.Dispose();
        }

        /// <summary>
        /// With 0x18848020 &gt;&gt; 26 = 6, frames from this helper carry priority 6 and source
        /// byte 0x20.
        /// </summary>
        private static CanFrame Tus(params byte[] data) => new CanFrame(0x18848020, data);

        private CommandResponse Answer(CommandExecutionOptions? options, params CanFrame[] answer)
        {
            var command = Task.Run(() => _manager.ExecuteCommand(0x10, [0x01], options));
            Assert.True(_device.TryRead(out var frame, 5000));
            Assert.Equal([0x10, 0x01], frame.Data);
            // The 29-bit id is shifted down by 26 to get the priority. Without CustomPriority the
            // manager sends at 6.
            Assert.Equal(options?.CanOptions?.CustomPriority ?? 6, (int)(frame.Id >> 26));
            foreach (var tus in answer)
            {
                _device.Write(tus);
            }
            Assert.True(command.Wait(5000));
            return command.Result;
        }

        [Fact]
        public void TusAnswerInChunks_IsTheResponse_AndChunksFromAnotherSourceAreIgnored()
        {
            var messages = new BlockingCollection<SenderMessageReceivedEventArgs>();
            _manager.SpontaneousMessage += (_, e) => messages.Add(e);

            // Frames led by 0x02 carry a counter in the third byte, and the payloads after
            // counters 1 and 2 join into RawData. The frame from source 0x21 is left out even
            // though its counter 2 would fit.
            var response = Answer(new CommandExecutionOptions { CanOptions = new CanOptions { CustomPriority = 3 } },
                Tus(0x01, 0x10),
                Tus(0x02, 0x10, 1, 0x10, 0x00, 0xAA, 0xBB, 0xCC),
                new CanFrame(0x18848021, [0x02, 0x10, 2, 0xEE]),
                Tus(0x02, 0x10, 2, 0xDD),
                Tus(0x03, 0x10, 2),
                Tus(0x04, 0x10));
            Assert.True(response.Success);
            Assert.Equal([0x10, 0x00, 0xAA, 0xBB, 0xCC, 0xDD], response.RawData);

            // The foreign frame still reaches the caller, raised as a Tus spontaneous message with
            // DeviceId 0x21.
            Assert.True(messages.TryTake(out var foreign, 5000));
            Assert.Equal((0x21, SenderMessageType.Tus), (foreign.DeviceId, foreign.MessageType));
        }

        [Fact]
        public void TusAnswer_OutOfOrderOrMiscounted_Reason_Silence()
        {
            // A 0x02 frame numbered 2 with no frame numbered 1 before it fails with -4002.
            var response = Answer(null, Tus(0x01, 0x10), Tus(0x02, 0x10, 2, 0x10, 0x00));
            Assert.Equal((false, -4002), (response.Success, response.MessageCode));
            // A 0x03 frame claiming 3 after only one numbered frame also fails with -4002.
            response = Answer(null, Tus(0x02, 0x10, 1, 0x10, 0x00), Tus(0x03, 0x10, 3));
            Assert.Equal((false, -4002), (response.Success, response.MessageCode));

            // A 0x05 frame ends the answer as a failure, with its third byte, 0x21, as
            // MessageCode.
            response = Answer(null, Tus(0x01, 0x10), Tus(0x05, 0x10, 0x21));
            Assert.Equal((false, 0x21), (response.Success, response.MessageCode));

            // An answer that starts but is never finished times out after 200 ms with -4003.
            response = Answer(new CommandExecutionOptions { ReceiveTimeoutMs = 200 }, Tus(0x01, 0x10));
            Assert.Equal((false, -4003), (response.Success, response.MessageCode));
        }
    }
}
