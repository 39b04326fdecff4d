/*
 * Turns a command code and payload into a packet, sends it through the base class's Sender and
 * matches the device's answer to it. On TCP and RS232, the receive handler completes
 * _pendingResponse with the first block received after sending. On CAN J1939 the answer arrives as
 * TUS instructions on PGN 0x8400; the handler feeds them into the TusSession the sending thread
 * waits on, until a result, a reason, a broken sequence or a timeout closes it. _commandLock lets
 * only one command wait at a time, and anything not matched to it is raised as a spontaneous
 * message.
 */
using Microsoft.Extensions.Logging;
using ZentaVan.Library.Senders;
using ZentaVan.Library.Senders.CanJ1939;

namespace ZentaVan.Library.VendorProtocols.MelreTix
{
    /// <summary>
    /// Comandi MelreTix: pacchetto [commandCode, payload…], risposta [commandCode, resultCode, data…].
    /// Su TCP e RS232 la risposta sono i primi byte ricevuti; su CAN J1939 arriva come transazione TUS.
    /// </summary>
    internal class StandardCommandManager : CommandManagerBase
    {
        /// <summary>
        /// Negative so that they cannot be mistaken for a device result code, which is one byte.
        /// </summary>
        private const int CodeResponseTooShort = -4001;
        private const int CodeTusAborted = -4002;
        private const int CodeTimeout = -4003;

        private const int DefaultReceiveTimeoutMs = 3000;
        /// <summary>
        /// A PDU1 PGN, so it matches the metadata PGN whatever the destination byte of the frame.
        /// </summary>
        private const uint TusPgn = 0x008400;
        private const byte TusPf = 0x84;

        private const byte TusSeqStart = 0x01;
        private const byte TusSeqPos = 0x02;
        private const byte TusSeqEnd = 0x03;
        private const byte TusResult = 0x04;
        private const byte TusReason = 0x05;

        private readonly TusOptions _tusOptions;
        private readonly object _commandLock = new object();

        /// <summary>Risposta attesa su TCP / RS232; null quando nessun comando aspetta.</summary>
        private TaskCompletionSource<byte[]>? _pendingResponse;

        /// <summary>Sessione TUS del comando in corso su CAN J1939.</summary>
        private volatile TusSession? _tusSession;

        public StandardCommandManager(ISenderConfig senderConfig, ILogger logger, TusOptions? tusOptions = null)
            : base(senderConfig, logger)
        {
            _tusOptions = tusOptions ?? new TusOptions();
            Sender.BytesReceived += Sender_BytesReceived;
        }

        // ------------------------------------------------------------------
        #region Command
        public override CommandResponse ExecuteCommand(byte commandCode, byte[] payloadData, CommandExecutionOptions? options = null)
        {
            // Built outside the lock; for CAN the data also carries the optional custom priority.
            var commandData = BuildExecuteCommandData(BuildCommandPacket(commandCode, payloadData), options);

            // One command at a time: the next answer belongs to the command that waits.
            lock (_commandLock)
            {
                _logger.LogDebug($"[StdCmdMng] Command {commandCode:X2}");
                if (SenderConfig.SenderType == SenderType.CanJ1939)
                {
                    return TUSm_SendCommandCJ1939(commandCode, commandData, options);
                }

                // Continuations of this task never run inline on the receive thread that completes
                // it.
                var pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Published before sending so that an answer arriving before Wait starts is still
                // captured.
                _pendingResponse = pending;
                try
                {
                    var sent = Sender.ExecuteCommand(commandData);
                    if (!sent.Success)
                    {
                        // A send failure passes on the sender's own code and message.
                        return Failure(sent.MessageCode, sent.Message, []);
                    }

                    // The options' ReceiveTimeoutMs, or 3000 ms, bounds the wait.
                    if (!pending.Task.Wait(options?.ReceiveTimeoutMs ?? DefaultReceiveTimeoutMs))
                    {
                        return Failure(CodeTimeout, "Timeout: no response", []);
                    }

                    return GetCommandResponse(pending.Task.Result);
                }
                finally
                {
                    // Cleared in every outcome so that a late answer is raised as spontaneous
                    // instead of completing a finished command.
                    _pendingResponse = null;
                }
            }
        }

        protected override byte[] BuildCommandPacket(byte commandCode, byte[] payloadData)
        {
            // Command 0x10 with payload 0xAA, 0xBB becomes 0x10, 0xAA, 0xBB.
            return [commandCode, .. payloadData];
        }

        protected override CommandResponse GetCommandResponse(byte[] responseData)
        {
            if (responseData.Length < 2)
            {
                return Failure(CodeResponseTooShort, "Response too short", responseData);
            }

            // Byte 1 is the device's result code: 0x10, 0x00 succeeds, while 0x10, 0x03 fails with
            // MessageCode 3 and "Device error 3".
            return new CommandResponse
            {
                Success = responseData[1] == 0,
                MessageCode = responseData[1],
                Message = responseData[1] == 0 ? "OK" : $"Device error {responseData[1]}",
                RawData = responseData
            };
        }

        protected override ISenderCommandData BuildExecuteCommandData(byte[] commandData, CommandExecutionOptions? options)
        {
            if (SenderConfig.SenderType != SenderType.CanJ1939)
            {
                return base.BuildExecuteCommandData(commandData, options);
            }

            // A null CustomPriority leaves the sender's default priority.
            return new ExecuteCommandDataCanJ1939 { Data = commandData, Priority = options?.CanOptions?.CustomPriority };
        }

        private static CommandResponse Failure(int messageCode, string message, byte[] rawData)
        {
            return new CommandResponse { Success = false, MessageCode = messageCode, Message = message, RawData = rawData };
        }
        #endregion

        // ------------------------------------------------------------------
        #region TUS
        /// <summary>Invia il comando su CAN J1939 e attende la transazione TUS della risposta.</summary>
        private CommandResponse TUSm_SendCommandCJ1939(byte commandCode, ISenderCommandData commandData, CommandExecutionOptions? options)
        {
            var config = (SenderConfigCanJ1939)SenderConfig;
            // The answer is expected from the device address to the master address. A per-command
            // ReceiveTimeoutMs replaces the idle timeout from the options, while the overall
            // timeout always comes from the options.
            var session = new TusSession
            {
                CommandCode = commandCode,
                SourceSA = config.DeviceAddress,
                DestinationDA = config.MasterAddress,
                PGN = TusPgn,
                PF = TusPf,
                ReceiveTimeout = options?.ReceiveTimeoutMs is int ms ? TimeSpan.FromMilliseconds(ms) : _tusOptions.ReceiveTimeout,
                OverallTimeout = _tusOptions.OverallTimeout
            };

            // Published before sending so that the first TUS frame of the answer finds it.
            _tusSession = session;
            try
            {
                var sent = Sender.ExecuteCommand(commandData);
                if (!sent.Success)
                {
                    return Failure(sent.MessageCode, sent.Message, []);
                }

                while (true)
                {
                    TimeSpan wait;
                    lock (session.Sync)
                    {
                        if (session.Closed)
                        {
                            break;
                        }

                        // The deadline is the earlier of idle expiry and overall expiry, and it is
                        // recomputed on each wake because every instruction moves LastActivityUtc.
                        // Started at 0 s with 10 s overall and 2 s idle, activity at 9 s gives
                        // min(11, 10) = 10 s.
                        var deadline = session.LastActivityUtc + session.ReceiveTimeout;
                        if (session.StartedUtc + session.OverallTimeout < deadline)
                        {
                            deadline = session.StartedUtc + session.OverallTimeout;
                        }

                        wait = deadline - DateTime.UtcNow;
                        if (wait <= TimeSpan.Zero)
                        {
                            CloseSession(session, TusCompletion.Timeout);
                            break;
                        }
                    }
                    // Waited on outside the lock so that UpdateTusSession can take the lock.
                    // CloseSession sets the event to end the wait early; otherwise the wait times
                    // out and the deadline is checked again.
                    session.MreCompleted.Wait(wait);
                }

                _logger.LogDebug($"[StdCmdMng] TUS {session.CorrelationId} {session.CompletionReason} - chunks: {session.ReceivedChunks}, bytes: {session.BytesReceived}");
                byte[] accumulated = [.. session.Accumulator];
                // A completed session is parsed like a direct answer. A reason becomes the
                // MessageCode, or 0 when the device sent none; a broken chunk sequence gives
                // -4002, and any other end gives -4003.
                return session.CompletionReason switch
                {
                    TusCompletion.Completed => GetCommandResponse(accumulated),
                    TusCompletion.Failed => Failure(session.ReasonCode ?? 0, $"Device reason {session.ReasonCode}", accumulated),
                    TusCompletion.Aborted => Failure(CodeTusAborted, "TUS sequence aborted", accumulated),
                    _ => Failure(CodeTimeout, "Timeout: TUS answer incomplete", accumulated)
                };
            }
            finally
            {
                // Cleared so that TUS frames arriving after this command are raised as
                // spontaneous.
                _tusSession = null;
            }
        }

        /// <summary>Aggiorna la sessione con un'istruzione TUS: [instruction, commandCode, …].</summary>
        private static void UpdateTusSession(TusSession session, byte[] data)
        {
            lock (session.Sync)
            {
                if (session.Closed)
                {
                    return;
                }

                // Every instruction for the session, even an unknown one, resets the idle timeout.
                session.LastActivityUtc = DateTime.UtcNow;
                switch (data[0])
                {
                    case TusSeqStart:
                        break;
                    case TusSeqPos:
                        // A chunk is 0x02, commandCode, index, then data. A chunk shorter than 3
                        // bytes, or with an index other than the next expected one, aborts the
                        // session; otherwise the bytes from position 3 on are appended.
                        if (data.Length < 3 || data[2] != session.NextExpectedIndex)
                        {
                            CloseSession(session, TusCompletion.Aborted);
                            break;
                        }
                        session.Accumulator.AddRange(data.Skip(3));
                        session.NextExpectedIndex++;
                        session.ReceivedChunks++;
                        session.BytesReceived += data.Length - 3;
                        break;
                    case TusSeqEnd:
                        // An end that carries a count must match the chunks received. It does not
                        // close the session, which goes on waiting for a result or a reason.
                        if (data.Length > 2 && data[2] != session.ReceivedChunks)
                        {
                            CloseSession(session, TusCompletion.Aborted);
                        }
                        break;
                    case TusResult:
                        // The result frame's own bytes are not added; the accumulated chunks form
                        // the answer.
                        CloseSession(session, TusCompletion.Completed);
                        break;
                    case TusReason:
                        session.ReasonCode = data.Length > 2 ? data[2] : null;
                        CloseSession(session, TusCompletion.Failed);
                        break;
                }
            }
        }

        private static void CloseSession(TusSession session, TusCompletion reason)
        {
            // Reason and Closed are set before the event, and callers hold session.Sync, so the
            // waiting thread sees both.
            session.CompletionReason = reason;
            session.Closed = true;
            session.MreCompleted.Set();
        }
        #endregion

        // ------------------------------------------------------------------
        #region Receive
        private void Sender_BytesReceived(object? sender, BytesReceivedEventArgs e)
        {
            // Runs on the sender's receive thread.
            byte[] data = e.RawData;
            if (e.MetaData is CanJ1939Metadata can)
            {
                // TUS frames need 2 bytes to carry a command code; shorter ones and other PGNs are
                // raised as standard messages.
                if (can.PGN == TusPgn && data.Length >= 2)
                {
                    // Read once, because the sending thread may clear the field at any time.
                    var session = _tusSession;
                    // With StrictSourceBinding the frame must also come from the device address;
                    // otherwise any source with the right command code is accepted.
                    if (session != null && data[1] == session.CommandCode
                        && (!_tusOptions.StrictSourceBinding || can.SourceAddress == session.SourceSA))
                    {
                        UpdateTusSession(session, data);
                        return;
                    }

                    OnSpontaneousMessageReceived(this, new SenderMessageReceivedEventArgs(can.SourceAddress, data, SenderMessageType.Tus));
                    return;
                }

                RaiseStandardMessage(can.SourceAddress, data);
                return;
            }

            // Exchange hands the waiting completion source to exactly one block. Any block after
            // it, or any block arriving while no command waits, is raised as spontaneous.
            var pending = Interlocked.Exchange(ref _pendingResponse, null);
            if (pending != null)
            {
                pending.TrySetResult(data);
                return;
            }

            // The device id comes from the TCP or RS232 configuration, and is 0 for any other
            // kind.
            RaiseStandardMessage(SenderConfig switch
            {
                SenderConfigTcp tcp => tcp.DeviceId,
                SenderConfigRs232 rs232 => rs232.Address,
                _ => 0
            }, data);
        }

        private void RaiseStandardMessage(int deviceId, byte[] data)
        {
            _logger.LogDebug($"[StdCmdMng] Spontaneous message from {deviceId}: {BitConverter.ToString(data)}");
            // The first and second bytes, when present, are passed along with the message;
            // otherwise null is passed.
            OnSpontaneousMessageReceived(this, new SenderMessageReceivedEventArgs(deviceId, data, SenderMessageType.Standard,
                data.Length > 0 ? data[0] : null, data.Length > 1 ? data[1] : null));
        }
        #endregion
    }
}
