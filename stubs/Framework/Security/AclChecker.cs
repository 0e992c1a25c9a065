// Stand-in for the agent framework's ACL checks: reads Unix mode bits, where a group or other
// write bit is write access for unprivileged users. Unix modes do not exist on Windows, where
// these throw.
using System.IO;
using Microsoft;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security
{
    public class AclChecker
    {
        private const UnixFileMode UnprivilegedWrite = UnixFileMode.GroupWrite | UnixFileMode.OtherWrite;

        public bool ContainsUnprivilegedWriteAccess(DirectoryInfo directory)
        {
            Requires.NotNull(directory, nameof(directory));
            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException($"Directory '{directory.FullName}' does not exist.");
            }

            return (directory.UnixFileMode & UnprivilegedWrite) != 0;
        }

        public bool ContainsUnprivilegedWriteAccess(IFileLock fileLock)
        {
            Requires.NotNull(fileLock, nameof(fileLock));
            return (File.GetUnixFileMode(fileLock.Filepath) & UnprivilegedWrite) != 0;
        }
    }
}
