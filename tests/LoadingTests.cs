/*
 * Drives the plugin's load path and checks what it leaves behind: the config file written on
 * start, the migration that drops retired keys and rewrites old defaults, the moon rules that
 * decide spawn weights, the runtime model loader's refusal of bad files, and sound loading spread
 * over frames. Most tests call World.Start with optional starting config text, then read World.Cfg
 * and World.Log or land a Moon and inspect its inside and outside pools. World.Awake loads again
 * over whatever file the previous start left, so each test's order of start, edit and awake
 * matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using LethalLib.Modules;
using MutantEndermanV81;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadingTests
    {
        [Fact]
        public void AwakeWritesTheSettingsAndRegistersOneTypeInBothPools()
        {
            World.Start();
            string[] lines = File.ReadAllLines(World.Cfg);
            // Counts only setting lines: comment lines start with # and section headers have no "
            // = ".
            Assert.Equal(35, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("# Default value: all:30", lines);
            Assert.Contains("## Default: 5 seconds. Effective range: 0.5 to 60 seconds.", lines);
            Assert.Contains("ONE enemy type registered", World.Log);
            Moon moon = Moon.Land();
            // With default settings one enemy type sits in each pool at weight 6, and Assert.Same
            // on the keys shows both pools share that single registration.
            Assert.Equal(6, Assert.Single(moon.InsidePool).Value);
            Assert.Same(moon.InsidePool[0].Key, Assert.Single(moon.OutsidePool).Key);
            Assert.Equal(6, moon.OutsidePool[0].Value);
        }

        [Fact]
        public void RetiredKeysAreDroppedWithTheirCommentsAndTheFirstCopyIsKept()
        {
            // The old file holds a retired key with its description and type lines, alone in its
            // section, plus a live key that must survive.
            string old = "[Audio]\n\n## Volume text\n# Setting type: Single\nVolume = 1.2\n\n[AI]\nStalk Speed = 6\n";
            World.Start(old);
            string cfg = File.ReadAllText(World.Cfg);
            // Migration removes the retired key with its comment lines, and then its empty section
            // header too.
            Assert.DoesNotContain("Volume", cfg);
            Assert.DoesNotContain("[Audio]", cfg);
            Assert.Contains("Stalk Speed = 6", cfg);
            // The logged count is not the number of retired keys in this file, which holds only
            // one.
            Assert.Contains("Config migration: retired 21 hidden keys", World.Log);
            // A second retired key written later is still dropped on the next load, while the
            // backup keeps the text from before the first migration.
            File.WriteAllText(World.Cfg, "[Fear]\nSight Range = 9\n");
            World.Awake();
            Assert.DoesNotContain("Sight Range", File.ReadAllText(World.Cfg));
            Assert.Equal(old, File.ReadAllText(World.Cfg + ".backup-before-0.2.7"));
        }

        [Fact]
        public void AConfigWithoutRetiredKeysStaysByteForByte()
        {
            // Loading twice over an untouched file must keep every byte, make no backup and log
            // nothing about migration.
            World.Start();
            byte[] before = File.ReadAllBytes(World.Cfg);
            World.Awake();
            Assert.Equal(before, File.ReadAllBytes(World.Cfg));
            Assert.False(File.Exists(World.Cfg + ".backup-before-0.2.7"));
            Assert.DoesNotContain("Config migration", World.Log);
        }

        [Fact]
        public void OldDefaultsBecomeTheNewOnesAndOtherValuesStay()
        {
            // Chase chance 0.45, maximum distance 55, health 9 and stalk speed 3.1 must be
            // rewritten, while minimum distance 20 and provoked speed 6 stay as written.
            World.Start("[Teleport]\nChase Blink Chain Chance = 0.45\nMinimum Distance = 20\nMaximum Distance = 55\n[AI]\nHealth = 9\nStalk Speed = 3.1\nProvoked Speed = 6\n");
            string[] lines = File.ReadAllLines(World.Cfg);
            Assert.Contains("Chase Blink Chain Chance = 0.7", lines);
            Assert.Contains("Maximum Distance = 240", lines);
            Assert.Contains("Health = 12", lines);
            Assert.Contains("Stalk Speed = 5", lines);
            Assert.Contains("Minimum Distance = 20", lines);
            Assert.Contains("Provoked Speed = 6", lines);
        }

        /// <summary>
        /// Starts fresh with only the given Spawn lines, lands on the named moon and sums each
        /// pool's weights, so 0 means the enemy is absent from that pool.
        /// </summary>
        static (int inside, int outside) Weights(string spawn, string moonName)
        {
            World.Start("[Spawn]\n" + spawn);
            Moon moon = Moon.Land(moonName);
            return (moon.InsidePool.Sum(p => p.Value), moon.OutsidePool.Sum(p => p.Value));
        }

        [Fact]
        public void SwitchesWeightsAndMoonRulesDecideThePools()
        {
            // Turning the inside switch off empties only that pool.
            Assert.Equal((0, 6), Weights("Inside = false\n", "Experimentation"));
            // A zero inside weight with the outside switch off leaves both pools empty, and no
            // prefab of the AI is built.
            Assert.Equal((0, 0), Weights("Inside Weight = 0\nOutside = false\n", "Experimentation"));
            Assert.Empty(Resources.FindObjectsOfTypeAll<MutantEndermanAI>());
            // Titan's named rule of 100 keeps the configured weights whole: 40 inside and 20
            // outside.
            Assert.Equal((40, 20), Weights("Moon Rules = vanilla:25,Titan:100,Gloom:0\nInside Weight = 40\n", "Titan"));
            // Experimentation falls under the vanilla group at 25, a quarter: 40 becomes 10 and 20
            // becomes 5.
            Assert.Equal((10, 5), Weights("Moon Rules = vanilla:25,Titan:100,Gloom:0\nInside Weight = 40\n", "Experimentation"));
            // A named zero removes that moon even when group rules are present.
            Assert.Equal((0, 0), Weights("Moon Rules = vanilla:25,Titan:100,Gloom:0\n", "Gloom"));
            // Gloom falls under the modded group, which halves both weights of 20 to 10.
            Assert.Equal((10, 10), Weights("Moon Rules = modded:50\n", "Gloom"));
            // Titan matches no rule in this text, so it gets no weight.
            Assert.Equal((0, 0), Weights("Moon Rules = modded:50\n", "Titan"));
            Assert.Equal((0, 0), Weights("Moon Rules = none\n", "Titan"));
            // The malformed entry is skipped and logged, leaving all:30 to give the default 6 in
            // each pool.
            Assert.Equal((6, 6), Weights("Moon Rules = all:30 | Titan:x\n", "Titan"));
            Assert.Contains("skipped malformed entry 'Titan:x'", World.Log);
        }

        [Fact]
        public void MoonRulesReadGroupsMoonsZeroAndNoneAndSkipMalformedEntries()
        {
            // The skip warnings are counted from captured console output.
            var output = new StringWriter();
            Console.SetOut(output);
            var log = new ManualLogSource("Rules");
            // Group names match without regard to case, and entries may be separated by | or by
            // commas, with spaces around them.
            var rules = MoonRuleParser.Parse("ALL:30 | Vanilla:25, modded:50,Titan:100, Gloom:0", log);
            Assert.Equal(30, rules.Groups[Levels.LevelTypes.All]);
            Assert.Equal(25, rules.Groups[Levels.LevelTypes.Vanilla]);
            Assert.Equal(50, rules.Groups[Levels.LevelTypes.Modded]);
            // The Titan entry is found under "titan", so named lookups ignore case.
            Assert.Equal(100, rules.Named["titan"]);
            Assert.Equal(0, rules.Named["Gloom"]);
            var none = MoonRuleParser.Parse("none", log);
            Assert.Empty(none.Groups);
            Assert.Empty(none.Named);
            // Only March:7 is valid here: a missing colon, an empty name, a negative weight and a
            // non-number each log one warning, four in all.
            var bad = MoonRuleParser.Parse("Titan, :5, Rend:-3, Dine:x, March:7", log);
            Assert.Empty(bad.Groups);
            Assert.Equal(7, Assert.Single(bad.Named).Value);
            Assert.Equal(4, output.ToString().Split("skipped malformed entry").Length - 1);
        }

        [Fact]
        public void ScaleMultipliesByThePoolWeightRoundsAndKeepsPositiveWeightsAtLeastOne()
        {
            // Each weight is scaled by the pool weight over 100: 30*30/100 = 9, 25*30/100 = 7.5
            // becomes 8, 1*30/100 = 0.3 is raised to 1 because it started positive, and 0 stays 0.
            var scaled = MoonRuleParser.Scale(new Dictionary<string, int> { ["a"] = 30, ["b"] = 25, ["c"] = 1, ["d"] = 0 }, 30);
            Assert.Equal(new[] { 9, 8, 1, 0 }, new[] { scaled["a"], scaled["b"], scaled["c"], scaled["d"] });
        }

        [Fact]
        public void ThePlaceholderModelBuildsTheVisualUnderThePrefab()
        {
            // ForgetModel runs before Start, so the visual checked below is built during this
            // load.
            World.ForgetModel();
            World.Start();
            MutantEndermanAI prefab = Assert.Single(Resources.FindObjectsOfTypeAll<MutantEndermanAI>());
            Transform visual = prefab.transform.Cast<Transform>().Single(t => t.name == "MutantEndermanVisual");
            Assert.NotNull(visual.GetComponent<EndermanRuntimeAnimator>());
            Assert.NotNull(visual.GetComponentInChildren<MeshFilter>(true).sharedMesh);
            // The prefab's creatureAnimator must be the Animator on the built visual child.
            Assert.Same(prefab.creatureAnimator, visual.GetComponent<Animator>());
            Assert.Equal(9, EndermanRuntimeVisual.Clips.Length);
        }

        [Fact]
        public void AMalformedModelIsRefusedAndThePluginStaysLoadedWithoutTheEnemy()
        {
            string model = Path.Combine(World.PluginDir, "mutantenderman.model");
            byte[] good = File.ReadAllBytes(model);
            // The header copy changes one byte of the leading format data.
            byte[] header = (byte[])good.Clone();
            header[3] = (byte)'X';
            byte[] clips = (byte[])good.Clone();
            // The clip count 9 sits just before the first clip name, so writing 8 over it gives
            // the clip count error.
            int at = good.AsSpan().IndexOf(new byte[] { 9, 0, 0, 0, 4, (byte)'I', (byte)'d', (byte)'l', (byte)'e' });
            clips[at] = 8;
            // Puts the bytes and the real texture into a fresh directory, so only the model
            // differs, and returns the message of the InvalidDataException that Load must throw.
            string Refused(byte[] bytes)
            {
                string dir = Directory.CreateTempSubdirectory("model").FullName;
                File.WriteAllBytes(Path.Combine(dir, "mutantenderman.model"), bytes);
                File.Copy(Path.Combine(World.PluginDir, "MutantEnderman_Texture.png"), Path.Combine(dir, "MutantEnderman_Texture.png"));
                World.ForgetModel();
                return Assert.Throws<InvalidDataException>(() => EndermanRuntimeVisual.Load(dir)).Message;
            }
            Assert.Equal("Unsupported Mutant Enderman runtime model format", Refused(header));
            Assert.Equal("Expected 9 animation clips, got 8", Refused(clips));
            // Even one extra byte after a valid model is refused.
            Assert.StartsWith("Trailing model data", Refused(good.Append((byte)0).ToArray()));
            // An empty directory has no model file at all.
            Assert.Throws<FileNotFoundException>(() => EndermanRuntimeVisual.Load(Directory.CreateTempSubdirectory("model").FullName));

            // The broken file goes into the real plugin directory and the finally block restores
            // it, so later tests get the good model even if Start throws.
            File.WriteAllBytes(model, header);
            try { World.Start(); }
            finally { File.WriteAllBytes(model, good); }
            // Start logs the failure, registers no enemy and keeps Plugin.Instance, so a bad model
            // costs only the enemy.
            Assert.Contains("Failed to initialize Mutant Enderman: System.IO.InvalidDataException", World.Log);
            Assert.Empty(Enemies.spawnableEnemies);
            Assert.NotNull(Plugin.Instance);
            World.ForgetModel();
        }

        [Fact]
        public void SoundsLoadOverFramesAndAMissingFileIsSkipped()
        {
            World.Start();
            // Start returns before any sound is loaded; the count appears only after frames run.
            Assert.DoesNotContain("OGG sounds", World.Log);
            Host.Run(1f);
            Assert.Contains("loaded 17/17 OGG sounds", World.Log);
            string stare = Path.Combine(World.PluginDir, "Sounds", "stare.ogg");
            // One file is moved aside and restored in finally; the reload logs its path and still
            // loads the other sixteen.
            File.Move(stare, stare + ".off");
            try
            {
                World.Awake();
                Host.Run(1f);
            }
            finally { File.Move(stare + ".off", stare); }
            Assert.Contains("Audio file not found: " + stare, World.Log);
            Assert.Contains("loaded 16/17 OGG sounds", World.Log);
        }
    }
}
