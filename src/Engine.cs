using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NitroMethod
{
    /// <summary>
    /// Runs NitroEngine.exe, the separate program beside this one that does the work:
    /// one command a run ("license", "install LEASE" or "process METHOD INPUT OUTPUT"),
    /// each of its output lines reported as it comes.
    /// </summary>
    internal static class Engine
    {
        public static string ExePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NitroEngine.exe"); }
        }

        /// <summary>
        /// Starts the engine and returns its exit code once it has ended; cancelling kills it.
        /// Throws when the engine cannot be started. onLine is called off the UI thread.
        /// </summary>
        public static Task<int> Run(Action<string> onLine, CancellationToken cancel, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(ExePath, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            Process process = Process.Start(info);
            return Task.Run(() =>
            {
                using (process)
                using (cancel.Register(() => { try { process.Kill(); } catch { } }))
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null) onLine(line);
                    process.WaitForExit();
                    return process.ExitCode;
                }
            });
        }
    }
}
