// The host: stands in for BepInEx's loader and the game's world and input (start-up: arguments, plug-ins, world, first frame).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ZalraRia.Cyribex.Crucible.UI;

namespace KindleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            string config = Path.Combine(Directory.GetCurrentDirectory(), "host-config");
            string world = Path.Combine(AppContext.BaseDirectory, "world.json");
            var extra = new List<string[]>();
            bool mods = false;
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--config" when i + 1 < args.Length: config = Path.GetFullPath(args[++i]); break;
                    case "--world" when i + 1 < args.Length: world = Path.GetFullPath(args[++i]); break;
                    case "--plugin" when i + 1 < args.Length && args[i + 1].Split(':').Length == 3: extra.Add(args[++i].Split(':')); break;
                    case "--mods": mods = true; break;
                    default:
                        Console.WriteLine("usage: Host [--config DIR] [--world FILE] [--plugin GUID:NAME:VERSION]... [--mods]");
                        return 2;
                }

            // BepInEx's part: the config folder, the plug-ins known to be there, then each plug-in in dependency order.
            Paths.ConfigPath = config;
            var manager = new GameObject("BepInEx_Manager");
            Chainloader.Declare("com.jotunn.jotunn", "Jotunn", "2.30.2");
            foreach (string[] info in extra) Chainloader.Declare(info[0], info[1], info[2]);
            Chainloader.Load(manager, typeof(ZalraRia.Cyribex.Crucible.Plugin));
            Chainloader.Load(manager, typeof(CrucibleUiPlugin));
            if (mods) foreach (Type type in ModPlugins()) Chainloader.Load(manager, type);
            Chainloader.Load(manager, typeof(ZalraRia.Kindle.Runtime.Plugin));

            // The game's part: the plug-ins start on the first frame, then the world loads.
            Engine.Frame(Commands.Step);
            World loaded = World.Load(world);
            loaded.Build();
            Engine.Frame(Commands.Step);
            loaded.Synchronize();
            Console.WriteLine("host: ready");
            Commands.Run(Console.In, loaded, manager);
            return 0;
        }

        // The other mods in stubs/Mods: every plug-in in the stand-ins that is not Crucible's.
        private static IEnumerable<Type> ModPlugins() =>
            typeof(ZalraRia.Cyribex.Crucible.Plugin).Assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null
                            && !(t.Namespace ?? "").StartsWith("ZalraRia.Cyribex", StringComparison.Ordinal))
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
    }
}
