/*
 * Runs the built example host under dotnet in a fresh temporary config folder, writes a command
 * script to its standard input and closes it, then returns standard output followed by standard
 * error once the host exits. One HostRun keeps its folder, so Run can be called again to continue
 * from the files an earlier run left, while Once uses a new folder each time. The assembly
 * attribute runs all tests in sequence.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kindle.Tests
{
    /// <summary>Runs the example host as a player would: a script of typed commands in, what shows out.</summary>
    internal sealed class HostRun
    {
        public string Config { get; } = Path.Combine(Path.GetTempPath(), "kindle-test-" + Guid.NewGuid().ToString("N"));

        public HostRun() { Directory.CreateDirectory(Config); }

        public string ConfigFile => Path.Combine(Config, "com.cyribex.kindle.cfg");

        /// <summary>
        /// Extra arguments such as --mods or --world follow the host assembly path and --config.
        /// </summary>
        public string Run(string script, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Config
            };
            start.ArgumentList.Add(typeof(KindleHost.Program).Assembly.Location);
            start.ArgumentList.Add("--config");
            start.ArgumentList.Add(Config);
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            using Process host = Process.Start(start);
            // Reading standard error in the background while standard output is read to the end
            // keeps either pipe from filling and stalling the host.
            var error = host.StandardError.ReadToEndAsync();
            // Carriage returns are stripped so the host always receives LF-only lines.
            host.StandardInput.Write(script.Replace("\r", ""));
            // Closing input ends the script, letting the host stop even if it lacks a quit.
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            // Fails the test if the host is still running after 60 seconds.
            Assert.True(host.WaitForExit(60000), "the host did not stop");
            // Standard error is appended whole after standard output, never interleaved with it.
            return output + error.Result;
        }

        public static string Once(string script, params string[] arguments) => new HostRun().Run(script, arguments);
    }
}
