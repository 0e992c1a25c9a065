// Stand-in for the agent framework's trusted-store constraint: the store a verifier trusts.
using Microsoft;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security
{
    public class TrustedStoreConstraint
    {
        public TrustedStoreConstraint(ICertificateStore certificateStore)
        {
            Requires.NotNull(certificateStore, nameof(certificateStore));
            CertificateStore = certificateStore;
        }

        internal ICertificateStore CertificateStore { get; }
    }
}
