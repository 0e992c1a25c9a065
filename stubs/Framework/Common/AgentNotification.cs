// Stand-in for the agent framework's agent notifications.
namespace Torritix.Client.Framework.Common
{
    public enum AgentNotification
    {
        AgentConfigUpdated
    }
}
