/*
 * Extension methods that read an AgentDeets' version and elevation fields to classify the agent:
 * whether its RPM version is a 1.0 release, and which of three running modes applies.
 */
using Torritix.UnifiedAgent.RemotePlugin.Interfaces;
using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public static class AgentDeetsExtentions
    {
        public static bool IsOriginalRelease(this AgentDeets agentDeets)
        {
            // ToString(2) keeps only major.minor, so "1.0.7" gives "1.0" and true, while "1.1"
            // gives false.
            return new Version(agentDeets.RPMVersion).ToString(2).Equals("1.0");
        }
        public static SubAgentRunningMode GetRunningMode(this AgentDeets agentDeets)
        {
            SubAgentRunningMode runningMode = SubAgentRunningMode.UnElevatedUserMode;
            if (agentDeets.Elevated)
            {
                // Elevated with session 0 maps to service mode; any other session means elevated
                // user mode.
                runningMode = agentDeets.SessionId == 0 ? SubAgentRunningMode.ServiceMode : SubAgentRunningMode.ElevatedUserMode;
            }

            return runningMode;
        }
    }
}
