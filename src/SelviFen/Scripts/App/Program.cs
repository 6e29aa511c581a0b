using System;
using System.IO;
using System.Windows.Forms;
using SelviFen.Scripts.App.Diag.Setting;
using SelviFen.Scripts.App.Event;

namespace SelviFen.Scripts.App
{
    public static class Program
    {
        /// <summary>
        /// The tool is run in the game's installation folder, where SelviFen.exe lies. Its results
        /// go to a folder under the user's temp folder, one output folder a run, named for its date
        /// and time.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var setting = new DiagSetting(Path.Combine(Path.GetTempPath(), "SelviFen"),
                DateTime.Now.ToString("yyyyMMdd_HHmmss"), Application.StartupPath);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var progressEventController = new ProgressEventController();
            var app = new App(setting, progressEventController);
            // AppForm disposes App when the exit has ended.
            Application.Run(new AppForm(app, progressEventController));
        }
    }
}
