// Stand-in for the agent framework's agent contract: what a plugin sees of its host agent.
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        IPluginManager PluginManager { get; }

        string AgentDataDirectory { get; }

        string RegPathAppProduct { get; }

        object AgentConfig { get; }

        event EventHandler<AgentNotification> AgentNotificationsEventHandler;

        ILog CreateLogger(string logId, Type type);

        Log CreateLog(string logId);

        List<object> FindPluginsByType(Type type);

        object FindPluginByType(Type type);

        object FindPluginByGuid(Guid pluginId);
    }
}
