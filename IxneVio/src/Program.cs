using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using IxneVio.Properties;

namespace IxneVio
{
    internal static class Program
	{
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        [STAThread]
		static void Main(string[] args)
		{
            // The Global\ prefix makes the lock shared across all user sessions. WaitOne(0) tests
            // it without waiting.
            var mutex = new Mutex(false, @"Global\5e205b88-1b1d-4b51-885a-dd5d13ac0da6");
            if (!mutex.WaitOne(0))
            {
                MessageBox.Show("Installer is already running.", "GalrorenPlus");
                return;
            }

            try
            {
                Prepare();
            }
            finally
            {
                // Only the runtime check and install are held under the lock. Unpacking and
                // starting the installer happen after it is released.
                mutex.ReleaseMutex();
            }

            // A new random folder per run keeps repeated launches from writing to the same file.
            // Because the started installer keeps the file in use, deletion is left until the next
            // restart.
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "GalrorenPlusInstaller.exe");
            File.WriteAllBytes(path, Resources.GalrorenPlusInstaller);
            MoveFileEx(path, null, MoveFileFlags.DelayUntilReboot);
            MoveFileEx(dir, null, MoveFileFlags.DelayUntilReboot);
            Process.Start(path, string.Join(" ", args));
        }

        static void Prepare()
        {
            if (RuntimeExists())
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the window closes, whether the install succeeded or failed. The product
            // installer is started either way.
            Application.Run(new MainForm());
        }

        public static bool RuntimeExists()
        {
            // Only the default Program Files location is checked. A runtime installed elsewhere
            // counts as missing.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
            if (!File.Exists(path))
                return false;

            var p = Process.Start(new ProcessStartInfo(path, "--list-runtimes") { RedirectStandardOutput = true, CreateNoWindow = true, UseShellExecute = false });
            var output = p.StandardOutput.ReadToEnd();
            // Any 8.x Windows Desktop runtime line matches, such as "Microsoft.WindowsDesktop.App
            // 8.0.x [folder]".
            return output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Any(x => x.StartsWith("Microsoft.WindowsDesktop.App 8."));
        }

        public enum MoveFileFlags
        {
            DelayUntilReboot = 0x00000004
        }
    }
}
