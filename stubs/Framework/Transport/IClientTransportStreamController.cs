// Stand-in for the agent framework's client transport contract: connects to one server.
using System.Threading;
using System.Threading.Tasks;
using Microsoft;

namespace Torritix.RPC.Transport.Interfaces
{
    public interface IClientTransportStreamController : IDisposableObservable
    {
        string ServerIdentifier { get; }

        bool IsServerAvailable();

        /// <summary>
        /// Connects within <paramref name="timeout"/> milliseconds, or throws TimeoutException.
        /// </summary>
        Task<ConnectionInfo> ConnectAsync(CancellationToken cancellationToken, int timeout);
    }
}
