using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxneVio.Properties;

namespace IxneVio
{
    /// <summary>
    /// An empty designer category stops Visual Studio from opening this class in the form designer.
    /// </summary>
    [DesignerCategory("")]
    class MainForm : Form
	{
        const string installUrl = @"https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";

        public MainForm()
        {
            Text = "GalrorenPlus";
            Icon = Resources.icon;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(ScaleX(284), ScaleY(260));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            Install();

            Controls.Add(new Label { Text = "Installing .NET Runtime...", Top = ScaleY(20), Left = ScaleX(20), Width = ScaleX(250), Height = ScaleY(23) });
        }

        async void Install()
        {
            // Until this first await, the method runs inside the constructor. Yielding lets the
            // constructor add the label and lets Application.Run show the window before the
            // download starts.
            await Task.Yield(); // let the form draw first

            try
            {
                var http = new HttpClient();
                var bytes = await http.GetByteArrayAsync(installUrl);
                var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "windowsdesktop-runtime-8.0.exe");
                File.WriteAllBytes(path, bytes);
                // With no target name, the file is deleted at the next restart. The folder is
                // queued after it because a folder can only be removed once it is empty.
                Program.MoveFileEx(path, null, Program.MoveFileFlags.DelayUntilReboot);
                Program.MoveFileEx(dir, null, Program.MoveFileFlags.DelayUntilReboot);
                var runtimeInstall = Process.Start(new ProcessStartInfo(path, "/install /quiet /norestart") { CreateNoWindow = true, UseShellExecute = false });
                // The installer's exit code is not read. Success is judged only by listing the
                // runtimes again.
                await Task.Run(() => runtimeInstall.WaitForExit());
                if (!Program.RuntimeExists())
                    throw new Exception(".NET Runtime installation failed");
            }
            catch (Exception ex)
            {
                var textbox = new TextBox { Text = "Installation failed\r\nPlease contact support@vendor.example\r\nError: " + ex.GetBaseException().Message, ReadOnly = true, Top = ScaleY(130), Left = ScaleX(10), Width = ScaleX(265), Height = ScaleY(90), Multiline = true, BackColor = Color.White };
                Controls.Add(textbox);
                EventLog.WriteEntry("Application", ex.ToString());
                // On failure the window stays open with the message. It closes only when the user
                // closes it.
                return;
            } 
            Close();
        }

        /// <summary>
        /// Converts layout sizes based on a 7x15 font cell to the current font. For example, with a
        /// cell height of 30, ScaleY(20) gives 40.
        /// </summary>
        int ScaleY(int y) => (int)Math.Round(CurrentAutoScaleDimensions.Height / 15f * y);
        int ScaleX(int x) => (int)Math.Round(CurrentAutoScaleDimensions.Width / 7f * x);
    }
}
