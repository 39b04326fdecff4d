/*
 * Turns the command line into a TCP or RS232 sender configuration, a command byte and an optional
 * hex payload, and prints the usage text and returns 2 when any of them is malformed. It then
 * builds a MelreTix command manager on that configuration, prints spontaneous messages and
 * disconnections, and connects, returning 1 on failure. Finally it runs the one command, prints
 * the response and disconnects.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZentaVan.Library.Senders;
using ZentaVan.Library.VendorProtocols.MelreTix;

namespace ZentaVan.Example
{
    /// <summary>Sends one MelreTix command to a device over TCP or RS232 and prints its answer.</summary>
    internal static class Program
    {
        private const string Usage = "usage: ZentaVan.Example (tcp HOST PORT | rs232 PORTNAME BAUD) COMMANDHEX [PAYLOADHEX]";

        private static int Main(string[] args)
        {
            ISenderConfig config;
            byte commandCode;
            byte[] payload;
            try
            {
                // A missing argument raises IndexOutOfRangeException, and an unknown mode or a
                // non-numeric port or baud raises FormatException; the filter below turns all of
                // these into the usage text.
                config = args[0] switch
                {
                    "tcp" => new SenderConfigTcp(1, args[1], int.Parse(args[2])),
                    "rs232" => new SenderConfigRs232(1, args[1], int.Parse(args[2]), 8, 1, "None"),
                    _ => throw new FormatException()
                };
                commandCode = Convert.ToByte(args[3], 16);
                // Four arguments give an empty payload and five give the decoded hex, so "0A0B"
                // becomes 0x0A, 0x0B; any other count ends in the usage text.
                payload = args.Length == 5 ? Convert.FromHexString(args[4]) : args.Length == 4 ? [] : throw new FormatException();
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException or OverflowException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var manager = new StandardCommandManager(config, NullLogger.Instance);
            manager.SpontaneousMessage += (_, e) => Console.WriteLine($"[Example] Spontaneous message from {e.DeviceId}: {Convert.ToHexString(e.RawData)}");
            manager.Disconnected += (_, e) => Console.WriteLine($"[Example] Disconnected - ClosedGracefully: {e.ClosedGracefully} - Error: {e.Exception?.Message}");
            if (!manager.Connect())
            {
                Console.Error.WriteLine($"[Example] Connect to {args[1]} failed");
                return 1;
            }

            // A timeout or a device error comes back as an unsuccessful response rather than an
            // exception, so it is printed the same way as a success.
            var response = manager.ExecuteCommand(commandCode, payload);
            Console.WriteLine($"[Example] Success: {response.Success} - Code: {response.MessageCode} - Message: {response.Message} - Raw: {Convert.ToHexString(response.RawData)}");
            manager.Disconnect();
            return 0;
        }
    }
}
