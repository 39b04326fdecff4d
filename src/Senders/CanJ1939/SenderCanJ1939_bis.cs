/*
 * Sends and receives J1939 messages over a CanChannel. Connect opens the bus and starts a
 * background receive loop; ExecuteCommand writes payloads of up to 8 bytes as one Proprietary A
 * frame and longer ones through the connection-mode transport protocol. The receive loop filters
 * frames by destination, reassembles BAM and RTS/CTS transfers per source address, answers RTS
 * with CTS and EndOfMsgAck, and raises BytesReceived with J1939 metadata. During a long send,
 * SendTp runs on the caller's thread and waits on _tpControl, which the receive loop fills with
 * the device's control frames.
 */
using CanAdapter;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;

namespace ZentaVan.Library.Senders.CanJ1939
{
    /// <summary>Canale dell'adattatore USB CAN; il nome è quello del bus.</summary>
    public enum SenderCanJ1939Channel
    {
        USBBUS1,
        USBBUS2
    }

    public enum SenderCanJ1939Baudrate
    {
        /// <summary>
        /// Connect passes 250000 bit/s for BAUD_250K and 500000 for BAUD_500K.
        /// </summary>
        BAUD_250K,
        BAUD_500K
    }

    /// <summary>
    /// Data of up to 8 bytes goes out in one frame and longer data through the transport protocol;
    /// Priority is masked to its low 3 bits when the identifier is built.
    /// </summary>
    public class ExecuteCommandDataCanJ1939 : ISenderCommandData
    {
        public byte[] Data { get; set; } = null!;

        /// <summary>Priorità J1939 delle trame del comando; null → 6.</summary>
        public byte? Priority { get; set; }
    }

    /// <summary>
    /// J1939 over the USB CAN adapter: single frames up to 8 bytes, transport protocol (RTS/CTS, BAM)
    /// above, from MasterAddress to DeviceAddress on Proprietary A.
    /// </summary>
    public class SenderCanJ1939_bis : ISender
    {
        private const byte DefaultPriority = 6;
        private const byte TpPriority = 7;
        private const byte GlobalAddress = 0xFF;
        /// <summary>
        /// A PDU1 PGN whose low byte is zero, so Write can OR the destination address into it.
        /// </summary>
        private const uint PgnProprietaryA = 0xEF00;
        private const uint PgnTpCm = 0xEC00;
        private const uint PgnTpDt = 0xEB00;
        private const byte TpRts = 16;
        private const byte TpCts = 17;
        private const byte TpEndOfMsgAck = 19;
        private const byte TpBam = 32;
        private const byte TpAbort = 255;
        /// <summary>
        /// The RTS sends the packet count in one byte, so at most 255 packets of 7 bytes fit: 255 ×
        /// 7 = 1785.
        /// </summary>
        private const int TpMaxBytes = 1785;
        private const int TpTimeoutMs = 1250;

        private readonly ILogger _logger;
        private readonly byte _masterAddress;
        private readonly byte _deviceAddress;
        private readonly SenderCanJ1939Baudrate _baudRate;
        private readonly SenderCanJ1939Channel _channel;

        private CanChannel? _can;
        private CancellationTokenSource? _cts;
        private volatile bool _isAlive;

        private readonly object _lock = new object();

        /// <summary>TP.CM (CTS, EndOfMsgAck, Abort) from the device for the message being sent.</summary>
        private readonly BlockingCollection<byte[]> _tpControl = new BlockingCollection<byte[]>();

        /// <summary>Messages being reassembled, per source address; used by the receive loop only.</summary>
        private readonly Dictionary<byte, TpReassembly> _reassembly = new Dictionary<byte, TpReassembly>();

        /// <summary>
        /// Buffer holds whole 7-byte packets, while TotalBytes, taken from the announcement, is
        /// what gets delivered, so the padding in the last packet is dropped.
        /// </summary>
        private sealed class TpReassembly
        {
            public required byte[] Buffer { get; init; }
            public required int TotalBytes { get; init; }
            public required uint Pgn { get; init; }
            public required byte Priority { get; init; }
            public required bool IsBam { get; init; }
        }

        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        public event EventHandler<BytesReceivedEventArgs>? BytesReceived;

        public SenderCanJ1939_bis(byte masterAddress, byte deviceAddress, SenderCanJ1939Baudrate baudRate, SenderCanJ1939Channel channel, ILogger? logger = null)
        {
            _masterAddress = masterAddress;
            _deviceAddress = deviceAddress;
            _baudRate = baudRate;
            _channel = channel;

            _logger = logger ?? NullLogger.Instance;
            _logger.LogInformation("[CAN] Started");
        }

        public bool IsConnected => _isAlive;

        #region Connect e Disconnect
        // ------------------------------------------------------------------
        public bool Connect()
        {
            try
            {
                // A previous connection's loop and handle are stopped and released first.
                _cts?.Cancel();
                _cts?.Dispose();
                _can?.Dispose();
                // Open throws, and Connect then returns false, if the named bus is already open at
                // another bit rate.
                _can = CanChannel.Open(_channel.ToString(), _baudRate == SenderCanJ1939Baudrate.BAUD_500K ? 500_000 : 250_000);
                _cts = new CancellationTokenSource();
                _isAlive = true;

                // Copied into locals so the loop keeps the handle and token it was started with,
                // even if a later Connect replaces the fields.
                var can = _can;
                var token = _cts.Token;
                // LongRunning gives the blocking loop its own thread; the task is discarded
                // because the loop catches its own exceptions.
                _ = Task.Factory.StartNew(() => ReceiveLoop(can, token), TaskCreationOptions.LongRunning);

                _logger.LogInformation($"[CAN] Connected - {_channel} {_baudRate}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CAN] Connect ERROR");
                return false;
            }
        }

        public bool Disconnect()
        {
            try
            {
                if (!_isAlive)
                {
                    return true;
                }

                // Cleared first so that a receive error during shutdown raises no second
                // Disconnected. Cancelling before disposing stops the loop, whose reads on a
                // disposed handle return at once.
                _isAlive = false;
                _cts!.Cancel();
                _can!.Dispose();

                _logger.LogInformation("[CAN] Disconnected");
                Disconnected?.Invoke(this, new DisconnectedEventArgs(false, true, null));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CAN] Disconnect ERROR");
                return false;
            }
        }
        #endregion

        #region Send
        // ------------------------------------------------------------------
        public ExecuteCommandResult ExecuteCommand(ISenderCommandData data)
        {
            try
            {
                byte priority = (data as ExecuteCommandDataCanJ1939)?.Priority ?? DefaultPriority;

                // One message at a time, so the device's CTS always belongs to the message being sent.
                lock (_lock)
                {
                    if (data.Data.Length <= 8)
                    {
                        Write(priority, PgnProprietaryA, _deviceAddress, data.Data);
                    }
                    else
                    {
                        SendTp(data.Data);
                    }
                }

                // Success only means the frames were written and, for a transfer, acknowledged; no
                // reply is awaited here.
                return new ExecuteCommandResult
                {
                    Success = true,
                    Message = "Sent",
                    MessageCode = 0,
                    Data = null
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CAN] TX ERROR");
                // Every failure is reported as code -99, whether it is a transfer timeout, an
                // abort, an oversize payload or a write on a closed handle.
                return new ExecuteCommandResult
                {
                    Success = false,
                    MessageCode = -99,
                    Message = "Error: " + ex.Message
                };
            }
        }

        /// <summary>Connection mode: RTS, TP.DT packets as each CTS allows, then EndOfMsgAck.</summary>
        private void SendTp(byte[] data)
        {
            if (data.Length > TpMaxBytes)
            {
                throw new ArgumentException($"J1939 transport carries at most {TpMaxBytes} bytes.");
            }

            // Packets of 7 bytes, rounded up: 20 bytes give (20 + 6) / 7 = 3.
            int packets = (data.Length + 6) / 7;
            byte[] pgn = PgnBytes(PgnProprietaryA);
            // Drops control frames left over from an earlier transfer so that they cannot drive
            // this one.
            while (_tpControl.TryTake(out _)) { }

            // The RTS holds the control byte, the size as low and high byte, the packet count,
            // 0xFF and the 3-byte PGN; for 20 bytes it is 16, 20, 0, 3, 0xFF, 0x00, 0xEF, 0x00.
            Write(TpPriority, PgnTpCm, _deviceAddress, [TpRts, (byte)data.Length, (byte)(data.Length >> 8), (byte)packets, 0xFF, .. pgn]);

            while (true)
            {
                // Each control frame is awaited for up to 1250 ms, and silence ends the send with
                // a TimeoutException.
                if (!_tpControl.TryTake(out var control, TpTimeoutMs))
                {
                    throw new TimeoutException("No CTS or EndOfMsgAck from the device.");
                }

                switch (control[0])
                {
                    case TpCts:
                        // A CTS gives the packet count in byte 1 and the first sequence number in
                        // byte 2. Sending stops at the last packet even if more were granted, and
                        // a count of 0 sends nothing and waits again.
                        for (int sequence = control[2]; sequence < control[2] + control[1] && sequence <= packets; sequence++)
                        {
                            // Bytes past the end of the data stay 0xFF: the third packet of a
                            // 20-byte message carries the last 6 bytes and one 0xFF.
                            byte[] packet = [(byte)sequence, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];
                            int offset = (sequence - 1) * 7;
                            Array.Copy(data, offset, packet, 1, Math.Min(7, data.Length - offset));
                            Write(TpPriority, PgnTpDt, _deviceAddress, packet);
                        }
                        break;
                    case TpEndOfMsgAck:
                        return;
                    case TpAbort:
                        throw new IOException($"Transfer aborted by the device, reason {control[1]}.");
                }
            }
        }

        private void Write(byte priority, uint pgn, byte destination, byte[] data)
        {
            // Priority goes in bits 26-28, the PGN with the destination in its low byte in bits
            // 8-25, and our address in bits 0-7. Priority 6, PGN 0xEF00, destination 0x20 and
            // source 0x80 give 0x18000000 | 0xEF2000 | 0x80 = 0x18EF2080.
            uint id = (uint)(priority & 0x07) << 26 | (pgn | destination) << 8 | _masterAddress;
            _can!.Write(new CanFrame(id, data));
            _logger.LogDebug($"[CAN] TX {id:X8}: {BitConverter.ToString(data)}");
        }

        private static byte[] PgnBytes(uint pgn) => [(byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16)];
        #endregion

        #region Receive
        // ------------------------------------------------------------------
        private void ReceiveLoop(CanChannel can, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The 100 ms read timeout lets the loop notice cancellation.
                    if (can.TryRead(out var frame, 100))
                    {
                        HandleFrame(frame);
                    }
                }
            }
            catch (Exception ex)
            {
                // BytesReceived handlers run on this thread, so an exception one of them throws
                // also ends the loop. If Disconnect has not already run, the handle is released
                // and Disconnected is raised with the exception.
                _logger.LogError(ex, "[CAN] Receive ERROR");
                if (_isAlive)
                {
                    _isAlive = false;
                    can.Dispose();
                    Disconnected?.Invoke(this, new DisconnectedEventArgs(true, false, ex));
                }
            }
        }

        private void HandleFrame(CanFrame frame)
        {
            byte priority = (byte)((frame.Id >> 26) & 0x07);
            byte pf = (byte)(frame.Id >> 16);
            byte ps = (byte)(frame.Id >> 8);
            byte source = (byte)frame.Id;
            bool pdu2 = pf >= 240;

            // PDU1 carries the destination in PS: only what is for us or for everyone is taken.
            if (!pdu2 && ps != _masterAddress && ps != GlobalAddress)
            {
                return;
            }

            _logger.LogDebug($"[CAN] RX {frame.Id:X8}: {BitConverter.ToString(frame.Data)}");
            // PDU1 PGNs lose their destination byte: 0x18EF8020 shifted right by 8 is 0x18EF80,
            // and masking it with 0x3FF00 leaves 0xEF00.
            uint pgn = (frame.Id >> 8) & (pdu2 ? 0x3FFFFu : 0x3FF00u);
            byte? destination = pdu2 || ps == GlobalAddress ? null : ps;

            if (pgn == PgnTpCm && frame.Data.Length == 8)
            {
                HandleTpCm(source, destination, priority, frame.Data);
            }
            else if (pgn == PgnTpDt && frame.Data.Length == 8)
            {
                HandleTpDt(source, frame.Data);
            }
            else
            {
                Deliver(frame.Data, source, destination, priority, pgn, false);
            }
        }

        private void HandleTpCm(byte source, byte? destination, byte priority, byte[] data)
        {
            uint pgn = (uint)(data[5] | data[6] << 8 | data[7] << 16);
            switch (data[0])
            {
                // An RTS is taken only when it is addressed to us, and a BAM only when it is sent
                // to everyone. A new announcement from the same source replaces any transfer in
                // progress; a BAM of 32, 10, 0, 2 gives a 14-byte buffer and 10 total bytes.
                case TpRts when destination == _masterAddress:
                case TpBam when destination == null:
                    _reassembly[source] = new TpReassembly
                    {
                        Buffer = new byte[data[3] * 7],
                        TotalBytes = data[1] | data[2] << 8,
                        Pgn = pgn,
                        Priority = priority,
                        IsBam = data[0] == TpBam
                    };
                    if (data[0] == TpRts)
                    {
                        // The CTS grants every announced packet at once, starting at sequence 1; a
                        // BAM gets no answer.
                        Write(TpPriority, PgnTpCm, source, [TpCts, data[3], 1, 0xFF, 0xFF, .. PgnBytes(pgn)]);
                    }
                    break;
                case TpCts:
                case TpEndOfMsgAck:
                case TpAbort:
                    // Only the device's control frames addressed to us reach SendTp. Frames that
                    // arrive while no send is waiting stay queued until the next SendTp drains
                    // them.
                    if (source == _deviceAddress && destination == _masterAddress)
                    {
                        _tpControl.Add(data);
                    }
                    break;
            }
        }

        private void HandleTpDt(byte source, byte[] data)
        {
            // A packet is dropped when no transfer is open for its source, or when its sequence is
            // 0 or beyond the announced count.
            if (!_reassembly.TryGetValue(source, out var message) || data[0] < 1 || data[0] * 7 > message.Buffer.Length)
            {
                return;
            }

            Array.Copy(data, 1, message.Buffer, (data[0] - 1) * 7, 7);
            int packets = message.Buffer.Length / 7;
            // The transfer ends when the packet with the last sequence number arrives; earlier
            // packets are not counted.
            if (data[0] < packets)
            {
                return;
            }

            _reassembly.Remove(source);
            if (!message.IsBam)
            {
                // Only a connection-mode transfer is acknowledged, with size, packet count and
                // PGN: for 9 bytes in 2 packets it is 19, 9, 0, 2, 0xFF, 0x00, 0xEF, 0x00.
                Write(TpPriority, PgnTpCm, source, [TpEndOfMsgAck, (byte)message.TotalBytes, (byte)(message.TotalBytes >> 8), (byte)packets, 0xFF, .. PgnBytes(message.Pgn)]);
            }

            Deliver(message.Buffer[..message.TotalBytes], source, message.IsBam ? null : _masterAddress, message.Priority, message.Pgn, true);
        }

        private void Deliver(byte[] data, byte source, byte? destination, byte priority, uint pgn, bool isTp)
        {
            // PF and PS are rebuilt from the PGN. For PDU2, PS is the PGN's low byte, so 0xFECA
            // gives 0xFE and 0xCA; for PDU1 it is the destination, or 0xFF for a broadcast.
            byte pf = (byte)(pgn >> 8);
            var metadata = new CanJ1939Metadata
            {
                SourceAddress = source,
                DestinationAddress = destination,
                IsBroadcast = destination == null,
                Priority = priority,
                PGN = pgn,
                PF = pf,
                PS = pf >= 240 ? (byte)pgn : destination ?? GlobalAddress,
                IsTp = isTp,
                TotalBytes = isTp ? data.Length : null,
                Channel = _channel.ToString()
            };
            BytesReceived?.Invoke(this, new BytesReceivedEventArgs(data, SenderType.CanJ1939, metadata));
        }
        #endregion
    }
}
