/*
 * Event argument types that carry App's state changes, progress, step text, log lines, message box
 * requests and the start and end of exit to the window. Each is read-only after construction, and
 * the two exit types carry no data: their type alone marks the moment.
 */
using System;
using System.Windows.Forms;

namespace SelviFen.Scripts.App.Event
{
    public class StateChangedEventArgs : EventArgs
    {
        public AppState State { get; }
        public object Context { get; }

        public StateChangedEventArgs(AppState state, object context)
        {
            State = state;
            Context = context;
        }
    }

    public class DiagProgressChangedArgs : EventArgs
    {
        /// <summary>
        /// DiagnosePanel uses ProcessCount as the bar's target out of TotalProcessCount and clamps
        /// both, so out-of-range values still show.
        /// </summary>
        public int ProcessCount { get; }
        public int TotalProcessCount { get; }

        public DiagProgressChangedArgs(int processCount, int totalProcessCount)
        {
            ProcessCount = processCount;
            TotalProcessCount = totalProcessCount;
        }
    }

    public class DiagProgressStateArgs : EventArgs
    {
        public string Desc { get; }

        public DiagProgressStateArgs(string desc)
        {
            Desc = desc;
        }
    }

    public class LogEventArgs : EventArgs
    {
        public string Log { get; }

        public LogEventArgs(string log)
        {
            Log = log;
        }
    }

    public class MessageBoxEventArgs : EventArgs
    {
        public string Message { get; }
        public MessageBoxIcon Icon { get; }

        public MessageBoxEventArgs(string message, MessageBoxIcon icon)
        {
            Message = message;
            Icon = icon;
        }
    }

    public class ProcessExitStartEventArgs : EventArgs
    {
    }

    public class ProcessExitEndEventArgs : EventArgs
    {
    }
}
