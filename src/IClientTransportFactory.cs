using Torritix.Client.Framework.Common;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Client transport factory
    /// </summary>
    public interface IClientTransportFactory
    {
        /// <summary>
        /// Provides an implementation of the <see cref="IClientTransportStreamController"/> for
        /// client only RPM transport proxys only.
        /// 
        /// This method uses the invoker's account's credentials for security and handshake purposes.
        /// </summary>
        /// <param name="elevatedSecurity">True if the client stream should use elevated security</param>
        /// <returns><see cref="IClientTransportStreamController"/>IClientTransportStreamController</returns>
        IClientTransportStreamController CreateRPMClientStreamProvider(bool elevatedSecurity = true);
    }
}
