using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// Identifies a sub-agent to the unifying agent and to its peers. Deets that crossed JSON-RPC
    /// are compared and used as keys, so equality is by value.
    /// </summary>
    [Serializable]
    public class AgentDeets : IEquatable<AgentDeets>
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string PeerPipeName { get; set; }

        public bool Elevated { get; set; }

        public int SessionId { get; set; }

        public string RPMVersion { get; set; }

        public bool Equals(AgentDeets other)
        {
            if (other is null)
                return false;
            return Id == other.Id && Name == other.Name && PeerPipeName == other.PeerPipeName &&
                   Elevated == other.Elevated && SessionId == other.SessionId && RPMVersion == other.RPMVersion;
        }

        public override bool Equals(object obj) => Equals(obj as AgentDeets);

        public override int GetHashCode() => HashCode.Combine(Id, Name, PeerPipeName, Elevated, SessionId, RPMVersion);

        public static bool operator ==(AgentDeets left, AgentDeets right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(AgentDeets left, AgentDeets right) => !(left == right);
    }
}
