/*
 * Decides whether a keep-alive is needed by checking whether one fixed registry subkey exists
 * through the supplied wrapper, logging the result when a logger is given.
 */
using Torritix.Client.Framework.Common;
using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    internal static class KeepAliveHelper
    {
        private const string DDPE_KEY = @"SYSTEM\CurrentControlSet\Services\CmgShieldFFE";

        internal static bool IsKeepAliveRequired(IRegistryWrapper registryWrapper, ILog log = null)
        {
            try
            {
                bool isKeepAliveRequired = registryWrapper.SubKeyExists(DDPE_KEY);
                log?.Info($"{nameof(IsKeepAliveRequired)}: {isKeepAliveRequired}.");
                return isKeepAliveRequired;
            }
            catch (Exception ex)
            {
                log?.Debug(ex, $"{nameof(IsKeepAliveRequired)} - Unexpected exception thrown.");
            }

            // Any exception from the registry lookup is logged at debug level and treated as not
            // required.
            return false;
        }
    }
}
