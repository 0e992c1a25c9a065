// Stand-in for the agent framework's agent plugin contract.
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
    }
}
