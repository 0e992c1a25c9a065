// Stand-in for the agent framework's transport stream: wraps one connected pipe stream.
using System.IO;
using Microsoft;

namespace Torritix.RPC.Transport
{
    public class TransportStream : IFullDuplex
    {
        public TransportStream(Stream fullDuplexStream)
        {
            Requires.NotNull(fullDuplexStream, nameof(fullDuplexStream));
            FullDuplexStream = fullDuplexStream;
        }

        public bool IsDuplex => FullDuplexStream.CanRead && FullDuplexStream.CanWrite;

        public Stream FullDuplexStream { get; }
    }
}
