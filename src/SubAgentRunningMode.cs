namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Sub agents could run in multiple moded, this provides the running mode of a sub agent
    /// </summary>
    public enum SubAgentRunningMode
    {
        /// <summary>
        /// service mode
        /// </summary>
        ServiceMode,
        /// <summary>
        /// elevated user mode
        /// </summary>
        ElevatedUserMode,
        /// <summary>
        /// un elevated user mode
        /// </summary>
        UnElevatedUserMode,
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown
    }
}
