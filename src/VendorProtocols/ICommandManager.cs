/*
 * Declares the connect, disconnect and command operations, together with the disconnection and
 * spontaneous-message events, of a command manager.
 */
using ZentaVan.Library.Senders;

namespace ZentaVan.Library.VendorProtocols
{
    internal interface ICommandManager
    {
        event EventHandler<DisconnectedEventArgs>? Disconnected;
        event EventHandler<SenderMessageReceivedEventArgs>? SpontaneousMessage;

        bool IsConnected { get; }
        bool Connect();
        bool Disconnect();
        CommandResponse ExecuteCommand(byte commandCode, byte[] payloadData, CommandExecutionOptions? options = null);
    }
}
