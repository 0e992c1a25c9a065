// Stand-in for the agent framework's certificate store settings: names the store.
using Microsoft;

namespace Torritix.Client.Framework.Security
{
    public class CertificateStoreSettings
    {
        public CertificateStoreSettings(string certificateStoreName)
        {
            Requires.NotNullOrEmpty(certificateStoreName, nameof(certificateStoreName));
            CertificateStoreName = certificateStoreName;
        }

        internal string CertificateStoreName { get; }
    }
}
