/*
 * Collects DNS check log entries from any thread in a concurrent queue, tagging each with a level;
 * DNSCheckerRunner drains the queue into its callback.
 */
using System.Collections.Concurrent;
using SelviFen.Scripts.App;

namespace SelviFen.Scripts.Diagnose
{
    public class DNSCheckLogger
    {
        public readonly ConcurrentQueue<DNSCheckLog> Queue = new ConcurrentQueue<DNSCheckLog>();

        public void AppendInfo(int threadId, string message)
        {
            Queue.Enqueue(new DNSCheckLog(threadId, DNSCheckLogLevel.INFO, message));
        }

        public void AppendWarning(int threadId, string message)
        {
            Queue.Enqueue(new DNSCheckLog(threadId, DNSCheckLogLevel.WARN, message));
        }

        public void AppendError(int threadId, string message)
        {
            Queue.Enqueue(new DNSCheckLog(threadId, DNSCheckLogLevel.ERROR, message));
        }
    }
}
