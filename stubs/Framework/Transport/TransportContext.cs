// Stand-in for the agent framework's transport context: names the other end of a connection.
namespace Torritix.RPC.Transport
{
    public class TransportContext
    {
        public TransportContext(string clientIdentifier)
        {
            ClientIdentifier = clientIdentifier;
        }

        public string ClientIdentifier { get; }
    }
}
