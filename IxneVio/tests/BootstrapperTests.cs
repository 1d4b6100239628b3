using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxneVio;
using Xunit;

// One class, so its tests run one at a time: RuntimeExists reads the working folder.
public class BootstrapperTests
{
    static readonly string here = AppDomain.CurrentDomain.BaseDirectory;

    // Under Mono, RuntimeExists looks for dotnet/dotnet.exe under the working folder.
    static string FolderWithRuntimes(params string[] runtimes)
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "dotnet"));
        File.Copy(Path.Combine(here, "dotnet", "dotnet.exe"), Path.Combine(dir, "dotnet", "dotnet.exe"));
        foreach (string runtime in runtimes)
            Directory.CreateDirectory(Path.Combine(dir, "dotnet", "shared", runtime));
        return dir;
    }

    [Fact]
    public void RuntimeExistsOnlyWithAWindowsDesktop8Runtime()
    {
        string old = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = FolderWithRuntimes("Microsoft.NETCore.App/8.0.11", "Microsoft.WindowsDesktop.App/8.0.11");
            Assert.True(Program.RuntimeExists());
            Environment.CurrentDirectory = FolderWithRuntimes("Microsoft.NETCore.App/8.0.11", "Microsoft.WindowsDesktop.App/9.0.0");
            Assert.False(Program.RuntimeExists());
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Assert.False(Program.RuntimeExists());
        }
        finally
        {
            Environment.CurrentDirectory = old;
        }
    }

    [Fact]
    public void WithTheRuntimeTheInstallerStartsWithTheArgumentsAndNoWindow()
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(here, "IxneVio.exe")}\" /quiet /log")
        {
            WorkingDirectory = FolderWithRuntimes("Microsoft.WindowsDesktop.App/8.0.11"),
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        // Without a display, opening a window would fail and the installer would not start.
        start.EnvironmentVariables.Remove("DISPLAY");

        string output;
        using (var program = Process.Start(start))
        {
            output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);
        }

        Assert.Contains("GalrorenPlusInstaller started with: /quiet /log", output);
        var queued = System.Text.RegularExpressions.Regex.Match(output, @"Queued for deletion at restart: (.+)/GalrorenPlusInstaller\.exe\n");
        Assert.True(queued.Success, output);
        Assert.Contains("Queued for deletion at restart: " + queued.Groups[1].Value + "\n", output);
    }

    [Fact]
    public void WithoutNetworkTheFormShowsTheFailureAndStaysOpen()
    {
        string label = null, failure = null;
        bool stayedOpen = false;
        var thread = new Thread(() =>
        {
            var form = new MainForm();
            var waited = Stopwatch.StartNew();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                TextBox box = form.Controls.OfType<TextBox>().FirstOrDefault();
                if (failure == null && box != null)
                {
                    failure = box.Text;
                    waited.Restart();
                }
                else if (waited.Elapsed > TimeSpan.FromSeconds(failure == null ? 60 : 1))
                {
                    stayedOpen = form.Visible;
                    label = form.Controls.OfType<Label>().Single().Text;
                    form.Close();
                }
            };
            timer.Start();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        Assert.Equal("Installing .NET Runtime...", label);
        Assert.StartsWith("Installation failed\r\n", failure);
        Assert.Contains("Error: ", failure);
        Assert.True(stayedOpen);
    }
}
