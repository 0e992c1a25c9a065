using System.Security.Principal;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using Torritix.Client.Framework.Common;
using StreamJsonRpc;
using Torritix.UnifiedAgent.Common;
using Newtonsoft.Json.Serialization;

#pragma warning disable IDE1006 // Naming Styles

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// This class is used to abstract the interactions between the peer process and the management processes.
    /// The purpose of this class is to handle the logic surrounding the management of a plugin in a standard fashion.
    /// </summary>
    public class LocalPublishedPlugin
    {
        /// <summary>
        /// The plugin manifest.
        /// </summary>
        public PublishedPluginInfo PluginInfo { get; private set; }

        /// <summary>
        /// The local plugin object.
        /// If the plugin was published remotely then this value will be null.
        /// </summary>
        public object Plugin { get; private set; }

        /// <summary>
        /// Create a new LocalPublishedPlugin instance.
        /// </summary>
        /// <param name="pInfo">the plugin info manifest.</param>
        /// <param name="pObj">the plugin object.</param>
        public LocalPublishedPlugin(PublishedPluginInfo pInfo, object pObj)
        {
            // Neither value is checked here. Plugin is null when published remotely;
            // ValidateAndRetrieveTypes checks a plugin object against its info.
            PluginInfo = pInfo;
            Plugin = pObj;
        }
    }
}
