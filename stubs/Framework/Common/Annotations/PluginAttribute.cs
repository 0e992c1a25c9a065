// Stand-in for the agent framework's plugin identity attribute.
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        /// <param name="id">the plugin id, a Guid in any format Guid.TryParse reads</param>
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Version { get; set; }

        public string Description { get; set; }

        public Category Category { get; set; }
    }
}
