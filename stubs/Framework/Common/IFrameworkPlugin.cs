// Stand-in for the agent framework's plugin contract: what the host calls to start and stop a plugin.
namespace Torritix.Client.Framework.Common
{
    public interface IFrameworkPlugin
    {
        void OnStartPlugin();

        void OnStopPlugin();
    }
}
