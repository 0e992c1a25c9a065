// Stand-in for the agent framework's file trust results.
namespace Torritix.Client.Framework.Security
{
    public enum WinVerifyTrustResult
    {
        Success,
        /// <summary>The file's hash is not in the trusted store.</summary>
        SubjectNotTrusted,
        /// <summary>No trusted store to check against.</summary>
        NoTrustedStore
    }
}
