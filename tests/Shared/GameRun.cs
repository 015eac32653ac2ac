// Test helper shared by the test projects: starts a game stand-in with mods loaded, exactly as the README's
// start command does (dotnet <game>.dll <mods…>), feeds it a command script and returns what it printed.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Mods.Tests
{
    public static class GameRun
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Mods.sln"))) dir = dir.Parent;
                return dir?.FullName ?? throw new InvalidOperationException("Mods.sln not found above " + AppContext.BaseDirectory);
            }
        }

        /// <summary>Path of a built assembly: relative project folder (e.g. "src/BrutalistickModMenu") and assembly name.</summary>
        public static string Built(string projectFolder, string assemblyName) =>
            Path.Combine(RepoRoot, projectFolder, "bin", "Debug", "net10.0", assemblyName + ".dll");

        public static string NewRunDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "modrun-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the game with the mods and the script lines; returns standard output (and error).</summary>
        public static string Run(string gameDll, string[] mods, string script, string runDir = null, int timeoutMs = 120000)
        {
            runDir ??= NewRunDir();
            string scriptFile = Path.Combine(runDir, "script-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(scriptFile, script);
            using var p = Start(gameDll, mods.Concat(new[] { "--script", scriptFile }).ToArray(), runDir);
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(timeoutMs)) { p.Kill(true); throw new TimeoutException("game did not quit:\n" + output); }
            return output + err.Result;
        }

        /// <summary>Starts the game with the mods (and any further arguments) in runDir; with no script it reads its commands
        /// from standard input.</summary>
        public static Process Start(string gameDll, string[] args, string runDir)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false,
            };
            psi.ArgumentList.Add(gameDll);
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add("--run-dir"); psi.ArgumentList.Add(runDir);
            return Process.Start(psi);
        }

        /// <summary>The lines after the n-th (0-based) occurrence of a marker line, up to the next marker or the end.</summary>
        public static string Section(string output, string marker, int index = 0)
        {
            string[] parts = output.Split(marker);
            return parts.Length > index + 1 ? parts[index + 1] : "";
        }
    }
}
