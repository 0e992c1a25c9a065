// Stand-in for the agent framework's "missing dynamic plugin found" event data.
using System;

namespace Torritix.Client.Framework.Common
{
    public abstract class DynamicPluginFoundEventArgs : EventArgs
    {
    }

    public class DynamicPluginFoundByIdEventArgs : DynamicPluginFoundEventArgs
    {
        public DynamicPluginFoundByIdEventArgs(Guid pluginId)
        {
            PluginId = pluginId;
        }

        public Guid PluginId { get; }
    }

    public class DynamicPluginFoundByTypeEventArgs : DynamicPluginFoundEventArgs
    {
        public DynamicPluginFoundByTypeEventArgs(Type interfaceType)
        {
            InterfaceType = interfaceType;
        }

        public Type InterfaceType { get; }
    }
}
