using System;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Base class providing access to the plugin management
    /// </summary>
    public abstract class RemoteManagementAccessor
    {
        /// <summary>
        /// Plugin management instance
        /// </summary>
        protected IPluginManagement PluginManagement { get; set; }

        /// <summary>
        /// Gets the plugin management for a plugin
        /// </summary>
        /// <param name="pluginId">plugin id</param>
        /// <returns>plugin management if set; otherwise null</returns>
        internal IPluginManagement GetPluginManagement(Guid pluginId)
        {
            // The plugin id is not used, so every plugin gets the same shared management instance,
            // or null if none was set.
            if (PluginManagement != null)
            {
                return PluginManagement;
            }
            return null;
        }
    }
}
