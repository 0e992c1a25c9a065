/*
 * Defines a serializable condition for an available plugin: a PluginRunningCondition whose message
 * defaults to a fixed text.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using Torritix.Client.Framework.Common.PluginConditions;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.PluginConditions
{
    /// <summary>
    /// Formatter serialization of an instance also needs the base class to be serializable.
    /// </summary>
    [Serializable]
    public class PluginAvailableCondition : PluginRunningCondition
    {
        /// <summary>
        /// Message the parameterless constructor passes on through the message constructor to the
        /// base class.
        /// </summary>
        private const string PluginAvailableMessage = "Plugin is available";

        /// <summary>
        ///     Constructor
        /// </summary>
        public PluginAvailableCondition() : this(PluginAvailableMessage)
        {
        }

        /// <summary>
        ///     Constructor along with configuring message
        /// </summary>
        /// <param name="message"></param>
        public PluginAvailableCondition(string message) : base(message)
        {
        }
    }
}
