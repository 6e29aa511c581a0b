/*
 * Holds one log entry from a DNS check: the run id, its severity level and the message text.
 */
using SelviFen.Scripts.App;

namespace SelviFen.Scripts.Diagnose
{
    public struct DNSCheckLog
    {
        public int             ThreadId;
        public DNSCheckLogLevel LogLevel;
        public string          Message;

        public DNSCheckLog(int threadId, DNSCheckLogLevel logLevel, string message)
        {
            ThreadId            = threadId;
            LogLevel            = logLevel;
            Message             = message;
        }
    }
}
