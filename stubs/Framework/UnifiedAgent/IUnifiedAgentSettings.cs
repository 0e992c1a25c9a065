// Stand-in for the unified agent's settings contract.
namespace Torritix.UnifiedAgent.Common
{
    public interface IUnifiedAgentSettings
    {
        string CertificateStoreName { get; }

        string ElevatedPipeName { get; }

        string UnelevatedPipeName { get; }

        string DTHRegistryPath { get; }
    }
}
