// Stand-in for the unified agent's configuration: plain settable values.
using System;
using System.Collections.Generic;
using Torritix.UnifiedAgent.Common;

namespace Torritix.Client.Framework.Host
{
    public class UnifiedAgentConfig : IUnifiedAgentConfig
    {
        public List<Guid> PluginsToPublish { get; set; } = new List<Guid>();

        public int WaitTimeForDynamicPluginStart { get; set; }

        public int ConnectionTimeout { get; set; }
    }
}
