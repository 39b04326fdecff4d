/*
 * Drives a serial device. Connect opens the port with the configured settings, drains both driver
 * buffers and starts a dedicated reader thread. ExecuteCommand frames each command as its data, an
 * XOR check byte and CR, and writes it under a lock. ReceiveLoop splits incoming bytes at CR and
 * raises one BytesReceived per line. Disconnect and the reader's error path can each raise
 * Disconnected, and both use IsConnected to keep that to one event per close. The public methods
 * report failure through their return value instead of throwing.
 */
using System.IO.Ports;

namespace ZentaVan.Library.Senders.RS232
{
    public partial class SenderRs232 : ISender
    {
        private readonly string _comPort;
        private readonly int _baudRate;
        private readonly int _dataBits;
        private readonly int _stopBits;
        private readonly string _parity;
        /// <summary>
        /// Null until the first Connect, which replaces it with a new instance whenever it is not
        /// open; a reader started earlier keeps its own reference.
        /// </summary>
        private SerialPort _serialPort = null!;
        /// <summary>
        /// Keeps writes from concurrent ExecuteCommand callers apart; the reader thread never takes
        /// it.
        /// </summary>
        private readonly object _lock = new object();

        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        public event EventHandler<BytesReceivedEventArgs>? BytesReceived;

        public bool IsConnected { get; private set; }

        public SenderRs232(string comPort, int baudRate, int dataBits, int stopBits, string parity)
        {
            _comPort = comPort;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _parity = parity;
        }

        #region BCC

        /// <summary>
        /// XORs every byte together, e.g. {0x30, 0x3D} gives 0x0D, then moves the three listed
        /// results up by one, so 0x0D becomes 0x0E; the check byte therefore never equals the CR
        /// that closes each frame. Null or empty input throws, which ExecuteCommand turns into a
        /// failed result with code -99.
        /// </summary>
        private byte CalculateBCC(byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentException("Data cannot be null or empty.");

            byte bcc = data[0];
            for (int i = 1; i < data.Length; i++)
            {
                bcc ^= data[i];
            }

            // Escape BCC bytes: 0x01, 0x0D, 0x04 → increment by 1
            if (bcc == 0x01 || bcc == 0x0D || bcc == 0x04)
            {
                bcc = (byte)(bcc + 0x01);
            }

            return bcc;
        }

        #endregion


        #region Connect e Disconnect
        // ------------------------------------------------------------------
        public bool Connect()
        {
            try
            {
                // An already open port returns true without starting a second reader.
                if (_serialPort != null && _serialPort.IsOpen)
                    return true;

                // The 2 s read timeout makes ReadByte throw TimeoutException on an idle line,
                // which the reader swallows so it can recheck IsOpen. A failed Open, such as a
                // missing or busy port, throws into the catch below and returns false.
                _serialPort = new SerialPort
                {
                    PortName = _comPort,
                    BaudRate = _baudRate,
                    DataBits = _dataBits,
                    StopBits = ParseStopBits(_stopBits),
                    Parity = ParseParity(_parity),
                    ReadTimeout = 2000,
                    WriteTimeout = 2000
                };

                _serialPort.Open();
                // These loops spin without a timeout until the driver buffers report empty; bytes
                // the device sends meanwhile are discarded.
                while (_serialPort.BytesToWrite > 0) { }
                while (_serialPort.BytesToRead > 0) { _serialPort.DiscardInBuffer(); }
                while (_serialPort.BytesToWrite > 0) { }
                while (_serialPort.BytesToRead > 0) { _serialPort.DiscardInBuffer(); }

                // Pause, then drain again, so bytes that arrive just after opening are also thrown
                // away.
                Thread.Sleep(100);

                while (_serialPort.BytesToWrite > 0) { }
                while (_serialPort.BytesToRead > 0) { _serialPort.DiscardInBuffer(); }

                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                IsConnected = _serialPort.IsOpen;
                // The reader gets this exact instance; its error path compares it with
                // _serialPort, so a reader left over from an earlier port stays silent.
                var port = _serialPort;
                // LongRunning gives the blocking byte-by-byte reader its own thread instead of
                // holding a pool thread; the task is not awaited.
                _ = Task.Factory.StartNew(() => ReceiveLoop(port), TaskCreationOptions.LongRunning);
                return IsConnected;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                Console.WriteLine("[RS232 Connect] Error: " + ex.Message);
                return false;
            }
        }

        public bool Disconnect()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    // Cleared before Close, so the reader, whose ReadByte then fails, finds
                    // IsConnected false and does not raise a second Disconnected.
                    IsConnected = false;
                    _serialPort.Close();
                    // Reports a requested close: no error, closed gracefully, no exception.
                    Disconnected?.Invoke(this, new DisconnectedEventArgs(false, true, null));
                }

                IsConnected = false;
                // Also returns true when the port was never opened or is already closed, and then
                // no event is raised.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[RS232 Disconnect] Error: " + ex.Message);
                return false;
            }
        }
        #endregion

        #region Send e Receive
        // ------------------------------------------------------------------
        /// <summary>Frame on the wire: the command bytes, their BCC, then CR.</summary>
        public ExecuteCommandResult ExecuteCommand(ISenderCommandData data)
        {
            try
            {
                // The collection expression builds a new array, e.g. {0x31, 0x32} becomes {0x31,
                // 0x32, 0x03, 0x0D}. A failure here or in Write, including a call before Connect
                // or a write past the 2 s timeout, ends in the catch with code -99.
                byte[] frame = [.. data.Data, CalculateBCC(data.Data), 0x0D];
                lock (_lock)     // keep write serialized
                {
                    _serialPort.Write(frame, 0, frame.Length);
                }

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
                return new ExecuteCommandResult
                {
                    Success = false,
                    MessageCode = -99,
                    Message = "Error: " + ex.Message
                };
            }
        }

        /// <summary>Raises every byte up to and including CR as one BytesReceived, unchanged.</summary>
        private void ReceiveLoop(SerialPort port)
        {
            // Bytes of the line in progress; a partial line without CR is dropped when the loop
            // ends.
            var line = new List<byte>();
            try
            {
                while (port.IsOpen)
                {
                    int read;
                    try
                    {
                        // Blocks for up to the 2 s ReadTimeout; once the port is closed it throws,
                        // which ends the loop through the outer catch.
                        read = port.ReadByte();
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }

                    line.Add((byte)read);
                    if (read == 0x0D)
                    {
                        // The array is a copy, so clearing the list afterwards does not touch what
                        // handlers received. Handlers run on this reader thread, and one that
                        // throws ends the loop through the outer catch.
                        BytesReceived?.Invoke(this, new BytesReceivedEventArgs([.. line], SenderType.Rs232));
                        line.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // After Disconnect the port is closed on purpose and Disconnected is already raised.
                if (IsConnected && port == _serialPort)
                {
                    IsConnected = false;
                    Console.WriteLine("[RS232 Receive] Error: " + ex.Message);
                    Disconnected?.Invoke(this, new DisconnectedEventArgs(true, false, ex));
                }
            }
        }
        #endregion

        #region Helper
        private static Parity ParseParity(string parity)
        {
            // Matching ignores case; null and any unknown name fall back to None.
            return parity?.ToUpper() switch
            {
                "NONE" => Parity.None,
                "ODD" => Parity.Odd,
                "EVEN" => Parity.Even,
                "MARK" => Parity.Mark,
                "SPACE" => Parity.Space,
                _ => Parity.None
            };
        }

        private static StopBits ParseStopBits(int stopBits)
        {
            // Only 1 and 2 are mapped; any other value, such as 0 or 3, gives One.
            return stopBits switch
            {
                1 => StopBits.One,
                2 => StopBits.Two,
                _ => StopBits.One
            };
        }
        #endregion
    }
}
