/*
 * Defines the contract shared by the transports: ISender with connect, disconnect, send and two
 * events, one configuration class per transport, the result and event argument types the senders
 * produce, and SenderFactory, which turns a configuration into the matching sender. A caller
 * builds a config, passes it to CreateSender, then drives the returned ISender. The config's
 * SenderType selects the concrete class. CanJ1939Metadata and SenderMessageReceivedEventArgs are
 * plain data holders.
 */
using Microsoft.Extensions.Logging;

namespace ZentaVan.Library.Senders
{
    /// <summary>
    /// CreateSender switches on this value, and BytesReceivedEventArgs.Transport tags each received
    /// frame with it.
    /// </summary>
    public enum SenderType
    {
        Tcp,
        Rs232,
        CanJ1939
    }

    public enum SenderMessageType
    {
        Standard,
        Tus
    }

    public interface ISenderConfig
    {
        /// <summary>
        /// Each config class returns a fixed value here, and CreateSender trusts it to match the
        /// config's runtime class.
        /// </summary>
        SenderType SenderType { get; }
    }

    public interface ISenderCommandData
    {
        byte[] Data { get; }
    }

    /// <summary>
    /// In the RS232 and TCP senders, BytesReceived and error-path Disconnected are raised on their
    /// background reader, so handlers do not run on the caller's thread.
    /// </summary>
    public interface ISender
    {
        event EventHandler<DisconnectedEventArgs>? Disconnected;
        event EventHandler<BytesReceivedEventArgs>? BytesReceived;

        bool IsConnected { get; }
        bool Connect();
        bool Disconnect();
        /// <summary>
        /// In the RS232 and TCP senders, success only means the bytes were written; replies arrive
        /// through BytesReceived.
        /// </summary>
        ExecuteCommandResult ExecuteCommand(ISenderCommandData data);
    }

    public class SenderConfigCanJ1939 : ISenderConfig
    {
        public SenderType SenderType => SenderType.CanJ1939;

        public byte MasterAddress { get; }
        public byte DeviceAddress { get; }
        public Senders.CanJ1939.SenderCanJ1939Channel Channel { get; private set; } = CanJ1939.SenderCanJ1939Channel.USBBUS1;
        /// <summary>
        /// These defaults are always replaced by the constructor's arguments.
        /// </summary>
        public Senders.CanJ1939.SenderCanJ1939Baudrate BaudRate { get; private set; } = CanJ1939.SenderCanJ1939Baudrate.BAUD_250K;

        public SenderConfigCanJ1939(byte masterAddress, byte deviceAddress, Senders.CanJ1939.SenderCanJ1939Channel channel, Senders.CanJ1939.SenderCanJ1939Baudrate baudRate)
        {
            MasterAddress = masterAddress;
            DeviceAddress = deviceAddress;
            Channel = channel;
            BaudRate = baudRate;
        }
    }


    public class ExecuteCommandData : ISenderCommandData
    {
        /// <summary>
        /// The TCP sender writes this as is. The RS232 sender appends its check byte and CR, and
        /// fails on an empty array.
        /// </summary>
        public byte[] Data { get; set; } = null!;
    }

    /// <summary>
    /// The RS232 and TCP senders return Success true with code 0 and message "Sent", or false with
    /// code -99 and the exception text; Data stays null in both cases.
    /// </summary>
    public class ExecuteCommandResult
    {
        public bool Success { get; set; }
        public int MessageCode { get; set; }
        public string Message { get; set; } = null!;
        public byte[]? Data { get; set; }
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public bool ErrorDetected { get; }
        public bool ClosedGracefully { get; }
        public Exception? Exception { get; }
        /// <summary>
        /// Leaves both flags false and Exception null.
        /// </summary>
        public DisconnectedEventArgs() { }
        /// <summary>
        /// The senders use two combinations: (false, true, null) for a requested or peer-initiated
        /// close, and (true, false, exception) for a transport failure.
        /// </summary>
        public DisconnectedEventArgs(bool errorDetected, bool closedGracefully, Exception? exception)
        {
            ErrorDetected = errorDetected;
            ClosedGracefully = closedGracefully;
            Exception = exception;
        }
    }


    /// <summary>
    /// Evento di ricezione byte con metadati facoltativi
    /// per i protocolli che trasportano info extra (es. CAN J1939).
    /// </summary>
    public class BytesReceivedEventArgs : EventArgs
    {
        /// <summary>Dati letti così come giungono dal bus (linea completa, senza modifiche).</summary>
        public byte[] RawData { get; }

        /// <summary>Trasporto sorgente della trama.</summary>
        public SenderType Transport { get; }

        /// <summary>Metadati opzionali; per CAN J1939 usare CanJ1939Metadata.</summary>
        public object? MetaData { get; }

        public BytesReceivedEventArgs(
            byte[] rawData,
            SenderType transport,
            object? canMetadata = null)
        {
            // A null array throws. The array is stored by reference, so the senders pass a fresh
            // one with each event.
            RawData = rawData ?? throw new ArgumentNullException(nameof(rawData));
            Transport = transport;
            MetaData = canMetadata;
        }
    }

    /// <summary>
    /// Metadati CAN J1939 associati a BytesReceivedEventArgs.MetaData quando Transport == CanJ1939.
    /// </summary>
    public class CanJ1939Metadata
    {
        public byte SourceAddress { get; init; }
        public byte? DestinationAddress { get; init; }   // null per broadcast
        public bool IsBroadcast { get; init; }
        public byte Priority { get; init; }
        public uint PGN { get; init; }
        public byte PF { get; init; }
        public byte PS { get; init; }
        public bool IsTp { get; init; }
        public bool IsExtendedTp { get; init; }

        public int? TotalBytes { get; init; }      // solo TP
        public string? Channel { get; init; }    // es. “UsbBus1”
        public DateTime? BusTimestamp { get; init; }    // eventuale timestamp hardware
    }

    public class SenderMessageReceivedEventArgs : EventArgs
    {
        public byte[] RawData { get; }
        public SenderMessageType MessageType { get; }
        public int? StandardType { get; }
        public int? StandardSubType { get; }

        public int DeviceId { get; }

        /// <summary>
        /// Type and subtype stay null unless given.
        /// </summary>
        public SenderMessageReceivedEventArgs(int deviceId, byte[] rawData, SenderMessageType messageType, int? standardType = null, int? standardSubType = null)
        {
            DeviceId = deviceId;
            RawData = rawData;
            MessageType = messageType;
            StandardType = standardType;
            StandardSubType = standardSubType;
        }
    }


    public class SenderConfigRs232 : ISenderConfig
    {
        public SenderType SenderType => SenderType.Rs232;

        public byte Address { get; }
        public string ComPort { get; }
        public int BaudRate { get; }
        public int DataBits { get; }
        public int StopBits { get; }
        public string Parity { get; }

        /// <summary>
        /// StopBits and Parity are passed on unchecked; SenderRs232 maps unknown values to one stop
        /// bit and no parity.
        /// </summary>
        public SenderConfigRs232(byte address, string comPort, int baudRate, int dataBits, int stopBits, string parity)
        {
            Address = address;
            ComPort = comPort;
            BaudRate = baudRate;
            DataBits = dataBits;
            StopBits = stopBits;
            Parity = parity;
        }
    }


    public static class SenderFactory
    {
        public static ISender CreateSender(ISenderConfig config, ILogger? logger = null)
        {
            // Each case casts with as and then dereferences the result, so a config whose class
            // does not match its SenderType throws NullReferenceException rather than
            // NotSupportedException.
            switch (config.SenderType)
            {
                case SenderType.Tcp:
                    var senderConfigTcp = config as SenderConfigTcp;
                    // The TCP and CAN J1939 senders receive the logger; the RS232 sender takes
                    // none.
                    return new Senders.TCP.SenderTcp(senderConfigTcp!.DeviceId, senderConfigTcp.IpAddress, senderConfigTcp.Port, logger);
                case SenderType.Rs232:
                    var senderConfigRs232 = config as SenderConfigRs232;
                    return new Senders.RS232.SenderRs232(senderConfigRs232!.ComPort, senderConfigRs232.BaudRate, senderConfigRs232.DataBits, senderConfigRs232.StopBits, senderConfigRs232.Parity);
                case SenderType.CanJ1939:
                    var senderConfigCanJ1939 = config as SenderConfigCanJ1939;
                    return new Senders.CanJ1939.SenderCanJ1939_bis(senderConfigCanJ1939!.MasterAddress, senderConfigCanJ1939.DeviceAddress, senderConfigCanJ1939.BaudRate, senderConfigCanJ1939.Channel, logger);
                default:
                    // Reached only by an enum value outside the three defined ones.
                    throw new NotSupportedException($"Sender type {config.SenderType} not supported.");
            }
        }
    }



    public class SenderConfigTcp : ISenderConfig
    {
        public SenderType SenderType => SenderType.Tcp;

        public int DeviceId { get; }
        public string IpAddress { get; }
        public int Port { get; }

        /// <summary>
        /// Values are stored unchecked; a bad address or port shows up only when SenderTcp.Connect
        /// fails and returns false.
        /// </summary>
        public SenderConfigTcp(int deviceId, string ipAddress, int port)
        {
            DeviceId = deviceId;
            IpAddress = ipAddress;
            Port = port;
        }
    }

}
