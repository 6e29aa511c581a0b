/*
 * Hosts the borderless main window and turns events from a ProgressEventController into screen
 * changes. State changes, progress, message boxes and exit signals arrive through OnEvent, and a
 * 16 ms timer calls the controller's InvokeAll and ticks the diagnose panel. A
 * StateChangedEventArgs picks which of three stacked panels is visible (policy, diagnose,
 * complete). User actions on the panels and the title bar are passed on to the App model. Exit
 * happens in two phases: ProcessExitStartEventArgs tells every control to react, and
 * ProcessExitEndEventArgs disposes the model, stops the timer and ends the application.
 */
using implement;
using SelviFen.Scripts.App.Controls;
using SelviFen.Scripts.App.Event;
using System;
using System.Windows.Forms;
using static implement.Log;
using static implement.Util;
using implement.Framework;

namespace SelviFen.Scripts.App
{
    public class AppForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Caption for every message box this form shows.
        /// </summary>
        private const string AppTitle = "AlraNo Diagnostic Tool";

        /// <summary>
        /// Model process
        /// </summary>
        private App _app;

        /// <summary>
        /// Source of every event handled in OnEvent; the subscription is made in Initialize.
        /// </summary>
        private readonly ProgressEventController _progressEventController;

        /// <summary>
        /// Update with timer
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Title bar
        /// </summary>
        private TitleBar _titleBar;

        /// <summary>
        /// Privacy policy panel
        /// </summary>
        private PrivacyPolicyPanel _privacyPolicyPanel;

        /// <summary>
        /// Diagnose panel
        /// </summary>
        private DiagnosePanel _diagnosePanel;

        /// <summary>
        /// Complete panel
        /// </summary>
        private CompletePanel _completePanel;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="app"></param>
        /// <param name="progressEventController"></param>
        public AppForm(App app, ProgressEventController progressEventController)
        {
            _app = app;
            _progressEventController = progressEventController;

            // The base size, colours and the Load handler are set first; Initialize then adds the
            // custom controls on top of that base form.
            InitializeComponent();

            Initialize();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        private void Initialize()
        {
            _timer.Tick += OnTimerEvent;
            // 16 ms gives about 62 ticks per second (1000 / 16 = 62.5).
            _timer.Interval = 16;
            // Starting the timer before the panels exist is fine, because a WinForms timer raises
            // Tick on the UI thread, which stays busy with this constructor until all panels are
            // created.
            _timer.Start();

            InitializeControls();
            // Subscribed only after the panels are created, since OnEvent calls into
            // _diagnosePanel and the other panels.
            _progressEventController.OnEvent += OnEvent;

            StartPosition = FormStartPosition.CenterScreen;
        }

        private void InitializeControls()
        {
            // Title bar
            _titleBar = new TitleBar();
            // The title bar's close button takes the same cancel path as the cancel buttons on the
            // panels.
            _titleBar.Location = new System.Drawing.Point(0, 0);
            _titleBar.Visible = true;
            _titleBar.onClickClose += OnProcessCancel;
            Controls.Add(_titleBar);

            _privacyPolicyPanel = new PrivacyPolicyPanel();
            // All three panels share the point (0, 64) and start hidden; each Display method shows
            // one of them and hides the other two.
            _privacyPolicyPanel.Location = new System.Drawing.Point(0, 64);
            _privacyPolicyPanel.Visible = false;
            _privacyPolicyPanel.onClickCancel += OnProcessCancel;
            _privacyPolicyPanel.onClickAgree += OnAgreePolicy;
            Controls.Add(_privacyPolicyPanel);

            _diagnosePanel = new DiagnosePanel();
            _diagnosePanel.Location = new System.Drawing.Point(0, 64);
            _diagnosePanel.Visible = false;
            _diagnosePanel.onClickCancel += OnProcessCancel;
            Controls.Add(_diagnosePanel);

            _completePanel = new CompletePanel();
            _completePanel.Location = new System.Drawing.Point(0, 64);
            _completePanel.Visible = false;
            // Opening the output folder also requests exit; see OnOpenOutputFolder.
            _completePanel.onClickOpenFolder += OnOpenOutputFolder;
            Controls.Add(_completePanel);


        }


        /// <summary>
        /// Execute process cancel.
        /// </summary>
        private void OnProcessCancel()
        {
            // Only Policy, Diagnose and Done react; in any other state a close or cancel click
            // does nothing.
            switch (_app.State)
            {
                case AppState.Policy:
                case AppState.Diagnose:
                    {
                        // The model is paused while the modal confirmation box is open and resumed
                        // after it closes, whichever button is chosen.
                        _app.Pause();

                        DialogResult result = MessageBoxEx.Show(this,
                            "The diagnostic process is still running. If you exit now, \r\nit will be stopped. Do you want to exit?",
                            AppTitle,
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1);

                        // Yes only asks the model to exit; the form itself is torn down later in
                        // OnProcessExitEnd.
                        if (result == DialogResult.Yes)
                        {
                            OnProcessExit();
                        }

                        _app.Resume();
                    }
                    break;

                // Once diagnosis is done, exit is requested without asking.
                case AppState.Done:
                    OnProcessExit();
                    break;
            }
        }

        #region Process
        /// <summary>
        /// Dispatches on the runtime type of the event arguments; the first matching branch wins,
        /// and types not listed here are ignored.
        /// </summary>
        private void OnEvent(object sender, EventArgs e)
        {
            if (e is StateChangedEventArgs stateArgs)
            {
                OnStateChanged(stateArgs);
            }
            else if (e is DiagProgressChangedArgs progressArgs)
            {
                // Progress values and progress states go straight to the diagnose panel, whether
                // or not it is currently visible.
                _diagnosePanel.OnPrgressChanged(progressArgs);
            }
            else if (e is DiagProgressStateArgs stateProgressArgs)
            {
                _diagnosePanel.OnPrgressState(stateProgressArgs);
            }
            else if (e is LogEventArgs logArgs)
            {
                // Reserved
            }
            else if (e is MessageBoxEventArgs messageBoxArgs)
            {
                // TopMost is turned off before the box is shown; after the user dismisses it, exit
                // is requested whatever the message or icon.
                TopMost = false;
                MessageBoxEx.Show(
                    this,
                    messageBoxArgs.Message,
                    AppTitle,
                    MessageBoxButtons.OK,
                    messageBoxArgs.Icon,
                    MessageBoxDefaultButton.Button1);
                OnProcessExit();
            }
            else if (e is ProcessExitStartEventArgs)
            {
                OnProcessExitStarted();
            }
            else if (e is ProcessExitEndEventArgs)
            {
                OnProcessExitEnd();
            }

        }
        #endregion Process


        #region UI
        private void AppForm_Load(object sender, EventArgs e)
        {
            // Load is raised before the form is first displayed, through the handler wired in
            // InitializeComponent.
            _app.OnLoad();
        }

        /// <summary>
        /// Agree policy and start diagnose.
        /// </summary>
        private void OnAgreePolicy()
        {
            // The panel switch is not made here; it happens only when a StateChangedEventArgs
            // reaches OnEvent.
            _app.AgreePolicy();
        }

        /// <summary>
        /// Exit request.
        /// </summary>
        private void OnProcessExit()
        {
            // Only asks the model to exit; the form is torn down only in OnProcessExitEnd.
            _app.ProcessExit();
        }

        /// <summary>
        /// Exit process started
        /// </summary>
        private void OnProcessExitStarted()
        {
            // Every control gets the exit notice before teardown.
            _titleBar.OnProcessExit();
            _privacyPolicyPanel.OnProcessExit();
            _diagnosePanel.OnProcessExit();
            _completePanel.OnProcessExit();
        }

        /// <summary>
        /// Open output folder
        /// </summary>
        private void OnOpenOutputFolder()
        {
            _app.OpenOutputFolder();
            OnProcessExit();
        }

        /// <summary>
        /// TimerEvent
        /// </summary>
        private void OnTimerEvent(object sender, EventArgs args)
        {
            // Runs on every tick; once OnProcessExitEnd stops the timer, neither call happens
            // again.
            _progressEventController.InvokeAll();
            _diagnosePanel.OnTimerEvent();
        }


        /// <summary>
        /// On state changed.
        /// </summary>
        /// <param name="args"></param>
        private void OnStateChanged(StateChangedEventArgs args)
        {
            // States other than Policy, Diagnose and Done leave the current panel as it is.
            switch (args.State)
            {
                case AppState.Policy:
                    DisplayPolicyView(args);
                    break;
                case AppState.Diagnose:
                    DisplayDiagnoseView(args);
                    break;
                case AppState.Done:
                    DisplayDoneView(args);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Display policy view.
        /// </summary>
        /// <param name="args"></param>
        private void DisplayPolicyView(StateChangedEventArgs args)
        {
            _privacyPolicyPanel.Visible = true;
            _diagnosePanel.Visible = false;
            _completePanel.Visible = false;
        }

        /// <summary>
        /// Display diagnos view.
        /// </summary>
        private void DisplayDiagnoseView(StateChangedEventArgs args)
        {
            _privacyPolicyPanel.Visible = false;
            _diagnosePanel.Visible = true;
            _completePanel.Visible = false;
        }

        /// <summary>
        /// Display done view.
        /// </summary>
        /// <param name="args"></param>
        private void DisplayDoneView(StateChangedEventArgs args)
        {
            _privacyPolicyPanel.Visible = false;
            _diagnosePanel.Visible = false;
            _completePanel.Visible = true;
            // Only a string Context is shown as the result; any other value, including null,
            // leaves the complete panel's text unchanged.
            if (args.Context is string message)
            {
                _completePanel.DisplayResult(message);
            }
        }
        #endregion UI


        private void pictureBox1_Click(object sender, EventArgs e)
        {
        }
        private void OnProcessExitEnd()
        {
            // The model is disposed and dropped first. The timer is then stopped so no further
            // ticks drain events or touch the panels. Only after that is the application ended.
            _app.Dispose();
            _app = null;
            _timer.Stop();
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a fixed 720x520 borderless client area on a near-black background, so closing goes
        /// through the TitleBar control; it also wires Load to AppForm_Load.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(6F,13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(20, 20, 20);
            ClientSize = new System.Drawing.Size(720, 520);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "AppForm";
            Text = "AlraNo Diag";
            Load += new System.EventHandler(AppForm_Load);
            ResumeLayout(false);
        }
    }
}
