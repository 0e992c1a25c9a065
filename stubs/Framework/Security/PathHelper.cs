// Stand-in for the agent framework's path checks: validates a file path and looks for symbolic
// links and network drives along it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft;

namespace Torritix.Client.Framework.Security
{
    public static class PathHelper
    {
        public static PathCheckErrorCodes ValidateFilePath(string path, PathCheckOption checkOption)
        {
            if (string.IsNullOrEmpty(path))
            {
                return PathCheckErrorCodes.EmptyPath;
            }

            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return PathCheckErrorCodes.InvalidCharacters;
            }

            if (!Path.IsPathFullyQualified(path))
            {
                return PathCheckErrorCodes.NotRooted;
            }

            // "." or ".." segments, repeated or trailing separators.
            if (checkOption == PathCheckOption.Default && Path.GetFullPath(path) != path)
            {
                return PathCheckErrorCodes.NotNormalized;
            }

            return File.Exists(path) ? PathCheckErrorCodes.NoError : PathCheckErrorCodes.FileNotFound;
        }

        /// <param name="handle">Callers pass null; it is not read.</param>
        public static PathRedirectionReturn CheckPathRedirection(string path, object handle,
            RedirectionCheckOption checkOption, TraceSource traceSource)
        {
            Requires.NotNullOrEmpty(path, nameof(path));
            string fullPath = Path.GetFullPath(path);

            if ((checkOption & (RedirectionCheckOption.PathCheck | RedirectionCheckOption.HandleCheck)) != 0)
            {
                // Every prefix of the path, from the root to the file itself.
                for (string current = fullPath; current != null; current = Path.GetDirectoryName(current))
                {
                    string target = new FileInfo(current).LinkTarget;
                    if (target != null)
                    {
                        traceSource?.TraceEvent(TraceEventType.Warning, 0,
                            $"Path '{path}' is redirected: '{current}' is a symbolic link to '{target}'.");
                        return PathRedirectionReturn.RedirectedBySymbolicLink;
                    }
                }
            }

            if ((checkOption & RedirectionCheckOption.LocalDriveCheck) != 0)
            {
                DriveInfo drive = DriveInfo.GetDrives()
                    .Where(d => fullPath.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length)
                    .FirstOrDefault();
                if (drive?.DriveType == DriveType.Network)
                {
                    traceSource?.TraceEvent(TraceEventType.Warning, 0,
                        $"Path '{path}' is on the network drive '{drive.Name}'.");
                    return PathRedirectionReturn.NotOnLocalDrive;
                }
            }

            return PathRedirectionReturn.NoError;
        }
    }
}
