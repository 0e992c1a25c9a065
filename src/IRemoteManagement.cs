using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    ///     Interface definition of what can be publish by a remote agent i.e. RPM
    /// </summary>
    public interface IRemoteManagement
    {
        /// <summary>
        ///     Triggered when Remote Plugin is published
        /// </summary>
        event EventHandler<PublishedPluginInfo> PluginPublishedEvent;

        /// <summary>
        ///     Trigger if Remote Plugin is no longer published
        /// </summary>
        event EventHandler<PublishedPluginInfo> PluginLostEvent;

        /// <summary>
        /// Registers a sub-agent with the remote manager.
        /// </summary>
        Task RegisterSubAgentAsync(AgentDeets info);

        /// <summary>
        ///     Allow the subagent to advertise its hosted Remote Plugin
        /// </summary>
        /// <param name="pluginInfo"></param>
        /// <returns></returns>
        Task RegisterPluginAsync(PublishedPluginInfo pluginInfo);

        /// <summary>
        ///     Most common and likely to be used in DSP check plugin available
        /// </summary>
        /// <param name="pluginId"></param>
        /// <returns></returns>
        ValueTask<bool> IsPluginAvailableAsync(Guid pluginId);

        /// <summary>
        ///     Check if plugin Available by type.  1 or more plugin that implemented the requested interface type will return true
        ///     To get detail information of multiple plugin, should use <see cref="GetPluginInfoByTypeAsync(string)" />
        /// </summary>
        /// <param name="interfaceType"></param>
        /// <returns></returns>
        ValueTask<bool> IsPluginAvailableByTypeAsync(string interfaceType);

        /// <summary>
        ///     Most common and likely to be used in DSP to get plugininfo
        /// </summary>
        /// <param name="pluginId"></param>
        /// <returns></returns>
        ValueTask<PublishedPluginInfo> GetPluginInfoAsync(Guid pluginId);

        /// <summary>
        ///     Only supported to send interface type
        /// </summary>
        /// <param name="interfaceType"></param>
        /// <returns></returns>
        ValueTask<List<PublishedPluginInfo>> GetPluginInfoByTypeAsync(string interfaceType);

        /// <summary>
        ///     Tells the remote manager that the subagent has subscribed and can receive events
        /// </summary>
        Task ReadyForEventsAsync();

        /// <summary>
        ///     Periodic ping from a registered subagent
        /// </summary>
        Task KeepAliveAsync();
    }
}
