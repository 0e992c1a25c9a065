// Stand-in for the agent framework's file lock contract: a file held open while it is checked.
namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface IFileLock
    {
        string Filepath { get; }

        bool Locked { get; }
    }
}
