using System;
using System.Collections.Generic;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.PluginRegistrations
{
    /// <summary>
    /// RPM Registration info interface
    /// </summary>
    public interface IRPMRegistrationInfo
    {
        /// <summary>
        /// Agent id
        /// </summary>
        Guid RegistrationId { get; }

        /// <summary>
        /// Agent path to registry home
        /// </summary>
        string ExecutablePath { get; }

        /// <summary>
        /// Agent plugins
        /// </summary>
        IReadOnlyDictionary<Guid, string> PublishingAssemblies { get; }
    }

    /// <summary>
    /// RPM Registrations interface
    /// </summary>
    public interface IRPMRegistrations
    {
        /// <summary>
        /// Gets  the agent executable path
        /// </summary>
        /// <param name="agentId">agent id</param>
        /// <param name="agentExecutablePath">agent exe path</param>
        /// <returns>returns <see cref="bool"/></returns>
        bool GetAgentExecutablePath(Guid agentId, out string agentExecutablePath);

        /// <summary>
        /// Gets the plugin executable path
        /// </summary>
        /// <param name="agentId">agent id</param>
        /// <param name="pluginId">agent plugin id</param>
        /// <param name="pluginExecutablePath">plugin executable path</param>
        /// <returns>returns <see cref="bool"/></returns>
        bool GetPluginExecutablePath(Guid agentId, Guid pluginId, out string pluginExecutablePath);

        /// <summary>
        /// Gets if a plugin is registered for an agent
        /// </summary>
        /// <param name="agentId">agent id</param>
        /// <param name="pluginId">agent plugin id</param>
        /// <returns>returns <see cref="bool"/></returns>
        bool IsPluginRegisteredForAgent(Guid agentId, Guid pluginId);

        /// <summary>
        /// Reloads the registration information for the RPM
        /// </summary>
        void ReloadRegistrations();
    }
}
