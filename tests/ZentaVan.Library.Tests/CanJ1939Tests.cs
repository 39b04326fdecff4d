/*
 * Tests the J1939 sender end to end. Each test opens a device handle on USBBUS1 at 250 kbit/s and
 * a connected sender at master address 0x80, writes raw frames as the device, and reads back what
 * the sender wrote or delivered. The tests cover identifier layout, destination filtering and
 * metadata, the RTS/CTS send with its abort and timeout failures, and reassembly of BAM and
 * RTS/CTS transfers. The "CAN bus" collection keeps these tests from running in parallel on the
 * shared named bus.
 */
using CanAdapter;
using System.Collections.Concurrent;
using ZentaVan.Library.Senders;
using ZentaVan.Library.Senders.CanJ1939;

namespace ZentaVan.Library.Tests
{
    /// <summary>The test plays the device (0x20) on the stand-in bus; the sender is the master (0x80).</summary>
    [Collection("CAN bus")]
    public class CanJ1939Tests : IDisposable
    {
        /// <summary>
        /// Opened at the sender's bit rate, because Open refuses a second rate on the same bus.
        /// </summary>
        private readonly CanChannel _device = CanChannel.Open("USBBUS1", 250_000);
        private readonly ISender _sender = SenderFactory.CreateSender(new SenderConfigCanJ1939(0x80, 0x20, SenderCanJ1939Channel.USBBUS1, SenderCanJ1939Baudrate.BAUD_250K));
        private readonly BlockingCollection<BytesReceivedEventArgs> _received = new BlockingCollection<BytesReceivedEventArgs>();

        public CanJ1939Tests()
        {
            _sender.BytesReceived += (_, e) => _received.Add(e);
            Assert.True(_sender.Connect());
        }

        public void Dispose()
        {
            _sender.Disconnect();
            _device.Dispose();
        }

        private CanFrame ReadFromSender()
        {
            Assert.True(_device.TryRead(out var frame, 5000));
            return frame;
        }

        [Fact]
        public void SingleFrames_CarryPriorityPgnAndAddresses_AndOnlyOursAreDelivered()
        {
            Assert.True(_sender.ExecuteCommand(new ExecuteCommandData { Data = [1, 2, 3] }).Success);
            var frame = ReadFromSender();
            // Priority 6 and PGN 0xEF00 to device 0x20, from master 0x80.
            Assert.Equal(0x18EF2080u, frame.Id);
            Assert.Equal([1, 2, 3], frame.Data);
            Assert.True(_sender.ExecuteCommand(new ExecuteCommandDataCanJ1939 { Data = [4], Priority = 3 }).Success);
            // Priority 3 in bits 26-28: 3 << 26 = 0x0C000000.
            Assert.Equal(0x0CEF2080u, ReadFromSender().Id);

            // This frame is addressed to 0x33, so the sender drops it and the first delivered
            // message is 0xBB.
            _device.Write(new CanFrame(0x18EF3320, [0xAA]));
            _device.Write(new CanFrame(0x18EF8020, [0xBB]));
            Assert.True(_received.TryTake(out var e, 5000));
            Assert.Equal([0xBB], e.RawData);
            var metadata = Assert.IsType<CanJ1939Metadata>(e.MetaData);
            Assert.Equal((0x20, (byte?)0x80, false, 6, 0xEF00u, 0xEF, 0x80, false, "USBBUS1"),
                (metadata.SourceAddress, metadata.DestinationAddress, metadata.IsBroadcast, metadata.Priority, metadata.PGN, metadata.PF, metadata.PS, metadata.IsTp, metadata.Channel));

            var disconnected = new BlockingCollection<DisconnectedEventArgs>();
            _sender.Disconnected += (_, e) => disconnected.Add(e);
            Assert.True(_sender.Disconnect());
            // Disconnected is raised before Disconnect returns, so no wait is needed.
            Assert.True(disconnected.TryTake(out var args, 0) && args.ClosedGracefully);
        }

        [Fact]
        public void LongSend_GoesThroughRtsCts_AndFailsOnAbortOrSilence()
        {
            byte[] data = [.. Enumerable.Range(1, 20).Select(i => (byte)i)];
            var send = Task.Run(() => _sender.ExecuteCommand(new ExecuteCommandData { Data = data }));
            var rts = ReadFromSender();
            Assert.Equal(0x1CEC2080u, rts.Id);
            // 20 bytes in 3 packets, for PGN 0xEF00.
            Assert.Equal([16, 20, 0, 3, 0xFF, 0x00, 0xEF, 0x00], rts.Data);

            // The device grants 3 packets, starting at sequence 1.
            _device.Write(new CanFrame(0x1CEC8020, [17, 3, 1, 0xFF, 0xFF, 0x00, 0xEF, 0x00]));
            var wire = new List<byte>();
            for (int sequence = 1; sequence <= 3; sequence++)
            {
                var packet = ReadFromSender();
                Assert.Equal((0x1CEB2080u, (byte)sequence), (packet.Id, packet.Data[0]));
                wire.AddRange(packet.Data[1..]);
            }
            // The last packet carries 6 data bytes and one 0xFF pad.
            Assert.Equal([.. data, 0xFF], wire);
            _device.Write(new CanFrame(0x1CEC8020, [19, 20, 0, 3, 0xFF, 0x00, 0xEF, 0x00]));
            Assert.True(send.Wait(5000) && send.Result.Success);

            send = Task.Run(() => _sender.ExecuteCommand(new ExecuteCommandData { Data = data }));
            ReadFromSender();
            // An Abort with reason 1 makes the send fail with the sender's catch-all code -99.
            _device.Write(new CanFrame(0x1CEC8020, [255, 1, 0xFF, 0xFF, 0xFF, 0x00, 0xEF, 0x00]));
            Assert.True(send.Wait(5000));
            Assert.Equal(-99, send.Result.MessageCode);

            // Nobody answers this RTS, so the send fails after the 1250 ms wait.
            Assert.False(_sender.ExecuteCommand(new ExecuteCommandData { Data = data }).Success);
        }

        [Fact]
        public void TransportMessages_BamAndRtsCts_ArriveAsOneMessage()
        {
            // A 10-byte broadcast in 2 packets, for PGN 0xFECA.
            _device.Write(new CanFrame(0x1CECFF20, [32, 10, 0, 2, 0xFF, 0xCA, 0xFE, 0x00]));
            _device.Write(new CanFrame(0x1CEBFF20, [1, 0, 1, 2, 3, 4, 5, 6]));
            _device.Write(new CanFrame(0x1CEBFF20, [2, 7, 8, 9, 0xFF, 0xFF, 0xFF, 0xFF]));
            Assert.True(_received.TryTake(out var bam, 5000));
            // The 14-byte buffer is cut to the announced 10 bytes.
            Assert.Equal([0, 1, 2, 3, 4, 5, 6, 7, 8, 9], bam.RawData);
            var metadata = Assert.IsType<CanJ1939Metadata>(bam.MetaData);
            Assert.Equal((0x20, (byte?)null, true, 0xFECAu, 0xFE, 0xCA, true, (int?)10),
                (metadata.SourceAddress, metadata.DestinationAddress, metadata.IsBroadcast, metadata.PGN, metadata.PF, metadata.PS, metadata.IsTp, metadata.TotalBytes));

            // An RTS addressed to the master: 9 bytes in 2 packets.
            _device.Write(new CanFrame(0x1CEC8020, [16, 9, 0, 2, 0xFF, 0x00, 0xEF, 0x00]));
            var cts = ReadFromSender();
            Assert.Equal(0x1CEC2080u, cts.Id);
            Assert.Equal([17, 2, 1, 0xFF, 0xFF, 0x00, 0xEF, 0x00], cts.Data);
            _device.Write(new CanFrame(0x1CEB8020, [1, 9, 8, 7, 6, 5, 4, 3]));
            _device.Write(new CanFrame(0x1CEB8020, [2, 2, 1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF]));
            // The sender acknowledges the completed transfer before delivering it.
            Assert.Equal([19, 9, 0, 2, 0xFF, 0x00, 0xEF, 0x00], ReadFromSender().Data);
            Assert.True(_received.TryTake(out var message, 5000));
            Assert.Equal([9, 8, 7, 6, 5, 4, 3, 2, 1], message.RawData);
            metadata = Assert.IsType<CanJ1939Metadata>(message.MetaData);
            Assert.Equal(((byte?)0x80, 0xEF00u, (int?)9), (metadata.DestinationAddress, metadata.PGN, metadata.TotalBytes));
        }
    }
}
