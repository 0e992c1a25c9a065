// Stand-in for the agent framework's pipe caller-validation rule types.
namespace Torritix.RPC.Transport.Security
{
    public enum NamedPipeTransportSecurity
    {
        ElevatedClientElevatedServer,
        UntrustedClientRequired
    }
}
