// Stand-in for the agent framework's description of a running plugin.
using System;

namespace Torritix.Client.Framework.Common
{
    public class AgentPluginInfo
    {
        public string PluginApiVersion { get; set; }

        public bool PluginEnabled { get; set; }

        public string PluginState { get; set; }

        public Guid PluginGuid { get; set; }

        public string PluginVersion { get; set; }

        public string PluginName { get; set; }

        public string PluginDescription { get; set; }

        public bool PoliciesEnforced { get; set; }
    }
}
