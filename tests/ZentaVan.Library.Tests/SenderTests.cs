/*
 * Checks senders built by SenderFactory against real endpoints: a loopback TCP listener and a
 * socat-made pseudo-terminal pair in place of a serial device. Each test handles BytesReceived and
 * Disconnected by adding the event args to a BlockingCollection, so the test thread can block with
 * a timeout until an event has fired. Connect comes before ExecuteCommand. The peer side then
 * reads, writes and closes, to check what the sender puts on the wire and what it reports back.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using ZentaVan.Library.Senders;

namespace ZentaVan.Library.Tests
{
    public class SenderTests
    {
        /// <summary>
        /// Its SenderType is the value 99 cast to the enum, so it exercises the factory's
        /// NotSupportedException path for a type it has no case for.
        /// </summary>
        private sealed class UnknownConfig : ISenderConfig
        {
            public SenderType SenderType => (SenderType)99;
        }

        [Fact]
        public void Tcp_CarriesBytesBothWaysAndReportsPeerCloseOncePerConnection()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
            // sender config.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var sender = SenderFactory.CreateSender(new SenderConfigTcp(1, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            var received = new BlockingCollection<byte[]>();
            var disconnected = new BlockingCollection<DisconnectedEventArgs>();
            sender.BytesReceived += (_, e) => received.Add(e.RawData);
            sender.Disconnected += (_, e) => disconnected.Add(e);

            // Two rounds prove that the sender can reconnect after a peer close and raises
            // Disconnected once per connection, not once in total.
            for (int connection = 0; connection < 2; connection++)
            {
                Assert.True(sender.Connect());
                using (var peer = listener.AcceptTcpClient())
                {
                    // The peer reads exactly three bytes equal to the payload, so the TCP sender
                    // adds no framing.
                    Assert.True(sender.ExecuteCommand(new ExecuteCommandData { Data = [1, 2, 3] }).Success);
                    var buffer = new byte[3];
                    peer.GetStream().ReadExactly(buffer);
                    Assert.Equal([1, 2, 3], buffer);

                    peer.GetStream().Write([9, 8]);
                    Assert.True(received.TryTake(out var data, 5000));
                    Assert.Equal([9, 8], data);
                }

                // Leaving the using block closes the peer socket, and the sender must report that
                // as a graceful close.
                Assert.True(disconnected.TryTake(out var args, 5000));
                Assert.True(args.ClosedGracefully);
                // The 300 ms wait checks that no second Disconnected follows for the same
                // connection.
                Assert.False(disconnected.TryTake(out _, 300));
                Assert.False(sender.IsConnected);
            }
            listener.Stop();
        }

        [Fact]
        public void Rs232_FramesCarryBccAndCrAndLinesArriveWhole()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // socat links two raw pseudo-terminals, so bytes written on one path are read on the
            // other. echo=0 keeps sent bytes from coming back.
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/device pty,raw,echo=0,link={dir}/peer");
            try
            {
                // Polls up to 50 × 100 ms = 5 s for socat to create both links before anything
                // opens them.
                for (int i = 0; i < 50 && !(File.Exists($"{dir}/device") && File.Exists($"{dir}/peer")); i++)
                {
                    Thread.Sleep(100);
                }
                var sender = SenderFactory.CreateSender(new SenderConfigRs232(5, $"{dir}/device", 9600, 8, 1, "None"));
                var received = new BlockingCollection<byte[]>();
                var disconnected = new BlockingCollection<DisconnectedEventArgs>();
                sender.BytesReceived += (_, e) => received.Add(e.RawData);
                sender.Disconnected += (_, e) => disconnected.Add(e);
                using var peer = new SerialPort($"{dir}/peer", 9600) { ReadTimeout = 5000 };
                peer.Open();

                // Bytes the device sends while the port opens are dropped, and Connect still returns.
                peer.Write([0x55, 0x0D], 0, 2);
                Thread.Sleep(200);
                // Connect runs on a task with a 5 s cap, so a hang on the pending input fails the
                // test instead of blocking it.
                Assert.True(Task.Run(sender.Connect).Wait(5000));

                // 0x10 ^ 0x20 = 0x30 stays; 0x02 ^ 0x03 = 0x01 is moved up by one.
                Assert.True(sender.ExecuteCommand(new ExecuteCommandData { Data = [0x10, 0x20] }).Success);
                Assert.True(sender.ExecuteCommand(new ExecuteCommandData { Data = [0x02, 0x03] }).Success);
                var wire = new byte[8];
                // Read may return fewer bytes than asked for, so the loop runs until all eight
                // bytes of the two frames (payload, BCC, 0x0D each) are in.
                for (int offset = 0; offset < wire.Length;)
                {
                    offset += peer.Read(wire, offset, wire.Length - offset);
                }
                Assert.Equal([0x10, 0x20, 0x30, 0x0D, 0x02, 0x03, 0x02, 0x0D], wire);

                // The first line is split over two writes 200 ms apart and must still arrive as
                // one array ending in 0x0D. The second line shares a write with the end of the
                // first, yet arrives as its own array.
                peer.Write([0x41, 0x42], 0, 2);
                Thread.Sleep(200);
                peer.Write([0x43, 0x0D, 0x44, 0x0D], 0, 4);
                Assert.True(received.TryTake(out var line, 5000));
                Assert.Equal([0x41, 0x42, 0x43, 0x0D], line);
                Assert.True(received.TryTake(out line, 5000));
                Assert.Equal([0x44, 0x0D], line);

                // A local Disconnect is reported with ClosedGracefully set as well.
                Assert.True(sender.Disconnect());
                Assert.True(disconnected.TryTake(out var args, 5000));
                Assert.True(args.ClosedGracefully);
            }
            finally
            {
                // Kills socat even when an assertion fails, so the pty pair does not outlive the
                // test.
                socat!.Kill();
            }
        }

        [Fact]
        public void Factory_RefusesAConfigTypeWithoutACase()
        {
            Assert.Throws<NotSupportedException>(() => SenderFactory.CreateSender(new UnknownConfig()));
        }
    }
}
