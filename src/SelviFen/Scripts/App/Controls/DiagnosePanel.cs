/*
 * Shows the run's progress and its current step. OnPrgressChanged sets a target and scales the
 * bar, and OnPrgressState sets the step text. OnTimerEvent, called on each tick, moves the bar
 * toward the target. Cancel raises onClickCancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelviFen.Scripts.App.Event;

namespace SelviFen.Scripts.App.Controls
{
    public class DiagnosePanel : AppControl
    {
        public event Action onClickCancel;

        private readonly ProgressBar _progressBar = new ProgressBar { Bounds = new Rectangle(40, 160, 640, 28) };
        private readonly Label _stateLabel;
        private int _targetProgress;

        public DiagnosePanel() : base(456)
        {
            AddLabel("Diagnosing...", new Rectangle(40, 100, 640, 28));
            Controls.Add(_progressBar);
            _stateLabel = AddLabel(string.Empty, new Rectangle(40, 200, 640, 28));
            AddButton("Cancel", new Rectangle(550, 380, 130, 40), () => onClickCancel?.Invoke());
        }

        public void OnPrgressChanged(DiagProgressChangedArgs args)
        {
            // Maximum is at least 1, so a reported total of 0 still gives a valid bar.
            _progressBar.Maximum = Math.Max(1, args.TotalProcessCount);
            // The target is clamped to 0..Maximum, so Value never leaves its range. For example,
            // count 12 of total 10 gives 10, and -3 gives 0.
            _targetProgress = Math.Max(0, Math.Min(args.ProcessCount, _progressBar.Maximum));
        }

        public void OnPrgressState(DiagProgressStateArgs args)
        {
            _stateLabel.Text = args.Desc;
        }

        /// <summary>
        /// Each tick moves the shown progress one step toward the last value reported.
        /// </summary>
        public void OnTimerEvent()
        {
            if (_progressBar.Value < _targetProgress)
            {
                _progressBar.Value++;
            }
            else if (_progressBar.Value > _targetProgress)
            {
                // The bar is not stepped down: a lower target is set at once.
                _progressBar.Value = _targetProgress;
            }
        }
    }
}
