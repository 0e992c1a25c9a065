// Stand-in for the agent framework's choice of how registry reads handle failures.
namespace Torritix.Client.Framework.Common
{
    public enum ExceptionCheckBehavior
    {
        /// <summary>
        /// A missing key or a failed read is logged as a trace and the read returns null.
        /// </summary>
        LogTraceAndSuppress
    }
}
