// Stand-in for the agent framework's logging contract.
using System;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Info(string message);

        void Trace(string message);

        void Trace(Exception exception);

        void Trace(Exception exception, string message);

        void Verbose(string message);

        void Debug(string message);

        void Debug(Exception exception, string message);

        void Warning(string message);

        void Warning(Exception exception, string message);

        void Error(string message);

        void Error(Exception exception);

        void Error(Exception exception, string message);

        void Error(string message, Exception exception);

        void Write(LogMsgType type, string message);
    }
}
