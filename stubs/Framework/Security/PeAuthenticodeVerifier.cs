// Stand-in for the agent framework's Authenticode verifier: a file is trusted when the SHA-256
// of its content is in the constraint's store. There are no signatures or chains here, so
// requireCertificateChain changes nothing: trust always comes from the store.
using Microsoft;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security
{
    public class PeAuthenticodeVerifier
    {
        public TrustedStoreConstraint Constraints { get; set; }

        public WinVerifyTrustResult Verify(IFileLock fileLock, bool requireCertificateChain)
        {
            Requires.NotNull(fileLock, nameof(fileLock));
            if (!(Constraints?.CertificateStore is CertificateStore store))
            {
                return WinVerifyTrustResult.NoTrustedStore;
            }

            return store.Trusts(CertificateStoreFactory.HashFile(fileLock.Filepath))
                ? WinVerifyTrustResult.Success
                : WinVerifyTrustResult.SubjectNotTrusted;
        }
    }
}
