// Stand-in for the agent framework's path redirection check results.
namespace Torritix.Client.Framework.Security
{
    public enum PathRedirectionReturn
    {
        NoError,
        RedirectedBySymbolicLink,
        NotOnLocalDrive
    }
}
