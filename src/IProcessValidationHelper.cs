using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{

    /// <summary>
    /// Provides method for process execution validation
    /// </summary>
    public interface IProcessValidationHelper
    {
        /// <summary>
        /// Checks file path validity
        /// </summary> 
        /// <returns>returns <see cref="bool"/> for validity</returns>
        bool IsValidFilePath(string filePath, PathCheckOption checkOption = PathCheckOption.Default);
         
        /// <summary>
        /// Checks the file ACL &amp; certs validity
        /// </summary>
        /// <param name="fileLock">acl check options</param>
        /// <param name="certificateStoreSettings">cert store settings</param>
        /// <returns>returns <see cref="bool"/> for validity</returns>
        bool AreACLsAndCertsValid(FileLock fileLock, CertificateStoreSettings certificateStoreSettings);
    }
}
