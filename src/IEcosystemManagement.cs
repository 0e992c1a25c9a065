using System;

using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common.PluginRegistrations;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Ecosystem mananagement interface
    /// </summary>
    public interface IEcosystemManagement
    {
        /// <summary>
        /// For delegates that can handle incoming new client registrations from other agents
        /// </summary>
        event EventHandler<AgentDeets> NewClientRegisteredEvent;
    }
}
