// Stand-in for the agent framework's path redirection checks.
using System;

namespace Torritix.Client.Framework.Security
{
    [Flags]
    public enum RedirectionCheckOption
    {
        /// <summary>Operating-system file redirection (Windows WOW64); there is none to find elsewhere.</summary>
        PlatformCheck = 1,

        /// <summary>A symbolic link at any component of the path.</summary>
        PathCheck = 2,

        /// <summary>The same link search as PathCheck: here the opened file is reached through its path.</summary>
        HandleCheck = 4,

        /// <summary>The path lies on a network drive.</summary>
        LocalDriveCheck = 8
    }
}
