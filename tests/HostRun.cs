/*
 * Starts the host as a separate dotnet process in a new temp folder that holds a copy of the built
 * plugins. It captures standard output as the log. Construct first, then call Run, which fills Log
 * and returns the same object. Lines, With, Has and Config are meant to be read after Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MelsavelWw2Tanks.Tests
{
    /// <summary>One run of the host in a game folder of its own; the log is what it printed.</summary>
    internal sealed class HostRun
    {
        public string Root { get; }
        public string Log { get; private set; } = "";
        /// <summary>
        /// Splits on '\n' and trims '\r', so Windows line endings do not break the exact-match and
        /// StartsWith checks the tests use.
        /// </summary>
        public string[] Lines => Log.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        public HostRun()
        {
            // The "N" format gives 32 hex digits with no dashes, so every run gets a folder name
            // of its own.
            Root = Path.Combine(Path.GetTempPath(), "melsavel-host-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
            Copy(plugins, Path.Combine(Root, "BepInEx", "plugins"));
        }

        /// <summary>
        /// Copies the directory recursively and overwrites files of the same name.
        /// </summary>
        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public HostRun Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            // "--root Root" always comes before the test's own arguments.
            foreach (string a in new[] { "--root", Root }.Concat(args)) info.ArgumentList.Add(a);
            using (Process p = Process.Start(info))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill up and stall the host.
                var error = p.StandardError.ReadToEndAsync();
                Log = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit fails the test with both standard error and the log in the
                // message.
                if (p.ExitCode != 0) throw new InvalidOperationException("Host exited with " + p.ExitCode + ": " + error.Result + Log);
            }
            return this;
        }

        public IEnumerable<string> With(string part) => Lines.Where(l => l.Contains(part));
        public bool Has(string part) => Log.Contains(part);
        /// <summary>
        /// Single() requires exactly one .cfg file in the run's config folder.
        /// </summary>
        public string Config => File.ReadAllText(Directory.GetFiles(Path.Combine(Root, "BepInEx", "config"), "*.cfg").Single());
    }
}
