using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// What a sub-agent publishes about one of its plugins. Two infos are the same plugin when
    /// their PluginId is the same.
    /// </summary>
    public class PublishedPluginInfo : IEquatable<PublishedPluginInfo>
    {
        public PublishedPluginInfo()
        {
            ExposedTypesInfo = new ExposedTypeInfoCollection(ExposedTypesFQN);
        }

        public Guid PluginId { get; set; }

        public string PluginName { get; set; }

        public string APIVersion { get; set; }

        public string Description { get; set; }

        public string AssemblyName { get; set; }

        public string FileVersion { get; set; }

        public string ClassName { get; set; }

        public string PluginCategory { get; set; }

        public string PublisherName { get; set; }

        public string PublisherWebsite { get; set; }

        public string PublisherSupport { get; set; }

        public AgentDeets PublishingAgentInformation { get; set; }

        /// <summary>
        /// Assembly-qualified names of the published interfaces, including those of ExposedTypesInfo.
        /// </summary>
        public HashSet<string> ExposedTypesFQN { get; } = new HashSet<string>();

        public Collection<ExposedTypeInfo> ExposedTypesInfo { get; }

        public Dictionary<string, List<string>> AllImplementedTypes { get; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Full names of the published interfaces of ExposedTypesInfo and of the types they derive from.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> ExposedTypes =>
            ExposedTypesInfo.SelectMany(x => new[] { x.ExposedType }.Concat(x.ParentTypes ?? Enumerable.Empty<string>()));

        public bool Equals(PublishedPluginInfo other) => other is not null && PluginId == other.PluginId;

        public override bool Equals(object obj) => Equals(obj as PublishedPluginInfo);

        public override int GetHashCode() => PluginId.GetHashCode();

        private sealed class ExposedTypeInfoCollection : Collection<ExposedTypeInfo>
        {
            private readonly HashSet<string> _ExposedTypesFQN;

            public ExposedTypeInfoCollection(HashSet<string> exposedTypesFQN)
            {
                _ExposedTypesFQN = exposedTypesFQN;
            }

            protected override void InsertItem(int index, ExposedTypeInfo item)
            {
                base.InsertItem(index, item);
                if (item?.ExposedTypeFQN != null)
                    _ExposedTypesFQN.Add(item.ExposedTypeFQN);
            }
        }
    }
}
