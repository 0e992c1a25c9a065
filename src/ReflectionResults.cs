using System;
using System.Reflection;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Result of an event lookup
    /// </summary>
    internal struct GetEventsResult
    {
        /// <summary>
        /// Keeps the declaring type next to the event, because the type that declares a member can
        /// differ from the type that was searched.
        /// </summary>
        public EventInfo EventInfo;
        public Type DeclaringType;
    }

    /// <summary>
    /// Result of a method lookup
    /// </summary>
    internal struct GetMethodsResult
    {
        public MethodInfo MethodInfo;
        public Type DeclaringType;
    }
}
