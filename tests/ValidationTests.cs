/*
 * Exercises ProcessValidationHelper and FileValidation against real files guarded by Unix file
 * modes. Each test gets its own temporary folder and a fresh certificate store name. Files start
 * with a mode that denies group and other write. Each test then trusts a file in the store or
 * widens one mode and checks that the result flips.
 */
using System;
using System.IO;
using Torritix.Client.Framework.Security;
using Torritix.UnifiedAgent.RemotePlugin.Common.Security;
using Xunit;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Tests
{
    public class ValidationTests : IDisposable
    {
        /// <summary>
        /// rwxr-xr-x: only the owner may write, which is the state these tests treat as protected.
        /// </summary>
        private const UnixFileMode Protected = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, deleted
        /// with its contents in Dispose.
        /// </summary>
        private readonly string _Folder = Directory.CreateTempSubdirectory("validation").FullName;
        /// <summary>
        /// A unique name keeps files trusted in one test out of the store that another test reads.
        /// </summary>
        private readonly string _StoreName = Guid.NewGuid().ToString();
        private readonly ProcessValidationHelper _Helper = new ProcessValidationHelper(new TestLog());

        public ValidationTests()
        {
            File.SetUnixFileMode(_Folder, Protected);
        }

        public void Dispose() => Directory.Delete(_Folder, true);

        private string NewFile(string name)
        {
            var path = Path.Combine(_Folder, name);
            File.WriteAllText(path, name);
            File.SetUnixFileMode(path, Protected);
            return path;
        }

        [Fact]
        public void IsValidFilePathAcceptsOnlyExistingRootedFilesReachedWithoutLinks()
        {
            var file = NewFile("agent");
            var link = Path.Combine(_Folder, "link");
            // The link points back at the folder itself, so link/agent reaches the same real file
            // and only the link in the path can explain the rejection.
            Directory.CreateSymbolicLink(link, _Folder);

            Assert.True(_Helper.IsValidFilePath(file));
            Assert.False(_Helper.IsValidFilePath(Path.Combine(_Folder, "missing")));
            Assert.False(_Helper.IsValidFilePath("agent"));
            Assert.False(_Helper.IsValidFilePath(Path.Combine(link, "agent")));
        }

        [Fact]
        public void AreACLsAndCertsValidNeedsAProtectedFolderAndFileAndATrustedFile()
        {
            var file = NewFile("agent");
            var settings = new CertificateStoreSettings(_StoreName);
            using var fileLock = new FileLock(file);

            Assert.False(_Helper.AreACLsAndCertsValid(fileLock, settings));
            CertificateStoreFactory.AddTrustedFile(_StoreName, file);
            Assert.True(_Helper.AreACLsAndCertsValid(fileLock, settings));

            // One write bit is widened at a time and the other is restored first, so each false
            // result comes from that single bit.
            File.SetUnixFileMode(file, Protected | UnixFileMode.OtherWrite);
            Assert.False(_Helper.AreACLsAndCertsValid(fileLock, settings));
            File.SetUnixFileMode(file, Protected);
            File.SetUnixFileMode(_Folder, Protected | UnixFileMode.GroupWrite);
            Assert.False(_Helper.AreACLsAndCertsValid(fileLock, settings));
        }

        [Fact]
        public void ValidateFileRefusesAFileLockThatIsNotLocked()
        {
            var fileLock = new FileLock(NewFile("agent"));
            CertificateStoreFactory.AddTrustedFile(_StoreName, fileLock.Filepath);
            // Disposed before the call, so the lock no longer holds the file even though its path
            // is still trusted.
            fileLock.Dispose();

            Assert.Throws<ArgumentException>(() => FileValidation.ValidateFile(fileLock, new CertificateStoreSettings(_StoreName)));
        }

        [Fact]
        public void CertificateStoreFactoryWrapperFactoryHandsOutTheInjectedStore()
        {
            using var fileLock = new FileLock(NewFile("agent"));
            var settings = new CertificateStoreSettings(_StoreName);
            CertificateStoreFactory.AddTrustedFile("injected" + _StoreName, fileLock.Filepath);

            // The file is trusted only in the injected store, not in the store named by settings,
            // so true shows that the injected factory was used.
            CertificateStoreFactoryWrapperFactory.X509StoreFactory = CertificateStoreFactory.Create(new CertificateStoreSettings("injected" + _StoreName));
            try
            {
                Assert.True(FileValidation.ValidateFile(fileLock, settings));
            }
            finally
            {
                // The factory is static, so it is reset in finally to keep it from leaking into
                // other tests.
                CertificateStoreFactoryWrapperFactory.X509StoreFactory = null;
            }
            Assert.False(FileValidation.ValidateFile(fileLock, settings));
        }
    }
}
