/*
 * Base for vendor command managers. The constructor builds an ISender from the given configuration
 * through SenderFactory and re-raises that sender's Disconnected as its own event. Connect,
 * Disconnect and IsConnected pass straight to the sender. Subclasses supply ExecuteCommand, packet
 * building and response parsing, raise SpontaneousMessage through OnSpontaneousMessageReceived,
 * and may override BuildExecuteCommandData to attach transport options. Only Disconnected is
 * subscribed here, so received bytes reach a subclass only if it subscribes to
 * Sender.BytesReceived itself.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ZentaVan.Library.Senders;
using System;

namespace ZentaVan.Library.VendorProtocols
{
    abstract class CommandManagerBase : ICommandManager
    {
        protected readonly ILogger _logger;
        protected readonly Senders.ISender Sender;
        protected readonly Senders.ISenderConfig SenderConfig;

        public abstract CommandResponse ExecuteCommand(byte commandCode, byte[] payloadData, CommandExecutionOptions? options = null);

        protected abstract byte[] BuildCommandPacket(byte commandCode, byte[] payloadData);
        protected abstract CommandResponse GetCommandResponse(byte[] responseData);

        // ------------------------------------------------------------------
        public event EventHandler<DisconnectedEventArgs>? Disconnected;
        /// <summary>
        /// Raised only through OnSpontaneousMessageReceived, which this base never calls itself.
        /// </summary>
        public event EventHandler<SenderMessageReceivedEventArgs>? SpontaneousMessage;

        // ------------------------------------------------------------------
        protected CommandManagerBase(Senders.ISenderConfig senderConfig, ILogger logger)
        {

            SenderConfig = senderConfig;

            // The factory gets the logger as passed, possibly null, and the TCP sender then
            // substitutes a NullLogger. An unsupported or mismatched config throws here, before
            // _logger is set.
            Sender = Senders.SenderFactory.CreateSender(senderConfig, logger) ?? throw new InvalidOperationException("Failed to create Sender.");

            _logger = logger ?? NullLogger.Instance;
            _logger.LogInformation("[BaseCmdMng] Started");

            // Subscribed once and never removed, so the sender keeps a reference to this manager
            // for as long as it lives.
            Sender.Disconnected += Sender_Disconnected;
        }

        private void Sender_Disconnected(object? sender, Senders.DisconnectedEventArgs e)
        {
            _logger.LogInformation($"[BaseCmdMng] Disconnected - ErrorDetected: {e.ErrorDetected} - ClosedGracefully: {e.ClosedGracefully} - Error: {e.Exception?.Message}");
            // Fresh arguments with the same values, raised with this manager as sender, on
            // whichever thread the sender raised its event from.
            Disconnected?.Invoke(this, new DisconnectedEventArgs(e.ErrorDetected, e.ClosedGracefully, e.Exception));
        }

        // ------------------------------------------------------------------
        protected virtual void OnSpontaneousMessageReceived(object? sender, SenderMessageReceivedEventArgs e)
        {
            SpontaneousMessage?.Invoke(this, e);
        }

        // ------------------------------------------------------------------
        public bool Connect() => Sender.Connect();
        public bool Disconnect() => Sender.Disconnect();
        public bool IsConnected => Sender.IsConnected;

        // ------------------------------------------------------------------
        protected virtual ISenderCommandData BuildExecuteCommandData(byte[] commandData, CommandExecutionOptions? options)
        {
            //  Default: Tcp / Rs232 → solo i dati.
            return new ExecuteCommandData { Data = commandData };
        }
    }

    class CommandResponse
    {
        public bool Success { get; set; }
        public int MessageCode { get; set; }
        public string Message { get; set; } = null!;
        public byte[] RawData { get; set; } = null!;
    }

    /// <summary>
    /// Every option is null unless set, and the base BuildExecuteCommandData ignores all of them.
    /// </summary>
    class CommandExecutionOptions
    {
        public CanOptions? CanOptions { get; set; }
        public TcpOptions? TcpOptions { get; set; }
        public Rs232Options? Rs232Options { get; set; }
        public int? ReceiveTimeoutMs { get; set; }
    }

    class CanOptions
    {
        /// <summary>Sovrascrive priorità DM13 o default (6).</summary>
        public byte? CustomPriority { get; set; }
    }

    class TcpOptions
    {
    }

    class Rs232Options
    {
    }
}
