/*
 * Keeps one TCP connection to a device and moves raw bytes over it. Connect opens the socket,
 * enables keep-alive probes and starts ReceiveLoopAsync. That loop raises BytesReceived for each
 * chunk ReadAsync returns, without framing, and closes the stream and client when it ends.
 * ExecuteCommand writes under a lock with a 2 s write timeout. Disconnect only cancels the loop's
 * token and polls IsConnected, leaving the loop to report the close. SafeRaiseDisconnected, reset
 * by each Connect, lets at most one Disconnected through per connection, whichever path ends it.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZentaVan.Library.Senders.TCP
{
    public class SenderTcp : ISender
    {
        private readonly ILogger _logger;
        private readonly string IpAddress;
        private readonly int PortNumber;

        private TcpClient? _tcpClient;
        private NetworkStream? _stream;

        private CancellationTokenSource? _cts;       // token for the receiving loop
        private TaskCompletionSource<bool>? _receiveLoopCompleted; // tracks clean shutdown

        /// <summary>
        /// Written by the reader task and SafeRaiseDisconnected, and read by callers through
        /// IsConnected; volatile so those reads see the latest write.
        /// </summary>
        private volatile bool _isAlive;                              // true when connected & loop running

        private readonly object _lock = new object();

        public int DeviceId { get; private set; }

        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        public event EventHandler<BytesReceivedEventArgs>? BytesReceived;

        public SenderTcp(int deviceId, string ipAddress, int portNumber, ILogger? logger = null)
        {
            DeviceId = deviceId;
            IpAddress = ipAddress;
            PortNumber = portNumber;

            _logger = logger ?? NullLogger.Instance;
            _logger.LogInformation("[TCP] Started");
        }

        public bool IsConnected => _isAlive;

        public bool Connect()
        {
            try
            {
                Debug_WriteLine("[Connect] Start");

                // A fresh token source per connect; the previous one is cancelled and disposed.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = new CancellationTokenSource();

                _tcpClient = new TcpClient();
                // Blocks until the handshake completes; an unreachable host throws into the catch,
                // which returns false.
                _tcpClient.Connect(IpAddress, PortNumber);

                // set a low timeout for safety
                TrySetTcpKeepAlive(_tcpClient.Client, keepAliveTimeMs: 5000, keepAliveIntervalMs: 500);

                // With keep-alive set above, probing starts after 5 s of idle time and repeats
                // every 500 ms, so a dead peer surfaces as a failed read in the loop.
                _stream = _tcpClient.GetStream();

                // imporant:  without time-out write operazions can loop for hours ......
                _stream.WriteTimeout = 2000;   // 2 s

                // Each connection reports its own disconnection once.
                Interlocked.Exchange(ref _disconnectedRaised, 0);

                // Set before the loop starts, so a read that fails at once can still clear it
                // afterwards.
                _isAlive = true;
                // Created before the task starts, because the loop copies this field on entry.
                _receiveLoopCompleted = new TaskCompletionSource<bool>();

                // Not awaited. The token is read from _cts now, so a later Connect that replaces
                // _cts does not change which token this loop watches.
                _ = Task.Run(() => ReceiveLoopAsync(_cts.Token));

                Debug_WriteLine("[Connect] END");
                _logger.LogInformation("[TCP] Connected");
                return true;
            }
            catch (Exception ex)
            {
                Debug_WriteLine("[Connect] Error - " + ex.Message);
                _logger.LogError(ex, "[Connect] ERROR");
                // On failure the client built in this call is disposed.
                _tcpClient?.Dispose();
                return false;
            }
        }


        /// <summary>
        /// Cancelling wakes the pending ReadAsync; the loop then raises Disconnected, and its
        /// finally clears _isAlive. This method polls every 100 ms, at most 50 times, so it waits
        /// about 5 s at most and returns true even if the loop has not finished. Before any
        /// Connect, _cts is null and the call ends in the catch, returning false.
        /// </summary>
        public bool Disconnect()
        {
            try
            {

                Debug_WriteLine("[Disconnect] Start");

                // Close connection: LoopReceiveAsync trows an exception, free and send Disconnected to the caller
                _cts!.Cancel();

                int cnt = 0;

                // Wait acknowledgment
                while (IsConnected && cnt++ < 50)    // 5 s time-out
                {
                    Thread.Sleep(100);
                    Debug_WriteLine("[Disconnect] Wait...");
                }


                Debug_WriteLine("[Disconnect] Done");

                _logger.LogInformation("[TCP] Disconnected");

                return true;
            }
            catch (Exception ex)
            {
                Debug_WriteLine($"[Disconnect] Errore: {ex.Message}");
                _logger.LogError(ex, "[Connect] ERROR");
                return false;
            }
        }

        /// <summary>
        /// Fills the 12-byte tcp_keepalive structure with three uints in machine byte order and
        /// passes it to IOControl. Any failure, such as a platform without this control, is
        /// ignored, and the connection keeps the OS defaults.
        /// </summary>
        private static void TrySetTcpKeepAlive(Socket socket,
                               uint keepAliveTimeMs,
                               uint keepAliveIntervalMs)
        {
            try
            {
                byte[] inOptionValues = new byte[12];     // struct tcp_keepalive{ uint onoff; uint keepalivetime; uint keepaliveinterval }
                BitConverter.GetBytes((uint)1).CopyTo(inOptionValues, 0);                       // on
                BitConverter.GetBytes(keepAliveTimeMs).CopyTo(inOptionValues, 4);              // quanto aspetto prima del primo probe
                BitConverter.GetBytes(keepAliveIntervalMs).CopyTo(inOptionValues, 8);          // ogni quanto riprovo

                socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
            }
            catch { /* OS non supporta: ignora */ }
        }

        /// <summary>
        /// Runs until cancellation, a zero-byte read, a general exception or repeated IOExceptions,
        /// and in every case closes the connection in finally.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken token) // !! When async all lines of the try-catch wait for the end
        {
            var buffer = new byte[1024];
            // The connection this loop serves: a Connect made after it ends keeps its own.
            var stream = _stream!;
            var tcpClient = _tcpClient;
            var receiveLoopCompleted = _receiveLoopCompleted!;
            try
            {
                // Counts consecutive IOExceptions and is reset after every successful read.
                // Because the check below post-increments, it compares 0, 1, 2, 3, 4, so the fifth
                // consecutive IOException ends the loop.
                int attempt = 0;

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // On cancellation this throws. Since that is not an IOException, it
                        // reaches the general catch, which sees the token set and reports a
                        // graceful close.
                        int read = await stream.ReadAsync(buffer, 0, buffer.Length, token);

                        // 🔹 CONTROLLO CHIUSURA: read == 0 > peer ha chiuso la connessione
                        if (read == 0)
                        {
                            Debug_WriteLine("[TCP] Peer ha chiuso la connessione (read==0).");
                            try
                            {
                                SafeRaiseDisconnected(false, true, null); // notifichiamo disconnessione pulita
                            }
                            catch { }

                            break; // esce dal loop per passare alla cleanup/finally
                        }

                        if (read > 0)
                        {

                            // Copies only the bytes read, because the buffer is reused. A device
                            // message can arrive split across several events or merged with the
                            // next one.
                            byte[] data = [.. buffer.Take(read)];

                            _logger.LogDebug($"[TCP] RX: {BitConverter.ToString(data)}");

                            var args = new BytesReceivedEventArgs(data, SenderType.Tcp);
                            BytesReceived?.Invoke(this, args);
                            attempt = 0;
                        }
                    }
                    catch (IOException ex) // When read fails for a time out it's okay
                    {
                        Debug_WriteLine($"[ReceiveLoopAsync] IOException - {ex.Message} - {ex.StackTrace}");

                        var socketEx = ex.InnerException as SocketException;
                        bool isSocketClosed = socketEx != null &&
                                              (socketEx.SocketErrorCode == SocketError.ConnectionReset ||
                                               socketEx.SocketErrorCode == SocketError.ConnectionAborted);

                        // A connection reset or abort ends the loop at once; other IOExceptions
                        // are retried until the counter passes 3.
                        if (attempt++ > 3 || isSocketClosed)
                        {
                            SafeRaiseDisconnected(true, false, ex);
                            break;
                        }
                    }
                    catch (Exception ex) // Another transport error
                    {
                        // A set token means Disconnect asked for this, so it is reported as
                        // graceful rather than as an error.
                        if (token.IsCancellationRequested)
                        {
                            Debug_WriteLine($"[Disconnect] Genero Disconnected (cancel)");
                            SafeRaiseDisconnected(false, true, null); // Gestito
                        }
                        else
                        {
                            SafeRaiseDisconnected(true, false, ex);
                        }

                        Debug_WriteLine($"[ReceiveLoopAsync] Exception - {ex.Message}");
                        _logger.LogError(ex, "[Connect] ERROR");

                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Debug_WriteLine("[ReceiveLoopAsync] Ricezione annullata.");
            }
            finally
            {
                Debug_WriteLine("[ReceiveLoopAsync] Chiusura risorse");
                try
                {
                    // Each close and dispose sits in its own try, so a failure in one does not
                    // skip the rest.
                    stream.Close();
                }
                catch { }

                try
                {
                    tcpClient?.Close();
                }
                catch { }
                try
                {
                    stream.Dispose();
                }
                catch { }

                try
                {
                    tcpClient?.Dispose();
                }
                catch { }

                // Only the loop still serving the current _stream clears _isAlive; a loop ended by
                // a newer Connect leaves that connection's flag alone.
                if (_stream == stream)
                    _isAlive = false;
                receiveLoopCompleted.TrySetResult(true);
                Debug_WriteLine("[ReceiveLoopAsync] END");
            }
        }

        // ------------------------------------------------------------------
        #region Helpers
        public ExecuteCommandResult ExecuteCommand(ISenderCommandData data)
        {
            // Writes the bytes as given, without the check byte and CR the RS232 sender adds, and
            // the lock stops concurrent writes from interleaving. A call before Connect, after the
            // loop has disposed the stream, or a write past the 2 s timeout throws, and the
            // exception becomes a result with code -99.
            try
            {

                lock (_lock)     // keep write serialized
                {
                    _stream!.Write(data.Data, 0, data.Data.Length);
                    Debug_WriteLine("[TCP] TX: " + BitConverter.ToString(data.Data));
                    _logger.LogDebug("[TCP] TX: " + BitConverter.ToString(data.Data));

                    return new ExecuteCommandResult
                    {
                        Success = true,
                        Message = "Sent",
                        MessageCode = 0,
                        Data = null
                    };
                }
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

        /// <summary>
        /// Reset to 0 by Connect, so Disconnected is raised once per connection.
        /// </summary>
        private int _disconnectedRaised = 0;
        /// <summary>
        /// Interlocked.Exchange returns the old value, so only the first caller after Connect's
        /// reset sees 0 and continues. The loop's several exit paths may all call this, and only
        /// one event results.
        /// </summary>
        private void SafeRaiseDisconnected(bool errorDetected, bool closedGracefully, Exception? exception)
        {
            // impedisci invocazioni multiple: se è già stato impostato a 1, esci
            if (Interlocked.Exchange(ref _disconnectedRaised, 1) == 1)
            {
                return;
            }

            // marca non-connected subito
            _isAlive = false;

            // Genera evento 1 volta
            try {
                // A handler that throws is swallowed here, which also skips the log line after it.
                Disconnected?.Invoke(this, new Senders.DisconnectedEventArgs(errorDetected, closedGracefully, exception));
                _logger.LogInformation($"[Disconnect] Disconnected - ErrorDetected: {errorDetected} - ClosedGracefully: { closedGracefully} - Error: { exception?.Message}");
            }
            catch { }
        }

        /// <summary>
        /// Public, but it only forwards to the logger at Debug level.
        /// </summary>
        public void Debug_WriteLine(string msg)
        {
            _logger.LogDebug(msg);
        }
        #endregion
    }
}
