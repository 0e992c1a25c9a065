/*
 * Declares the exceptions the agents throw for denied links, unexposed interfaces, repeated
 * publishing, type lookups, registration and unknown plugin ids. Each pairs its public
 * constructors with a protected serialization constructor that calls the base one.
 * SimultaneousConnectionException is the only one carrying data beyond the message; it writes that
 * data in GetObjectData and reads it back under the same name. In the others, any ids or type
 * names passed in survive only inside the message text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    // The exceptions cross JSON-RPC as themselves, so each keeps the serialization constructor.

    /// <summary>
    /// Thrown by the peer that denies a link because a link between the two agents already exists.
    /// </summary>
    [Serializable]
    public class SimultaneousConnectionException : Exception
    {
        /// <summary>
        /// Either deets may be null, and its name then shows as empty. The deets passed as ours
        /// become ThrowingPeer, so the receiver learns which side denied the link.
        /// </summary>
        public SimultaneousConnectionException(AgentDeets ours, AgentDeets peer)
            : base($"Simultaneous connection between \"{ours?.Name}\" and \"{peer?.Name}\" denied by \"{ours?.Name}\".")
        {
            ThrowingPeer = ours;
        }

        protected SimultaneousConnectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads ThrowingPeer under the same name that GetObjectData stores it with; renaming
            // one side alone loses the value.
            ThrowingPeer = (AgentDeets)info.GetValue(nameof(ThrowingPeer), typeof(AgentDeets));
        }

        public AgentDeets ThrowingPeer { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ThrowingPeer), ThrowingPeer, typeof(AgentDeets));
        }
    }

    [Serializable]
    public class DynamicInterfaceProxyException : Exception
    {
        /// <summary>
        /// The B format writes the Guid as hyphenated hex digits inside braces.
        /// </summary>
        public DynamicInterfaceProxyException(string interfaceName, Guid pluginId)
            : this(interfaceName, pluginId, $"Interface \"{interfaceName}\" is not exposed by plugin {pluginId:B}.")
        {
        }

        /// <summary>
        /// Only message reaches the base; the interface name and plugin id are not kept.
        /// </summary>
        public DynamicInterfaceProxyException(string interfaceName, Guid pluginId, string message) : base(message)
        {
        }

        protected DynamicInterfaceProxyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class PluginAlreadyPublishedException : Exception
    {
        /// <summary>
        /// pluginId is not kept; only message reaches the base.
        /// </summary>
        public PluginAlreadyPublishedException(Guid pluginId, string message) : base(message)
        {
        }

        protected PluginAlreadyPublishedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class TypesNotFoundException : Exception
    {
        /// <summary>
        /// The names are appended after one space and separated by commas: message "Missing:" with
        /// names A and B gives "Missing: A, B". An empty list leaves a trailing space; a null list
        /// makes string.Join throw ArgumentNullException.
        /// </summary>
        public TypesNotFoundException(List<string> typeNames, string message) : base(message + " " + string.Join(", ", typeNames))
        {
        }

        protected TypesNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class TypesNotImplementedException : Exception
    {
        /// <summary>
        /// Builds its message the same way as TypesNotFoundException.
        /// </summary>
        public TypesNotImplementedException(List<string> typeNames, string message) : base(message + " " + string.Join(", ", typeNames))
        {
        }

        protected TypesNotImplementedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown by the unifying agent when it cannot accept the sub-agent's registration.
    /// </summary>
    [Serializable]
    public class IncompatibleSubagentRegistrationException : Exception
    {
        public IncompatibleSubagentRegistrationException(string message) : base(message)
        {
        }

        protected IncompatibleSubagentRegistrationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown by the unifying agent for a plugin id that nobody published.
    /// </summary>
    [Serializable]
    public class PluginGuidNotFoundException : Exception
    {
        public PluginGuidNotFoundException(string message) : base(message)
        {
        }

        protected PluginGuidNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
