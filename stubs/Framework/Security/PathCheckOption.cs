// Stand-in for the agent framework's path check options.
namespace Torritix.Client.Framework.Security
{
    public enum PathCheckOption
    {
        /// <summary>Every check, including that the path is already in normal form.</summary>
        Default,

        /// <summary>Only the basic checks: valid characters, rooted, an existing file.</summary>
        None
    }
}
