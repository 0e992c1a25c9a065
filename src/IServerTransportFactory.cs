using Torritix.RPC.Transport.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Server transport factory Interface
    /// </summary>
    public interface IServerTransportFactory
    {
        /// <summary>
        /// Provides an implementation of the <see cref="IServerTransportStreamController"/> for
        /// an agent to use to communicate with one of its RPM modules.
        /// 
        /// This method uses the invoker's account's credentials for security and handshake purposes.
        /// </summary>
        /// <param name="elevatedSecurity">True if the client stream should use elevated security</param>
        /// <returns><see cref="IServerTransportStreamController"/>IServerTransportStreamController</returns>
        IServerTransportStreamController CreateRPMMServerStreamProvider(bool elevatedSecurity = true);
    }
}
