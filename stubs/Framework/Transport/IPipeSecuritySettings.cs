// Stand-in for the agent framework's pipe security settings contract (no members are used).
namespace Torritix.RPC.Transport
{
    public interface IPipeSecuritySettings
    {
    }
}
