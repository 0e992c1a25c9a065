// Stand-in for the agent framework's path check results.
namespace Torritix.Client.Framework.Security
{
    public enum PathCheckErrorCodes
    {
        NoError,
        EmptyPath,
        InvalidCharacters,
        NotRooted,
        NotNormalized,
        FileNotFound
    }
}
