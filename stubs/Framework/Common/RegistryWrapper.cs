// Stand-in for the agent framework's registry access: an in-memory key tree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Key and value names ignore case; '\' and '/' both separate keys.
    /// </summary>
    public class RegistryWrapper : IRegistryWrapper
    {
        private static readonly char[] Separators = { '\\', '/' };

        private readonly Key _Root = new Key();
        private readonly object _Lock = new object();

        public static IRegistryWrapper LocalMachine { get; } = new RegistryWrapper();

        public bool SubKeyExists(string keyPath)
        {
            lock (_Lock)
            {
                return Find(keyPath) != null;
            }
        }

        public string[] GetSubKeys(string keyPath)
        {
            lock (_Lock)
            {
                return Find(keyPath)?.SubKeys.Keys.ToArray();
            }
        }

        public IReadOnlyDictionary<string, object> GetEnumeratedValues(string keyPath, ExceptionCheckBehavior behavior, ILog log)
        {
            try
            {
                lock (_Lock)
                {
                    var key = Find(keyPath);
                    if (key == null)
                    {
                        log?.Trace($"{nameof(GetEnumeratedValues)} - Key \"{keyPath}\" does not exist.");
                        return null;
                    }
                    return new Dictionary<string, object>(key.Values, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                log?.Trace(ex, $"{nameof(GetEnumeratedValues)} - Reading \"{keyPath}\" failed.");
                return null;
            }
        }

        public void DeleteValue(string keyPath, string valueName, bool throwOnMissingValue)
        {
            Requires.NotNull(valueName, nameof(valueName));
            lock (_Lock)
            {
                var key = Find(keyPath);
                if ((key == null || !key.Values.Remove(valueName)) && throwOnMissingValue)
                {
                    throw new ArgumentException($"No value \"{valueName}\" under \"{keyPath}\".", nameof(valueName));
                }
            }
        }

        /// <summary>
        /// A bool, a non-zero integer, or the strings "true"/"1" ("false"/"0") give the value;
        /// a missing key or value, or any other value, gives <paramref name="defaultValue"/>.
        /// </summary>
        public bool GetRegKeyBoolean(string keyPath, string valueName, bool defaultValue)
        {
            object value;
            lock (_Lock)
            {
                var key = Find(keyPath);
                if (key == null || !key.Values.TryGetValue(valueName ?? string.Empty, out value))
                {
                    return defaultValue;
                }
            }
            switch (value)
            {
                case bool b:
                    return b;
                case int i:
                    return i != 0;
                case long l:
                    return l != 0;
                case string s when bool.TryParse(s, out var parsed):
                    return parsed;
                case string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number):
                    return number != 0;
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// Stores a value, creating the keys along <paramref name="keyPath"/>. Fills the registry for tests and examples.
        /// </summary>
        public void SetValue(string keyPath, string valueName, object value)
        {
            Requires.NotNull(keyPath, nameof(keyPath));
            Requires.NotNull(valueName, nameof(valueName));
            lock (_Lock)
            {
                var key = _Root;
                foreach (var name in Split(keyPath))
                {
                    if (!key.SubKeys.TryGetValue(name, out var subKey))
                    {
                        subKey = new Key();
                        key.SubKeys.Add(name, subKey);
                    }
                    key = subKey;
                }
                key.Values[valueName] = value;
            }
        }

        private Key Find(string keyPath)
        {
            Requires.NotNull(keyPath, nameof(keyPath));
            var key = _Root;
            foreach (var name in Split(keyPath))
            {
                if (!key.SubKeys.TryGetValue(name, out key))
                {
                    return null;
                }
            }
            return key;
        }

        private static string[] Split(string keyPath)
        {
            return keyPath.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }

        private sealed class Key
        {
            public Dictionary<string, Key> SubKeys { get; } = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
