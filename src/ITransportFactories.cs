using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    ///     Factory to create transport streams used for IPC
    /// </summary>
    public interface ITransportFactories
    {
        /// <summary>
        /// Server end of the unifying-agent pipe.
        /// </summary>
        IServerTransportStreamController CreateRPMMServerStreamProvider();

        /// <summary>
        /// Client end of the same unifying-agent pipe.
        /// </summary>
        IClientTransportStreamController CreateRPMClientStreamProvider();

        /// <summary>
        ///     Called by the plugin to create a server transport stream.
        /// </summary>
        /// <param name="ownerDeets">Deets of the owning Agent</param>
        /// <returns></returns>
        IServerTransportStreamController CreatePeerServerStreamProvider(AgentDeets ownerDeets);

        /// <summary>
        /// Connects to the peer's pipe. In PipeTransportFactories, ownerDeets is not used.
        /// </summary>
        IClientTransportStreamController CreatePeerClientStreamProvider(AgentDeets peerDeets, AgentDeets ownerDeets);
    }
}
