using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Kindle.Tests
{
    /// <summary>
    /// A host the test talks to command by command, so files can change between commands (a player
    /// editing a file mid-game); and worlds made from the default one with a few changes.
    /// </summary>
    internal sealed class LiveHost : IDisposable
    {
        private readonly Process host;

        public LiveHost(HostRun run, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = run.Config };
            start.ArgumentList.Add(typeof(KindleHost.Program).Assembly.Location);
            start.ArgumentList.Add("--config");
            start.ArgumentList.Add(run.Config);
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            host = Process.Start(start);
        }

        /// <summary>Runs the commands and returns what they printed (up to a marker command).</summary>
        public string Send(string script)
        {
            host.StandardInput.Write(script + "frames 0\n");
            host.StandardInput.Flush();
            var output = new StringBuilder();
            string line;
            while ((line = host.StandardOutput.ReadLine()) != null && line != "> frames 0") output.AppendLine(line);
            return output.ToString().Replace("\r", "");
        }

        public void Dispose()
        {
            host.StandardInput.Write("quit\n");
            host.StandardInput.Close();
            host.StandardOutput.ReadToEnd();
            if (!host.WaitForExit(30000)) host.Kill();
            host.Dispose();
        }

        /// <summary>Writes the default world, changed, into the run's config folder; returns its path for --world.</summary>
        public static string World(HostRun run, Action<JObject> change)
        {
            var world = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json")));
            change(world);
            string path = Path.Combine(run.Config, "world.json");
            File.WriteAllText(path, world.ToString());
            return path;
        }
    }
}
