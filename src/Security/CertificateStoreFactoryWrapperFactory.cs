/*
 * Hands out an ICertificateStore: an injected instance when one is set, and otherwise a new store
 * built by CertificateStoreFactory from the given settings.
 */
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Security
{
    public static class CertificateStoreFactoryWrapperFactory
    {
        private static readonly object Sync = new object();
        private static ICertificateStore _certificateStore;

        /// <summary>
        /// Allows for injection of <see cref="ICertificateStore"/>, mainly through unit testing.
        /// </summary>
        internal static ICertificateStore X509StoreFactory
        {
            get => _certificateStore;
            set
            {
                lock (Sync)
                {
                    _certificateStore = value;
                }
            }
        }

        /// <summary>
        ///     Creates an <see cref="ICertificateStore" />
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static ICertificateStore Create(CertificateStoreSettings settings)
        {
            lock (Sync)
            {
                // An injected store comes back as the same instance on every call whatever the
                // settings; setting it back to null makes each call build a new store again.
                return _certificateStore == null ? CertificateStoreFactory.Create(settings) : _certificateStore;
            }
        }
    }
}
