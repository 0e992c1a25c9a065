// Stand-in for the agent framework's pipe security settings: takes the signing verifier, pipe
// ACL and caller validation rule but neither keeps nor applies them, as pipe ACLs and caller
// validation are Windows-only.
using System.IO.Pipes;
using Microsoft;
using Torritix.Client.Framework.Security;

namespace Torritix.RPC.Transport.Security
{
    public class PipeSecuritySettings : IPipeSecuritySettings
    {
        public PipeSecuritySettings(PeAuthenticodeVerifier signingVerifier, PipeSecurity pipeSecurity,
            NamedPipeTransportSecurity processValidationRuleType, ProcessContext validationContext)
        {
            Requires.NotNull(signingVerifier, nameof(signingVerifier));
            Requires.NotNull(validationContext, nameof(validationContext));
        }

        // The stand-in pipes apply no ACL, so there is no pipe security to build, on Windows or
        // elsewhere.
        public static PipeSecurity CreateElevatedPipeSecurity() => null;

        public static PipeSecurity CreateUnelevatedPipeSecurity() => null;
    }
}
