/*
 * Defines a serializable condition for an unavailable plugin: a PluginErrorCondition whose message
 * defaults to a fixed text.
 */
using System;
using Torritix.Client.Framework.Common.PluginConditions;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.PluginConditions
{
    [Serializable]
    public class PluginUnavailableCondition : PluginErrorCondition
    {
        /// <summary>
        /// Message the parameterless constructor passes on through the message constructor to the
        /// base class.
        /// </summary>
        private const string PluginUnavailable = "Plugin is unavailable";

        /// <summary>
        ///     Constructor
        /// </summary>
        public PluginUnavailableCondition() : this(PluginUnavailable)
        {
        }

        /// <summary>
        ///     Constructor along with configuring message
        /// </summary>
        /// <param name="message"></param>
        public PluginUnavailableCondition(string message) : base(message)
        {
        }
    }
}
