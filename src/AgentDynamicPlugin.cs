using System;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Common;

public abstract class AgentDynamicPlugin : BaseDynamicPlugin, IAgentPlugin
{
    private readonly IAgent _Agent;

    /// <summary>
    /// The base receives a factory that builds each logger from the agent for a given log id,
    /// tagged with the BaseDynamicPlugin type.
    /// </summary>
    public AgentDynamicPlugin(IAgent agent, string fileVersion = "Not Set")
        : base(agent.PluginManager, agent.AgentDataDirectory, logId => agent.CreateLogger(logId, typeof(BaseDynamicPlugin)), fileVersion)
    {
        Microsoft.Requires.NotNull(agent, "agent");
        _Agent = agent;

        // A null AgentConfig also fails this pattern test, so construction throws for it.
        if (_Agent.AgentConfig is not IUnifiedAgentConfig)
        {
            throw new ArgumentException("AgentConfig is null or not of type IUnifiedAgentConfig", "agent");
        }

        // After the check above, this cast cannot yield null.
        _UnifiedAgentConfig = _Agent.AgentConfig as IUnifiedAgentConfig;
    }
}
