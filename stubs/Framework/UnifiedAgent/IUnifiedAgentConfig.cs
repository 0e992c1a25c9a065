// Stand-in for the unified agent's configuration contract.
using System;
using System.Collections.Generic;

namespace Torritix.UnifiedAgent.Common
{
    public interface IUnifiedAgentConfig
    {
        List<Guid> PluginsToPublish { get; }

        /// <summary>
        /// Seconds a dynamic plugin's start waits for it to become available.
        /// </summary>
        int WaitTimeForDynamicPluginStart { get; }

        int ConnectionTimeout { get; }
    }
}
