// Stand-in for the USB CAN adapter and its driver, which these machines lack: not the adapter's
// library. It carries raw frames between the handles opened on the same named bus in this process,
// so that a test or a program can play the device on a second handle.
using System.Collections.Concurrent;

namespace CanAdapter
{
    /// <summary>One CAN frame: 29-bit identifier and 0 to 8 data bytes.</summary>
    public record CanFrame(uint Id, byte[] Data);

    public sealed class CanChannel : IDisposable
    {
        private static readonly Dictionary<string, List<CanChannel>> _buses = new Dictionary<string, List<CanChannel>>();

        private readonly BlockingCollection<CanFrame> _received = new BlockingCollection<CanFrame>();
        private readonly string _channel;

        public int BitRate { get; }

        private CanChannel(string channel, int bitRate)
        {
            _channel = channel;
            BitRate = bitRate;
        }

        /// <summary>Joins the bus of that name; a bit rate other than the open handles' is refused.</summary>
        public static CanChannel Open(string channel, int bitRate)
        {
            lock (_buses)
            {
                if (!_buses.TryGetValue(channel, out var handles))
                {
                    _buses[channel] = handles = new List<CanChannel>();
                }
                if (handles.Count > 0 && handles[0].BitRate != bitRate)
                {
                    throw new InvalidOperationException($"Bus {channel} runs at {handles[0].BitRate} bit/s, not {bitRate}.");
                }
                var handle = new CanChannel(channel, bitRate);
                handles.Add(handle);
                return handle;
            }
        }

        /// <summary>Every other open handle on the bus receives the frame, in order.</summary>
        public void Write(CanFrame frame)
        {
            if (frame.Data.Length > 8 || frame.Id > 0x1FFFFFFF)
            {
                throw new ArgumentException("A CAN frame carries a 29-bit identifier and at most 8 bytes.");
            }
            lock (_buses)
            {
                if (!_buses.TryGetValue(_channel, out var handles) || !handles.Contains(this))
                {
                    throw new ObjectDisposedException(nameof(CanChannel));
                }
                foreach (var handle in handles.Where(h => h != this))
                {
                    handle._received.Add(frame with { Data = (byte[])frame.Data.Clone() });
                }
            }
        }

        public bool TryRead(out CanFrame frame, int timeoutMs)
        {
            // A disposed handle has completed adding, so the take returns false at once.
            return _received.TryTake(out frame!, timeoutMs);
        }

        public void Dispose()
        {
            lock (_buses)
            {
                if (_buses.TryGetValue(_channel, out var handles))
                {
                    handles.Remove(this);
                }
            }
            _received.CompleteAdding();
        }
    }
}
