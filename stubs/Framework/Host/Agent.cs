// Stand-in for the agent framework's agent: the host that plugins are given, holding its
// plugin manager, data directory, registry path and configuration.
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Host
{
    public class Agent : IAgent
    {
        public Agent(string agentDataDirectory, string regPathAppProduct, object agentConfig)
        {
            AgentDataDirectory = agentDataDirectory;
            RegPathAppProduct = regPathAppProduct;
            AgentConfig = agentConfig;
            PluginManager = new PluginManager(this);
        }

        public event EventHandler<AgentNotification> AgentNotificationsEventHandler;

        public PluginManager PluginManager { get; }

        IPluginManager IAgent.PluginManager => PluginManager;

        public string AgentDataDirectory { get; }

        public string RegPathAppProduct { get; }

        public object AgentConfig { get; }

        public void RaiseAgentNotification(AgentNotification notification)
        {
            AgentNotificationsEventHandler?.Invoke(this, notification);
        }

        public ILog CreateLogger(string logId, Type type)
        {
            return new Log(logId);
        }

        public Log CreateLog(string logId)
        {
            return new Log(logId);
        }

        public List<object> FindPluginsByType(Type type)
        {
            return PluginManager.FindPluginsByType(type);
        }

        public object FindPluginByType(Type type)
        {
            return PluginManager.FindPluginByType(type);
        }

        public object FindPluginByGuid(Guid pluginId)
        {
            return PluginManager.FindPluginByGuid(pluginId);
        }
    }
}
