/*
 * Runs one DNSChecker per call on its own background thread and lets the caller await the result
 * without blocking. The worker stores its finished DNSCheckResult in a concurrent dictionary keyed
 * by a run id, while the calling side polls that dictionary every 100 ms. Between polls, the
 * calling side drains the shared logger queue into the onLog callback. When the result arrives it
 * is logged as JSON and returned; cancellation or any other exception on the calling side is
 * logged as an error and returns null.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SelviFen.Scripts.App;

namespace SelviFen.Scripts.Diagnose
{
    public class DNSCheckerRunner
    {
        private const int WaitDelayMs = 100;
        private Action<DNSCheckLog> _onLog;
        private int _id;    // increased once per domain run
        private readonly DNSCheckLogger _logger = new DNSCheckLogger();
        public DNSCheckLogger Logger { get { return _logger; } }

        private System.Collections.Concurrent.ConcurrentDictionary<int, DNSCheckResult> _results = new System.Collections.Concurrent.ConcurrentDictionary<int, DNSCheckResult>();

        public DNSCheckerRunner(Action<DNSCheckLog> onLog)
        {
            _onLog = onLog;
        }

        private void ProcessLog()
        {
            while (true)
            {
                if (_logger.Queue.TryDequeue(out DNSCheckLog log) == false)
                    break;

                _onLog?.Invoke(log);
            }
        }

        public async Task<DNSCheckResult> RunAsync(string domain, string pingData, int maxHops, int timoutMs, int[] port, int connectTimeoutMs, CancellationToken ts)
        {
            // The id is read before the increment, so the first run uses 0; it keys both the
            // result dictionary and the log entries.
            var currentId = _id;
            _id++;

            var thread    = new Thread(() => RunOnThread(currentId, domain, pingData, maxHops, timoutMs, port, connectTimeoutMs));
            try
            {
                // A background thread does not keep the process alive at exit while a check is
                // still running.
                thread.IsBackground = true;
                thread.Priority     = System.Threading.ThreadPriority.BelowNormal;
                thread.Start();

                // Loops until the worker has stored a result under this id. Cancelling ts makes
                // Task.Delay throw, which ends the wait through the catch below while the worker
                // thread keeps running.
                while (_results.ContainsKey(currentId) == false)
                {
                    if (thread.IsAlive == false)
                    {
                        _onLog.Invoke(new DNSCheckLog(currentId, DNSCheckLogLevel.WARN, $"Thread is not alive"));
                    }
                    await Task.Delay(WaitDelayMs, ts);
                    ProcessLog();
                }

                var result    = _results.TryGetValue(currentId, out var res) ? res : null;

                _onLog.Invoke(new DNSCheckLog(currentId, DNSCheckLogLevel.INFO, JsonConvert.SerializeObject(result)));
                // A last drain, so entries written just before the result was stored still reach
                // the callback.
                ProcessLog();

                return result;
            }
            catch (System.Exception e)
            {
                _onLog.Invoke(new DNSCheckLog(currentId, DNSCheckLogLevel.ERROR, e.ToString()));
                return null;
            }
        }

        private void RunOnThread(int threadId, string domain, string pingData, int maxHops, int pingTimeoutMs, int[] port, int connectTimeoutMs)
        {
            _logger.AppendInfo(threadId, "Start");
            try
            {
                Thread.Sleep(WaitDelayMs);
                var  task   = RunAsync(threadId, domain, pingData, maxHops, pingTimeoutMs, port, connectTimeoutMs); 
                _logger.AppendInfo(threadId, $"Wait for done");
                // Blocks this dedicated thread until the check completes; the awaited steps inside
                // resume on thread-pool threads, since a new Thread has no synchronization
                // context.
                task.Wait();

            }
            catch (System.Exception e)
            {
                _logger.AppendError(threadId, e.ToString());
            }
            _logger.AppendInfo(threadId, "Done");
        }

        /// <summary>
        /// Times the whole check and stores the result under threadId, which ends the polling loop
        /// in the public RunAsync. If the checker throws, a result holding only the error text and
        /// elapsed time is stored instead, so the waiting side still gets a result.
        /// </summary>
        private async Task RunAsync(int threadId, string domain, string pingData, int maxHops, int pingTimeoutMs, int[] port, int connectTimeoutMs)
        {
            var sw          = new Stopwatch();
            sw.Start();
            bool added      = false;
            
            try
            {
                DNSChecker checker = new DNSChecker(threadId, domain, pingData, maxHops, pingTimeoutMs, port, connectTimeoutMs, _logger);
                DNSCheckResult result = await checker.RunAsync();
                result.Duration = sw.ElapsedMilliseconds;
                
                added           = _results.TryAdd(threadId, result);
            }
            catch (System.Exception e)
            {
                if (added == false)
                {
                    _results.TryAdd(threadId, new DNSCheckResult(domain, port) { Error = e.ToString(), Duration = sw.ElapsedMilliseconds });    
                }
            }
            sw.Stop();
        }

        public bool IsAlive()
        {
            return true;
        }
    }
}
