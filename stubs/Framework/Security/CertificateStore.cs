// Stand-in for the agent framework's certificate store: the SHA-256 hashes of the files trusted
// under one store name.
using System.Collections.Concurrent;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security
{
    internal sealed class CertificateStore : ICertificateStore
    {
        private readonly ConcurrentDictionary<string, bool> _TrustedHashes;

        internal CertificateStore(ConcurrentDictionary<string, bool> trustedHashes)
        {
            _TrustedHashes = trustedHashes;
        }

        internal bool Trusts(string sha256) => _TrustedHashes.ContainsKey(sha256);

        // The store holds no system resource.
        public void Dispose()
        {
        }
    }
}
