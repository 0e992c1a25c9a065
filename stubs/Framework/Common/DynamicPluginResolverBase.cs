// Stand-in for the agent framework's dynamic plugin resolver: the host asks it for a plugin type
// it does not have, and it announces plugins that became resolvable.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.Client.Framework.Common
{
    public abstract class DynamicPluginResolverBase
    {
        /// <summary>
        /// Raised when the resolver learns of a plugin the host may want to resolve now.
        /// </summary>
        public event EventHandler<DynamicPluginFoundEventArgs> MissingDynamicPluginFound;

        /// <summary>
        /// The type of the plugin with this id, or null when it cannot be resolved now.
        /// </summary>
        public Task<Type> ResolvePluginAsync(Guid pluginId)
        {
            return ResolvePluginInternalAsync(pluginId);
        }

        /// <summary>
        /// The types of the plugins that implement <paramref name="interfaceType"/>; null or empty when there are none.
        /// </summary>
        public Task<List<Type>> ResolvePluginAsync(Type interfaceType)
        {
            return ResolvePluginInternalAsync(interfaceType);
        }

        protected abstract Task<Type> ResolvePluginInternalAsync(Guid pluginId);

        protected abstract Task<List<Type>> ResolvePluginInternalAsync(Type interfaceType);

        protected void OnMissingDynamicPluginFound(DynamicPluginFoundEventArgs args)
        {
            MissingDynamicPluginFound?.Invoke(this, args);
        }
    }
}
