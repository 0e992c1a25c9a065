namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    ///     Definitation of logger mode
    /// </summary>
    public enum LogMode
    {
        /// <summary>
        /// Debug turns on full pipe tracing in PipeTransportFactories.
        /// </summary>
        Debug,
        Release
    }
}
