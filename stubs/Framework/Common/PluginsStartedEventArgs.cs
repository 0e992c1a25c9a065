// Stand-in for the agent framework's "plugins started" event data.
using System;
using System.Collections.Generic;

namespace Torritix.Client.Framework.Common
{
    public class PluginsStartedEventArgs : EventArgs
    {
        public PluginsStartedEventArgs(IEnumerable<object> changedPlugins)
        {
            ChangedPlugins = changedPlugins;
        }

        public IEnumerable<object> ChangedPlugins { get; }
    }
}
