// Stand-in for the agent framework's plugin condition contract.
using System;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.PluginConditions;

namespace Torritix.Client.Framework.Common
{
    public interface IFrameworkPluginConditionNotification
    {
        Task<PluginCondition> CurrentConditionAsync();

        event EventHandler PluginConditionChangeHandler;
    }
}
