// Helpers for the launcher's tests: the checkout's paths, scratch folders and child processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NUnit.Framework;

partial class Launcher
{
    static class T
    {
        public static string Root
        {
            get
            {
                string d = TestContext.CurrentContext.TestDirectory;
                while (d != null && !File.Exists(Path.Combine(d, "Launcher.csproj"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        public static string Scratch(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // Runs a command in its own process group (setsid) so that KillGroup ends it with its children. Its output
        // goes to the run's own: read through pipes, it made the NUnit agent fail now and then to shut down after
        // tests that start the launcher.
        public static Process Run(string cmd, string args, Dictionary<string, string> env)
        {
            ProcessStartInfo si = new ProcessStartInfo("setsid", cmd + " " + args);
            si.UseShellExecute = false;
            si.WorkingDirectory = Root;
            foreach (var kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(si);
        }

        public static void KillGroup(Process p)
        {
            if (p == null) return;
            try { Process.Start("kill", "-KILL -- -" + p.Id).WaitForExit(); } catch { }
            try { p.WaitForExit(3000); } catch { }
        }

        public static bool WaitFor(Func<bool> cond, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { try { if (cond()) return true; } catch { } Thread.Sleep(200); }
            return cond();
        }

        public static string ReadShared(string path)
        {
            try { using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (var r = new StreamReader(fs)) return r.ReadToEnd(); }
            catch { return ""; }
        }
    }
}
