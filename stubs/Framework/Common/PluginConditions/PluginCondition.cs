// Stand-in for the agent framework's plugin conditions.
using System;

namespace Torritix.Client.Framework.Common.PluginConditions
{
    [Serializable]
    public class PluginCondition
    {
        public PluginCondition(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    [Serializable]
    public class PluginRunningCondition : PluginCondition
    {
        public PluginRunningCondition(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class PluginErrorCondition : PluginCondition
    {
        public PluginErrorCondition(string message) : base(message)
        {
        }
    }
}
