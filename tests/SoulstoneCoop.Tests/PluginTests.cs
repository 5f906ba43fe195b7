// Plugin.Load, the bootstrap: config entries bound into the INI, the config migration, the Online
// gate, the nested patch classes, the precompile log. Host.Load ran it once with a fresh INI; the
// tests that need other INI values run it again the way BepInEx starts the plug-in (a new Plugin,
// its config read from the INI, Load), after taking every patch off, and then restore the INI and
// load once more so the next test finds the plug-in as Host.Load left it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using Xunit;

namespace SoulstoneCoop.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadBindsEveryConfigEntryIntoTheIni()
        {
            Host.Load();
            var ini = ReadIni(File.ReadAllText(StandInGame.Plugin.Config.ConfigFilePath));
            var fields = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).ToList();
            Assert.NotEmpty(fields);
            foreach (var f in fields)
            {
                var entry = (ConfigEntryBase)f.GetValue(null);
                Assert.True(entry != null, $"Plugin.{f.Name} is not bound.");
                Assert.True(ini.ContainsKey((entry.Definition.Section, entry.Definition.Key)),
                    $"Plugin.{f.Name} ([{entry.Definition.Section}] {entry.Definition.Key}) is not in the INI.");
            }
            // Each class is applied under its own id, SoulstoneCoop.<id>.
            var owners = PatchOwners();
            Assert.Contains("SoulstoneCoop.xp", owners);
            Assert.Contains("SoulstoneCoop.spawner", owners);
            Assert.All(owners, o => Assert.StartsWith("SoulstoneCoop.", o));
        }

        [Fact]
        public void LoadEndsWithThePrecompileCount()
        {
            var lines = Host.LoadLog.ToList();
            int loaded = lines.FindIndex(l => l.Contains("Soulstone Coop 1.6.0 loaded."));
            int startup = lines.FindIndex(l => l.Contains("[Startup]"));
            Assert.True(loaded >= 0 && startup > loaded, "the precompile line comes after the loaded line");
            var m = Regex.Match(lines[startup], @"\[Startup\] (\d+) methods precompiled at startup in \d+ ms \((\d+) skipped\)\.");
            Assert.True(m.Success, lines[startup]);
            Assert.True(int.Parse(m.Groups[1].Value) > 0);
        }

        [Fact]
        public void LoadUpdatesTheOldReviveIncrementDefaultTo2()
        {
            // A fresh INI holds the new default: nothing to migrate.
            Assert.DoesNotContain(Host.LoadLog, l => l.Contains("[Config] ReviveIncrementSeconds"));

            ReloadWith(new[] { ("Death", "ReviveIncrementSeconds", "10") }, null, log =>
            {
                Assert.Contains(log, l => l.Contains("[Config] ReviveIncrementSeconds: old default 10 updated to 2."));
                Assert.Equal(2f, Plugin.ReviveIncrementSeconds.Value);
                Assert.Equal("2", ReadIni(File.ReadAllText(StandInGame.Plugin.Config.ConfigFilePath))[("Death", "ReviveIncrementSeconds")]);
            });
        }

        [Fact]
        public void OnlineClassesArePatchedOnlyWithOnlineEnabled()
        {
            Host.Load();
            var owners = PatchOwners();
            Assert.Contains("SoulstoneCoop.online.session", owners);
            Assert.Contains("SoulstoneCoop.cursor", owners);

            ReloadWith(new[] { ("Online", "Enabled", "false") }, null, _ =>
            {
                var off = PatchOwners();
                Assert.DoesNotContain(off, o => o.StartsWith("SoulstoneCoop.online.") && o != "SoulstoneCoop.online.dispatch");
                Assert.Contains("SoulstoneCoop.online.dispatch", off);     // the Steam callback pump serves line B too
                Assert.DoesNotContain("SoulstoneCoop.cursor", off);
                Assert.Contains("SoulstoneCoop.xp", off);
                Assert.Contains("SoulstoneCoop.loc", off);
            });
        }

        [Fact]
        public void TheNetworkSimulationIsSetFromTheConfigWithItsBanner()
        {
            ReloadWith(new[] { ("NetSim", "LatencyMs", "120") }, null, log =>
            {
                Assert.Equal(120, Net.NetSim.LatencyMs);
                Assert.Contains(log, l => l.Contains("[netsim] ### SIMULACAO DE REDE LIGADA: 120"));
            });
            Assert.False(Net.NetSim.Enabled);
        }

        [Fact]
        public void NestedPatchesAreSkippedWhenTheirProbeAlreadyHasAPrefix()
        {
            Assert.Contains(Host.LoadLog, l => l.Contains("Applied nested patches: PlayerLines"));
            Assert.Contains(Host.LoadLog, l => l.Contains("Applied nested patches: P1SkillCallbacks"));

            // Another mod already has a prefix on the probe of PlayerLines when the plug-in loads.
            ReloadWith(Array.Empty<(string, string, string)>(),
                () => new Harmony(OtherMod).Patch(
                    AccessTools.Method(typeof(VoiceOverManager), nameof(VoiceOverManager.PlayLevelUpEnd)),
                    prefix: new HarmonyMethod(typeof(PluginTests), nameof(OtherModPrefix))),
                log =>
                {
                    Assert.DoesNotContain(log, l => l.Contains("Applied nested patches: PlayerLines"));
                    Assert.DoesNotContain("SoulstoneCoop.voices.lines", PatchOwners());
                    Assert.Contains(log, l => l.Contains("Applied nested patches: P1SkillCallbacks"));
                    Assert.Contains("SoulstoneCoop.input.skills", PatchOwners());
                });
        }

        [Fact]
        public void KeepRunningUnfocusedTurnsRunInBackgroundOn()
        {
            bool before = UnityEngine.Application.runInBackground;
            try
            {
                UnityEngine.Application.runInBackground = false;
                ReloadWith(new[] { ("Coop", "KeepRunningUnfocused", "true") }, null,
                    _ => Assert.True(UnityEngine.Application.runInBackground));
            }
            finally { UnityEngine.Application.runInBackground = before; }
        }

        // ---- helpers -------------------------------------------------------------------------

        private const string OtherMod = "tests.othermod";

        private static void OtherModPrefix() { }

        private static HashSet<string> PatchOwners() =>
            Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToHashSet();

        /// <summary>(section, key) -> value of each entry in the INI text.</summary>
        private static Dictionary<(string, string), string> ReadIni(string text)
        {
            var result = new Dictionary<(string, string), string>();
            string section = "";
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) result[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return result;
        }

        /// <summary>
        /// Loads the plug-in again as BepInEx would start it with these INI values (after
        /// <paramref name="before"/>, e.g. another mod's patch), hands the lines it logged to
        /// <paramref name="check"/>, then puts the INI back and loads once more with it.
        /// </summary>
        private static void ReloadWith((string Section, string Key, string Value)[] values, Action before, Action<List<string>> check)
        {
            Host.Load();
            string path = StandInGame.Plugin.Config.ConfigFilePath;
            string original = File.ReadAllText(path);
            try
            {
                var lines = original.Split('\n');
                string section = "";
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                    foreach (var v in values)
                        if (section == v.Section && line.StartsWith(v.Key + " = ")) lines[i] = v.Key + " = " + v.Value;
                }
                File.WriteAllText(path, string.Join("\n", lines));
                LoadAgain(before);
                check(Host.Log.ToList());
            }
            finally
            {
                File.WriteAllText(path, original);
                LoadAgain(null);
            }
        }

        private static void LoadAgain(Action before)
        {
            // Every patch comes off (the plug-in's and any other), so Load applies its own as at start.
            new Harmony(OtherMod).UnpatchAll();
            before?.Invoke();
            Host.ClearLog();
            new Plugin().Load();
        }
    }
}
