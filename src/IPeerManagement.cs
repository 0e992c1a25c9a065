using System.Threading.Tasks;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    ///     Definition of plugin peer management
    /// </summary>
    internal interface IPeerManagement
    {
        /// <summary>
        /// Registers a sub-agent with the peer.
        /// </summary>
        Task RegisterSubAgentAsync(AgentDeets info);
    }
}
