// Stand-in for the agent framework's server transport contract: accepts connections and hands
// each one out through NewConnectionEvent.
using System;

namespace Torritix.RPC.Transport.Interfaces
{
    public interface IServerTransportStreamController : IDisposable
    {
        event EventHandler<ConnectionInfo> NewConnectionEvent;

        void Start();

        void Stop();
    }
}
