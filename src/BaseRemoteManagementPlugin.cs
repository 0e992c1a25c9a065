using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using System.Collections.Concurrent;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public abstract class BaseRemoteManagementPlugin
    {
        public BaseRemoteManagementPlugin()
        {

        }

        /// <summary>
        /// Only derived classes can assign this; internal callers read it through
        /// GetPluginManagement.
        /// </summary>
        protected IPluginManagement PluginManagement { get; set; }

        /// <summary>
        /// Returns the plugin management instance a derived class has assigned, or null when none
        /// has been set.
        /// </summary>
        internal IPluginManagement GetPluginManagement(System.Guid pluginId)
        {
            if (PluginManagement != null)
                return PluginManagement;

            return default;
        }
    }
}
