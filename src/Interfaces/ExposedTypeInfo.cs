using System.Collections.Generic;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// One interface a plugin publishes: its names, the types it can be asked for as, and whether
    /// unelevated agents may use it.
    /// </summary>
    public class ExposedTypeInfo
    {
        public string ExposedTypeFQN { get; set; }

        public string ExposedType { get; set; }

        public List<string> ParentTypes { get; set; } = new List<string>();

        public bool AllowUnelevated { get; set; }
    }
}
