// Stand-in for the agent framework's log settings section.
namespace Torritix.Client.Framework.Common
{
    public class LogSettings
    {
        public bool EnableRPCLogs { get; set; }
    }
}
