using Torritix.RPC.Transport.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Peer server &amp; client transport factory
    /// </summary>
    public interface IPeerTransportFactories
    {
        /// <summary>
        /// Provides an implementation of the <see cref="IServerTransportStreamController"/> for
        /// an agent to use to communicate with one of its RPM modules.
        /// 
        /// This method uses the invoker's account's credentials for security and handshake purposes.
        /// </summary>
        /// <param name="ownerDeets">The owner of the transport, required</param>
        /// <param name="elevated">True if the client stream should use elevated security</param>
        /// <returns><see cref="IServerTransportStreamController"/>IServerTransportStreamController</returns>
        IServerTransportStreamController CreatePeerServerStreamProvider(AgentDeets ownerDeets, bool elevated = true);

        /// <summary>
        /// Provides an implementation of the <see cref="IClientTransportStreamController"/> for
        /// peer modules transport proxys only.
        /// 
        /// This method uses the invoker's account's credentials for security and handshake purposes.
        /// </summary>
        /// <param name="peerDeets">The remote RPM being called, required</param>
        /// <param name="ownerDeets">The owner of the transport, required</param>
        /// <returns><see cref="IClientTransportStreamController"/>IClientTransportStreamController</returns>
        IClientTransportStreamController CreatePeerClientStreamProvider(AgentDeets peerDeets, AgentDeets ownerDeets);
    }
}
