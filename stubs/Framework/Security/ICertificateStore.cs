// Stand-in for the agent framework's certificate store contract.
using System;

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface ICertificateStore : IDisposable
    {
    }
}
