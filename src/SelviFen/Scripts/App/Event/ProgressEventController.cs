using System;
using System.Collections.Concurrent;

namespace SelviFen.Scripts.App.Event
{
    /// <summary>
    /// Carries App's events to the window: any thread queues them, and the window raises them in
    /// order on its own thread.
    /// </summary>
    public class ProgressEventController
    {
        private readonly ConcurrentQueue<EventArgs> _queue = new ConcurrentQueue<EventArgs>();

        public event EventHandler OnEvent;

        public void Enqueue(EventArgs args)
        {
            _queue.Enqueue(args);
        }

        /// <summary>
        /// Raises OnEvent for each queued EventArgs, in the order they were queued.
        /// </summary>
        public void InvokeAll()
        {
            while (_queue.TryDequeue(out var args))
            {
                OnEvent?.Invoke(this, args);
            }
        }
    }
}
