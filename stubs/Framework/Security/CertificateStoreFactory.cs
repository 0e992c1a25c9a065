// Stand-in for the agent framework's certificate store factory: a process-wide table from store
// name to the SHA-256 hashes of the files trusted in that store.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using Microsoft;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security
{
    public static class CertificateStoreFactory
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, bool>> _Stores =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);

        public static ICertificateStore Create(CertificateStoreSettings settings)
        {
            Requires.NotNull(settings, nameof(settings));
            return new CertificateStore(GetHashes(settings.CertificateStoreName));
        }

        /// <summary>
        /// Trusts the file's present content in the named store.
        /// </summary>
        public static void AddTrustedFile(string storeName, string filePath)
        {
            Requires.NotNullOrEmpty(storeName, nameof(storeName));
            Requires.NotNullOrEmpty(filePath, nameof(filePath));
            GetHashes(storeName)[HashFile(filePath)] = true;
        }

        internal static string HashFile(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Convert.ToHexString(SHA256.HashData(stream));
            }
        }

        private static ConcurrentDictionary<string, bool> GetHashes(string storeName) =>
            _Stores.GetOrAdd(storeName, _ => new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase));
    }
}
