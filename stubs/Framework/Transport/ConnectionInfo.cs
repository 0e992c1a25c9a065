// Stand-in for the agent framework's connection info: the connected stream and its context.
using Microsoft;

namespace Torritix.RPC.Transport
{
    public class ConnectionInfo
    {
        public ConnectionInfo(TransportStream stream, TransportContext transportContext)
        {
            Requires.NotNull(stream, nameof(stream));
            Requires.NotNull(transportContext, nameof(transportContext));
            Stream = stream;
            TransportContext = transportContext;
        }

        public TransportStream Stream { get; }

        public TransportContext TransportContext { get; }
    }
}
