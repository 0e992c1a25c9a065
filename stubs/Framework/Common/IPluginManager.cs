// Stand-in for the agent framework's plugin manager contract.
using System;
using System.Collections.Generic;

namespace Torritix.Client.Framework.Common
{
    public interface IPluginManager
    {
        event EventHandler<PluginsStartedEventArgs> PluginsStarted;

        List<T> FindPluginsByType<T>();

        object FindPluginByType(Type type);

        void RegisterDynamicPluginResolver(DynamicPluginResolverBase resolver);

        void UnregisterDynamicPluginResolver(DynamicPluginResolverBase resolver);
    }
}
