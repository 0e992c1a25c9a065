// Stand-in for the agent framework's full-duplex transport contract.
using System.IO;

namespace Torritix.RPC.Transport
{
    public interface IFullDuplex
    {
        Stream FullDuplexStream { get; }
    }
}
