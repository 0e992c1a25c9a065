using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// The interfaces of a plugin class that are published to other agents.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(params Type[] publishedInterfaceTypes)
        {
            PublishedInterfaceTypes = publishedInterfaceTypes;
        }

        public Type[] PublishedInterfaceTypes { get; }
    }

    /// <summary>
    /// The interfaces of a plugin class that unelevated agents may use in full.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PublishedUnelevatedInterfaceAttribute : Attribute
    {
        public PublishedUnelevatedInterfaceAttribute(params Type[] publishedUnelevatedInterfaceTypes)
        {
            PublishedUnelevatedInterfaceTypes = publishedUnelevatedInterfaceTypes;
        }

        public Type[] PublishedUnelevatedInterfaceTypes { get; }
    }

    /// <summary>
    /// A class, method or event that unelevated agents may use.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Event)]
    public class UnelevatedAccessAttribute : Attribute
    {
    }

    /// <summary>
    /// A method that runs impersonating the calling agent's identity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ContextSwitchAttribute : Attribute
    {
    }
}
