// Stand-in for the agent framework's log message levels.
namespace Torritix.Client.Framework.Common
{
    public enum LogMsgType
    {
        DEBUG,
        DEBUGX8X8,
        ERROR,
        WARNING,
        CRITICAL,
        VERBOSE
    }
}
