// Stand-in for the agent framework's "server not available" transport exception. The stand-in
// PipeClient reports a missing server as TimeoutException, as NamedPipeClientStream does.
using System;

namespace Torritix.RPC.Transport.Exceptions
{
    public class ServerNotAvailableException : Exception
    {
    }
}
