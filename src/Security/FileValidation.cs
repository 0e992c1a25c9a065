using System;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Security
{
    /// <summary>
    /// Authenticode validation of PE files against a certificate store.
    /// </summary>
    public static class FileValidation
    {

        /// <summary>
        /// Overrides return value to specified value.
        /// </summary>
        public static bool OverrideDebugMode { get; set; } = true;

        /// <summary>
        /// Return value for debug mode.
        /// </summary>
        public static bool DebugReturnValue { get; set; } = true;

        /// <summary>
        ///     Validates the <paramref name="fileLock" /> using the certificate store created from
        ///     <paramref name="certificateStoreSettings" />.  This will verify that the certificate
        ///     is trusted and has a chain of trust in that store.
        /// </summary>
        /// <param name="fileLock"><see cref="FileLock" /> to the PE file of which to validate</param>
        /// <param name="log"><see cref="ILog" /> to write to</param>
        /// <returns>True if the file is signed with a valid certificate, false otherwise</returns>
        public static bool ValidateFile(IFileLock fileLock, CertificateStoreSettings certificateStoreSettings, ILog log = null)
        {
            if (fileLock == null)
            {
                throw new ArgumentNullException(nameof(fileLock));
            }

            if(certificateStoreSettings == null)
            {
                throw new ArgumentNullException("certificateStoreSettings");
            }

            // The file has to be locked so it cannot be swapped between verification and use.
            if (!fileLock.Locked)
            {
                throw new ArgumentException("fileLock is not locked", nameof(fileLock));
            }

            // The store is disposed when validation ends, whether or not the file passes.
            using (var certificateStore = CertificateStoreFactoryWrapperFactory.Create(certificateStoreSettings))
            {
                var verifier = new PeAuthenticodeVerifier
                {
                    Constraints = new TrustedStoreConstraint(certificateStore)
                };
                // requireCertificateChain makes the check fail unless the signing certificate
                // chains within the given store. Any result other than Success returns false.
                if (verifier.Verify(fileLock, requireCertificateChain: true) == WinVerifyTrustResult.Success)
                {
                    log?.Info($"ValidateFile - File {fileLock.Filepath} was successfully validated");
                    return true;
                }

                log?.Error($"ValidateFile - File {fileLock.Filepath} is invalid");
                return false;
            }
        }
    }
}
