// Stand-in for the agent framework's file lock: holds the file open for reading until disposed.
// It shares reads only; Windows enforces that, while on Unix .NET's lock is advisory and does not
// keep other writers out.
using System;
using System.IO;
using Microsoft;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security
{
    public class FileLock : IFileLock, IDisposable
    {
        private FileStream _Stream;

        public FileLock(string path)
        {
            Requires.NotNullOrEmpty(path, nameof(path));
            _Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Filepath = path;
        }

        public string Filepath { get; }

        public bool Locked => _Stream != null;

        public void Dispose()
        {
            _Stream?.Dispose();
            _Stream = null;
        }
    }
}
