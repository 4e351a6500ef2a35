using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WinTop.Tests
{
    /// <summary>The X display the tests run on, seen and driven through the X tools.</summary>
    internal static class Desktop
    {
        public static string Run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>Runs this thread's message loop until done holds or the time is up.</summary>
        public static bool Pump(Func<bool> done, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static void Focus(IntPtr window)
        {
            Run("xdotool", "windowfocus --sync " + window.ToInt64());
        }

        public static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }

        public static BorderOverlay[] Overlays()
        {
            return Application.OpenForms.OfType<BorderOverlay>().ToArray();
        }

        /// <summary>Starts WinTop.exe with settings and tasks of its own.</summary>
        public static Process StartProgram()
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(SettingsForm).Assembly.Location + "\"")
            {
                UseShellExecute = false
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = data;
            info.EnvironmentVariables["XDG_DATA_HOME"] = data;
            return Process.Start(info);
        }

        public static bool SettingsWindowExists()
        {
            return Run("xwininfo", "-root -children").Contains("\"XZ窗口置顶\"");
        }
    }

    /// <summary>Another program's window: an xlogo with a title of its own.</summary>
    internal sealed class Logo : IDisposable
    {
        private readonly Process _process;

        public Logo()
        {
            string title = "logo-" + Guid.NewGuid().ToString("N");
            _process = Process.Start("xlogo", "-title " + title + " -geometry 200x150+100+100");
            Window = new IntPtr(long.Parse(Desktop.Run("xdotool", "search --sync --name ^" + title + "$").Trim()));
        }

        public IntPtr Window { get; private set; }

        public bool Above
        {
            get { return Desktop.Run("xprop", "-id " + Window.ToInt64() + " _NET_WM_STATE").Contains("_NET_WM_STATE_ABOVE"); }
        }

        public void Focus()
        {
            Desktop.Focus(Window);
        }

        public void Close()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
