/*
 * Validates a file path and the agent executable in a file lock before use. Path validation runs
 * first, followed by redirection detection; then the ACLs of the folder and file are checked,
 * along with the file's signature against a certificate store. Each method logs the reason and
 * returns false at the first failed check. The constructor routes redirection tracing through a
 * TraceSource whose only listener forwards to the supplied log, so all diagnostics end up in one
 * logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.UnifiedAgent.RemotePlugin.Common.Security;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Implementation of the <see cref="IProcessValidationHelper"/>.
    /// </summary>
    public class ProcessValidationHelper : IProcessValidationHelper
    {
        private readonly ILog _log;
        /// <summary>
        /// Passed to every CheckPathRedirection call so its trace output reaches _log.
        /// </summary>
        private readonly TraceSource _redirectionTraceSource;

        /// <summary>
        /// Creates the <see cref="ProcessValidationHelper"/> instance.
        /// </summary>
        /// <param name="log">Logger to use.</param>
        public ProcessValidationHelper(ILog log)
        {
            Requires.NotNull(log, nameof(log));

            _log = log;
            // SourceLevels.All lets every trace level through. Clearing the listeners removes the
            // default listener, so output goes only to the CustomTraceListener.
            _redirectionTraceSource = new TraceSource("DTHRedirectionTrace", SourceLevels.All);
            _redirectionTraceSource.Listeners.Clear();
            _redirectionTraceSource.Listeners.Add(new CustomTraceListener(_log));
        }

        /// <inheritdoc cref="IProcessValidationHelper.IsValidFilePath"/>
        public bool IsValidFilePath(string filePath, PathCheckOption checkOption = PathCheckOption.None)
        {
            // This check sits outside the try, so a null or empty path throws to the caller
            // instead of returning false.
            Requires.NotNullOrEmpty(filePath, nameof(filePath));

            try
            {
                var pathCheckingErrors = PathHelper.ValidateFilePath(filePath, checkOption);
                if (pathCheckingErrors != PathCheckErrorCodes.NoError)
                {
                    _log.Error($"{nameof(ProcessValidationHelper)} - {filePath} is not a valid path. Received the following error code during path " +
                               $"validation: {pathCheckingErrors}");
                    return false;
                }

                // The first redirection pass checks platform, path and handle redirection; any
                // result other than NoError rejects the path.
                var redirectionCheckOption =
                    RedirectionCheckOption.PlatformCheck | RedirectionCheckOption.PathCheck | RedirectionCheckOption.HandleCheck;
                var redirectionResult = PathHelper.CheckPathRedirection(filePath, null, redirectionCheckOption, _redirectionTraceSource);

                if (redirectionResult != PathRedirectionReturn.NoError)
                {
                    _log.Error($"{nameof(ProcessValidationHelper)} - {filePath} is not a valid path. Detected redirection along the path. Received " +
                               $"the following return code: {redirectionResult}.");
                    return false;
                }

                redirectionCheckOption = RedirectionCheckOption.LocalDriveCheck |
                                         RedirectionCheckOption.PathCheck |
                                         RedirectionCheckOption.HandleCheck;

                PathHelper.CheckPathRedirection(filePath, null, redirectionCheckOption, _redirectionTraceSource);
            }
            catch (Exception ex)
            {
                // Any exception from the validation or redirection checks is logged and turned
                // into false.
                _log?.Error(ex, $"{nameof(ProcessValidationHelper)} - Exception occurred while validating the path {filePath}");
                return false;
            }

            return true;
        }

        /// <inheritdoc cref="IProcessValidationHelper.AreACLsAndCertsValid"/>
        public bool AreACLsAndCertsValid(FileLock fileLock, CertificateStoreSettings certificateStoreSettings)
        {
            // Checks run from the containing folder, to the file, to its signature; the first
            // failure returns false, and later checks are skipped.
            var aclChecker = new AclChecker();

            // The directory comes from the lock's file path, so a path with no directory part
            // makes GetDirectoryName return null or empty before the ACL check.
            if (aclChecker.ContainsUnprivilegedWriteAccess(new DirectoryInfo(Path.GetDirectoryName(fileLock.Filepath))))
            {
                _log.Error($"{nameof(ProcessValidationHelper)} - Agent executing folder {Path.GetDirectoryName(fileLock.Filepath)} " +
                           "is not protected with the appropriate ACLs");
                return false;
            }

            if (aclChecker.ContainsUnprivilegedWriteAccess(fileLock))
            {
                _log.Error($"{nameof(ProcessValidationHelper)} - Agent executable path at {fileLock.Filepath} is not " +
                           "protected with the appropriate ACLs");
                return false;
            }

            // This method has no try block, so an exception from any of the three checks reaches
            // the caller.
            if (!FileValidation.ValidateFile(fileLock, certificateStoreSettings, _log))
            {
                _log.Error($"{nameof(ProcessValidationHelper)} - Agent executable at {fileLock.Filepath} is not trusted.");
                return false;
            }

            return true;
        }
    }
}
