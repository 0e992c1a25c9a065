using System.Security.Principal;

namespace Torritix.UnifiedAgent.RemotePlugin.Interfaces
{
    /// <summary>
    /// The agent process that is calling a published plugin through its proxy.
    /// </summary>
    public interface ICallerContext
    {
        WindowsIdentity Identity { get; }
    }
}
