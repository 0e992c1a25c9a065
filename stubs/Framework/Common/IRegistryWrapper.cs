// Stand-in for the agent framework's registry access contract.
using System.Collections.Generic;

namespace Torritix.Client.Framework.Common
{
    public interface IRegistryWrapper
    {
        bool SubKeyExists(string keyPath);

        /// <summary>
        /// The names of the key's direct subkeys, or null when the key does not exist.
        /// </summary>
        string[] GetSubKeys(string keyPath);

        /// <summary>
        /// The key's values by name, or null when the key does not exist.
        /// </summary>
        IReadOnlyDictionary<string, object> GetEnumeratedValues(string keyPath, ExceptionCheckBehavior behavior, ILog log);

        void DeleteValue(string keyPath, string valueName, bool throwOnMissingValue);

        bool GetRegKeyBoolean(string keyPath, string valueName, bool defaultValue);
    }
}
