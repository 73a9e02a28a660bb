/*
 * Runs the example program in its own dotnet process against a fresh temporary directory with
 * config and saves folders, passing a script file last and returning standard output followed by
 * standard error. The constructor creates the folders, each Run adds a new script file there, and
 * Dispose deletes the whole directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>Runs the start program as a player runs it: its own process, a config and a saves
    /// folder of the test's own, a script of player actions; returns everything it printed.</summary>
    public sealed class HostRun : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps separate runs from sharing folders.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "playercolors-" + Guid.NewGuid().ToString("N"));
        public string ConfigDir => Path.Combine(Dir, "config");
        public string SavesDir => Path.Combine(Dir, "saves");

        public HostRun()
        {
            Directory.CreateDirectory(ConfigDir);
            Directory.CreateDirectory(SavesDir);
        }

        public string Run(string script, params string[] options)
        {
            string scriptFile = Path.Combine(Dir, "script-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(scriptFile, script);
            string exe = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] { exe, "--config", ConfigDir, "--saves", SavesDir }.Concat(options).Concat(new[] { scriptFile }))
                psi.ArgumentList.Add(a);
            using Process p = Process.Start(psi);
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither full pipe stalls the child.
            var stderr = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output + stderr.Result;
        }

        public void Dispose()
        {
            // A directory that fails to delete with an IOException is left behind rather than
            // thrown.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
