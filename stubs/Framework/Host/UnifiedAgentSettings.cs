// Stand-in for the unified agent's settings: plain settable values.
using Torritix.UnifiedAgent.Common;

namespace Torritix.Client.Framework.Host
{
    public class UnifiedAgentSettings : IUnifiedAgentSettings
    {
        public string CertificateStoreName { get; set; }

        public string ElevatedPipeName { get; set; }

        public string UnelevatedPipeName { get; set; }

        public string DTHRegistryPath { get; set; }
    }
}
