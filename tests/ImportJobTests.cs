/*
 * Host-driven tests of the OpenKeep import. WithOpenKeep seeds a HostRun folder with an OpenKeep
 * config. A LiveHost keeps one host open while Send issues commands, so preview, refusal and apply
 * run in one session. Results are read from the import report, Kindle's own config file and any
 * .bak backups in the folder.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Kindle.Tests
{
    /// <summary>Job 14, the OpenKeep import, through the host: the preview, the apply and the refusals.</summary>
    public sealed class ImportJobTests
    {
        /// <summary>
        /// The report holds the latest preview or the reason an apply stopped.
        /// </summary>
        private static string Report(HostRun run) => File.ReadAllText(Path.Combine(run.Config, "Cyribex", "kindle", "import-report.txt"));

        /// <summary>
        /// Any .bak in the folder counts, so a refused import must leave none at all.
        /// </summary>
        private static string[] Backups(HostRun run) => Directory.GetFiles(run.Config, "*.bak");

        private static HostRun WithOpenKeep(string cfg)
        {
            var run = new HostRun();
            File.WriteAllText(Path.Combine(run.Config, "milkyteam.openkeep.cfg"), cfg);
            return run;
        }

        [Fact]
        public void Import_PreviewsOnce_RefusesOnARemoteClient_AppliesSoloWithBackupsAndSalvageFiles()
        {
            // Return Fraction maps to Kindle's Salvage setting; Unknown Key has no mapping and
            // must be listed as such.
            var run = WithOpenKeep("[3. Salvage]\nReturn Fraction = 0.75\n[12. Recipe List]\nUnknown Key = 3\n");
            File.WriteAllText(Path.Combine(run.Config, "OpenKeep.Salvage.yml"), "exclude: [Bow]\n");
            using (var host = new LiveHost(run))
            {
                // Single, not Contains: a preview repeated over the five frames would fail.
                Assert.Single(Regex.Matches(host.Send("frames 5\n"), "Preview only; no settings changed."));
                string preview = Report(run);
                Assert.Contains("OpenKeep.3. Salvage.Return Fraction -> Salvage.Return Fraction = 0.75\n", preview);
                Assert.Contains("OpenKeep.12. Recipe List.Unknown Key: no Kindle mapping\n", preview);
                Assert.Matches("Source SHA256: [0-9A-F]{64}; target SHA256: [0-9A-F]{64}", preview);
                // Previewing changes nothing; the target still holds 0.5.
                Assert.Contains("Return Fraction = 0.5\n", File.ReadAllText(run.ConfigFile));

                // As a Remote client the apply is refused before any backup is made.
                Assert.Contains("Import stopped: InvalidOperationException: Apply this import on the authority machine", host.Send("role remote\nset Import.Apply OpenKeep true\n"));
                Assert.Empty(Backups(run));

                Assert.Contains("Applied 1 settings; target backup: True", host.Send("role solo\nset Import.Apply OpenKeep true\n"));
            }
            // Checked after the using block has disposed the live host.
            Assert.Contains("Return Fraction = 0.75\n", File.ReadAllText(run.ConfigFile));
            // One backup each of the Kindle config and of an existing Kindle.Salvage.yml, both
            // taken by the single apply.
            Assert.Single(Directory.GetFiles(run.Config, "com.cyribex.kindle.cfg.import-*.bak"));
            Assert.Single(Directory.GetFiles(run.Config, "Kindle.Salvage.yml.import-*.bak"));
            Assert.Equal("# Imported from OpenKeep.Salvage.yml; source preserved.\nexclude: [Bow]\n", File.ReadAllText(Path.Combine(run.Config, "Kindle.Salvage.yml")));
            Assert.True(File.Exists(Path.Combine(run.Config, "OpenKeep.Salvage.yml")));
            // Imported: no automatic preview any more.
            Assert.DoesNotContain("Preview only", run.Run("frames 5\nquit\n"));
        }

        [Theory]
        [InlineData("[6. Carts]\nCart Workbench = true\n", "Import stopped: InvalidOperationException: An import target is now locked: Cart Workbench.Cart Workbench")]
        [InlineData("[12. Recipe List]\nSearch Key = G\n", "Import stopped: ArgumentException: Final shortcut collision: G -> Recipe List.Search Key, Recipe List.Favourite Recipe Key")]
        public void Import_RefusesACheatTargetWithoutCheats_AndAnUnresolvedShortcutCollision(string cfg, string reason)
        {
            var run = WithOpenKeep(cfg);
            // Run as host: a cheat-only target without cheats, or a key G that collides with
            // another shortcut, must stop the apply. EndsWith makes the reason the report's last
            // line, and the defaults (false, F) must stay.
            run.Run("role host\nset Import.Apply OpenKeep true\nquit\n");
            Assert.EndsWith(reason + "\n", Report(run));
            Assert.Empty(Backups(run));
            string config = File.ReadAllText(run.ConfigFile);
            Assert.Contains("Cart Workbench = false\n", config);
            Assert.Contains("Search Key = F\n", config);
        }

        [Fact]
        public void Import_RefusesWhenTheSourcesChangedSincePreview()
        {
            var run = WithOpenKeep("[3. Salvage]\nReturn Fraction = 0.75\n");
            using var host = new LiveHost(run);
            Assert.Contains("OpenKeep import preview:", host.Send("role host\nimport preview\n"));
            // Appending changes the source after the preview recorded its SHA256, so the apply
            // must refuse and leave 0.5.
            File.AppendAllText(Path.Combine(run.Config, "milkyteam.openkeep.cfg"), "Rounding = Ceil\n");
            Assert.Contains("error: Source files changed; preview again.", host.Send("import apply\n"));
            Assert.Empty(Backups(run));
            Assert.Contains("Return Fraction = 0.5\n", File.ReadAllText(run.ConfigFile));
        }

        [Fact]
        public void Import_TakesTheCharactersOpenKeepDataOnce_NeverOverKindlesOwn()
        {
            var run = new HostRun();
            // The character carries OpenKeep favourites and pins plus Kindle's own pins;
            // favourites are copied, Kindle's pins win over OpenKeep's, and the search-direction
            // key becomes kindle_sort_desc with an import marker.
            string world = LiveHost.World(run, w =>
            {
                w["player"]["customData"] = new JObject { ["OpenKeep.favouriteRecipes"] = "Recipe_Hammer:Hammer", ["OpenKeep.trackedRecipes"] = "Recipe_Bow:Bow|1|1",
                    ["Kindle.trackedRecipes"] = "Recipe_ArrowWood:ArrowWood|1|1" };
                w["player"]["uniqueKeys"] = new JObject { ["craftingsearch_desc"] = "1" };
            });
            string output = run.Run("frames 2\nshow data\nquit\n", "--world", world);
            Assert.Contains("data Kindle.favoriteRecipes = Recipe_Hammer:Hammer", output);
            Assert.Contains("data Kindle.trackedRecipes = Recipe_ArrowWood:ArrowWood|1|1", output);
            Assert.Contains("data Kindle.importedCraftingSearch = 1", output);
            Assert.Contains("kindle_sort_desc = 1", output);
        }
    }
}
