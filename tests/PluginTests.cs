/*
 * Runs the plug-in against the host's scene. The fixture loads it once; each test builds a fresh
 * scene with Host, then either sets the plug-in's static config entries directly or rewrites the
 * .cfg on disk, and reads back particle amounts and scales by finding objects by name. The entries
 * are statics shared by every test, so a value one test sets stays for the next. Standard error is
 * captured, so a test can wait on the plug-in's log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ParticleControl.Tests
{
    // Loads the plug-in once for the whole run, as BepInEx does, with its .cfg in a fresh folder.
    public class LoadedPlugin
    {
        /// <summary>
        /// Takes everything written to standard error, where the stub log source writes, so a test
        /// can wait until the plug-in has logged a message.
        /// </summary>
        public readonly StringWriter Log = new();
        public readonly ParticleControlPlugin Plugin;

        public LoadedPlugin()
        {
            // Must come before the plug-in is created: BaseUnityPlugin's constructor builds the
            // .cfg path from Paths.ConfigPath and reads the file then.
            PointConfigAtNewFolder();
            // Set before AddComponent so anything the plug-in logs during Awake is captured too.
            Console.SetError(Log);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ParticleControlPlugin>();
        }

        // Apart from the first use of the plug-in's statics, which fix the .cfg's path.
        private static void PointConfigAtNewFolder() => Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
    }

    public class PluginTests : IClassFixture<LoadedPlugin>
    {
        /// <summary>
        /// Static because xUnit makes a new instance for each test; it lets NewWorld find and
        /// destroy the scene the previous test built.
        /// </summary>
        private static GameObject world;
        private readonly LoadedPlugin loaded;
        /// <summary>
        /// BaseUnityPlugin names the file after the plug-in's GUID plus .cfg, under
        /// Paths.ConfigPath.
        /// </summary>
        private static string ConfigFile => Path.Combine(Paths.ConfigPath, "cytelor.ParticleControl.cfg");

        public PluginTests(LoadedPlugin loaded) => this.loaded = loaded;

        // A new scene with vanilla amounts; the game started, unless asked not to.
        private static void NewWorld(bool start = true)
        {
            // GameObject.Find returns the first live object with a name, so a scene left over from
            // an earlier test would be found instead of the new one; destroying it also sends
            // OnDestroy to its ZNetScene and Game, clearing their instances.
            if (world != null)
                UnityEngine.Object.Destroy(world);
            world = Host.BuildWorld();
            if (start)
                Host.StartGame(world);
        }

        /// <summary>
        /// GetComponentsInChildren goes depth first in child order, so the amounts follow the order
        /// Host.Part added them, e.g. Rain gives RainTest then distant_rain.
        /// </summary>
        private static int[] Amounts(string name) =>
            GameObject.Find(name).GetComponentsInChildren<ParticleSystem>().Select(system => system.main.maxParticles).ToArray();

        /// <summary>
        /// Skip(1) drops the named object's own Transform and keeps its children, e.g. vfx_Tared
        /// gives its four parts.
        /// </summary>
        private static Vector3[] Scales(string name) =>
            GameObject.Find(name).GetComponentsInChildren<Transform>().Skip(1).Select(part => part.localScale).ToArray();

        // Writes the .cfg as a player's editor does, in one rename, and waits until the plug-in shows it read it.
        private static void Edit(Func<bool> applied, params (string key, string value)[] edits)
        {
            // A key is matched with its " =" so that it does not also match a longer key that
            // starts with it; a line matching no edit is kept as it is.
            var lines = File.ReadAllLines(ConfigFile).Select(line =>
                edits.Where(edit => line.StartsWith(edit.key + " =")).Select(edit => $"{edit.key} = {edit.value}").FirstOrDefault() ?? line);
            File.WriteAllLines(ConfigFile + ".tmp", lines);
            // The move replaces the .cfg in one step with overwrite, so a reload never meets a
            // half-written file.
            File.Move(ConfigFile + ".tmp", ConfigFile, true);
            // SpinUntil gives false once ten seconds pass without applied returning true, which
            // fails the test.
            Assert.True(SpinWait.SpinUntil(applied, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void LoadingWritesTheConfigWithEverySetting()
        {
            var lines = File.ReadAllLines(ConfigFile);
            // The stub's Save groups entries by section in the order they were first bound, so
            // this also checks the order in which the plug-in binds its sections.
            Assert.Equal(new[] { "[1 - Rain]", "[2 - Snow]", "[3 - Wind]", "[4 - AshRain]", "[5 - Status Effects]" }, lines.Where(line => line.StartsWith('[')));
            // Save writes one "## " description line and one "key = value" line for each entry, so
            // both counts equal the number of settings.
            Assert.Equal(18, lines.Count(line => line.StartsWith("## ") && line.EndsWith(" [Not Synced with Server]")));
            Assert.Equal(18, lines.Count(line => line.Contains(" = ")));
        }

        [Fact]
        public void StartingTheGameAppliesTheRainAmounts()
        {
            // Settings are changed while the scene exists but the game has not started; the second
            // NewWorld starts a new game, which must pick them up, turning the vanilla 1000 and
            // 1000 into 300 and 400.
            NewWorld(start: false);
            ParticleControlPlugin.rain.Value = 300;
            ParticleControlPlugin.distantRain.Value = 400;
            NewWorld();
            Assert.Equal(new[] { 300, 400 }, Amounts("Rain"));
        }

        [Fact]
        public void StartingTheGameAppliesTheAshAmounts()
        {
            NewWorld(start: false);
            ParticleControlPlugin.ash.Value = 4000;
            ParticleControlPlugin.zinder.Value = 800;
            ParticleControlPlugin.mist.Value = 600;
            NewWorld();
            Assert.Equal(new[] { 4000, 800, 600 }, Amounts("AshRain"));
        }

        [Fact]
        public void ChangingRainChangesTheRain()
        {
            // With the game running, a changed value has to reach the scene at once, with no
            // restart.
            NewWorld();
            ParticleControlPlugin.rain.Value = 250;
            ParticleControlPlugin.distantRain.Value = 350;
            Assert.Equal(new[] { 250, 350 }, Amounts("Rain"));
        }

        [Fact]
        public void ChangingSnowChangesSnowAndSnowStorm()
        {
            NewWorld();
            ParticleControlPlugin.snow.Value = 1500;
            ParticleControlPlugin.snowFog.Value = 700;
            Assert.Equal(new[] { 1500, 700 }, Amounts("Snow"));
            // SnowStorm's single system follows the same snow setting as the first system under
            // Snow.
            Assert.Equal(new[] { 1500 }, Amounts("SnowStorm"));
        }

        [Fact]
        public void ChangingWindChangesTheWind()
        {
            NewWorld();
            ParticleControlPlugin.windPixel.Value = 600;
            ParticleControlPlugin.windLines.Value = 2500;
            Assert.Equal(new[] { 600, 2500 }, Amounts("GlobalWindParticles"));
        }

        [Fact]
        public void ChangingAshChangesTheAshRain()
        {
            NewWorld();
            ParticleControlPlugin.ash.Value = 3000;
            ParticleControlPlugin.zinder.Value = 500;
            ParticleControlPlugin.mist.Value = 200;
            Assert.Equal(new[] { 3000, 500, 200 }, Amounts("AshRain"));
        }

        [Fact]
        public void ChangingFreezingChangesItsPrefab()
        {
            NewWorld();
            ParticleControlPlugin.freezePixels.Value = 900;
            ParticleControlPlugin.freezeSmoke.Value = 800;
            Assert.Equal(new[] { 900, 800 }, Amounts("vfx_Freezing"));
        }

        [Fact]
        public void ChangingColdChangesItsPrefab()
        {
            NewWorld();
            ParticleControlPlugin.coldPixels.Value = 90;
            ParticleControlPlugin.coldSmoke.Value = 80;
            Assert.Equal(new[] { 90, 80 }, Amounts("vfx_Cold"));
        }

        [Fact]
        public void ChangingWetChangesItsParticlesAndGravity()
        {
            NewWorld();
            ParticleControlPlugin.wetPixels.Value = 20;
            ParticleControlPlugin.wetGravity.Value = 0.25f;
            var wet = GameObject.Find("vfx_Wet").GetComponentsInChildren<ParticleSystem>().Single().main;
            // An exact float compare is safe here, since 0.25 is exact in binary.
            Assert.Equal((20, 0.25f), (wet.maxParticles, wet.gravityModifier));
        }

        [Fact]
        public void ChangingFlameSizeScalesTheFlames()
        {
            NewWorld();
            ParticleControlPlugin.flameScale.Value = new Vector3(2f, 2f, 2f);
            // Vector3 has no equality of its own in the stub, so Assert.Equal compares the three
            // fields exactly.
            Assert.Equal(new[] { new Vector3(2f, 2f, 2f) }, Scales("vfx_Burning"));
        }

        [Fact]
        public void ChangingPoisonSizeScalesTheCloud()
        {
            NewWorld();
            ParticleControlPlugin.poisonScale.Value = new Vector3(3f, 3f, 3f);
            Assert.Equal(new[] { new Vector3(3f, 3f, 3f) }, Scales("vfx_Poison"));
        }

        [Fact]
        public void ChangingTaredSizeScalesEveryTarPart()
        {
            NewWorld();
            var size = new Vector3(0.5f, 0.5f, 0.5f);
            ParticleControlPlugin.taredScale.Value = size;
            Assert.Equal(new[] { size, size, size, size }, Scales("vfx_Tared"));
        }

        [Fact]
        public void EditingTheConfigReachesTheGame()
        {
            NewWorld();
            // Index 1 of Snow is vfx_ground_fog, vanilla 1000, so 333 can only come from the
            // edited .cfg.
            Edit(() => Amounts("Snow")[1] == 333, ("Snow Fog Amount", "333"));
        }

        [Fact]
        public void DestroyingThePluginSavesTheConfig()
        {
            // The stub entry does not write the file when set, so 150 turning up in the .cfg shows
            // that destroying the plug-in saved it.
            ParticleControlPlugin.mist.Value = 150;
            // In the stub, destroying a component sends OnDestroy at once, so the file can be read
            // on the next line.
            UnityEngine.Object.Destroy(loaded.Plugin);
            Assert.Contains("Mist Amount = 150", File.ReadAllLines(ConfigFile));
            // Events come in order: once this edit is read, so is the save, and later tests are not undone by it.
            Edit(() => ParticleControlPlugin.mist.Value == 151, ("Mist Amount", "151"));
        }

        [Fact]
        public void ChangesBeforeTheGameStartsChangeNothing()
        {
            NewWorld(start: false);
            ParticleControlPlugin.rain.Value = 111;
            ParticleControlPlugin.snow.Value = 111;
            ParticleControlPlugin.windPixel.Value = 111;
            ParticleControlPlugin.ash.Value = 111;
            ParticleControlPlugin.freezePixels.Value = 111;
            ParticleControlPlugin.coldPixels.Value = 11;
            ParticleControlPlugin.wetPixels.Value = 11;
            ParticleControlPlugin.flameScale.Value = new Vector3(4f, 4f, 4f);
            ParticleControlPlugin.poisonScale.Value = new Vector3(4f, 4f, 4f);
            ParticleControlPlugin.taredScale.Value = new Vector3(4f, 4f, 4f);
            // The ten vanilla amounts from BuildWorld, in child order: Rain 2, Snow 2, SnowStorm
            // 1, wind 2, AshRain 3. Without a started game no status effect prefabs exist, so only
            // the weather is checked.
            Assert.Equal(new[] { 1000, 1000, 2000, 1000, 2000, 1000, 500, 5000, 1000, 1000 },
                new[] { "Rain", "Snow", "SnowStorm", "GlobalWindParticles", "AshRain" }.SelectMany(Amounts));
        }

        [Fact]
        public void UnreadableConfigValueLeavesEverySettingAsItWas()
        {
            NewWorld();
            // One write holds a valid Zinder Amount and a Tared Size that float.Parse cannot read;
            // the stub's Reload parses every value before setting any, so the whole reload fails
            // and the plug-in logs the problem.
            Edit(() => loaded.Log.ToString().Contains("There was an issue loading"), ("Zinder Amount", "777"), ("Tared Size", "big"));
            // NotEqual rather than a fixed number, since zinder's value depends on what earlier
            // tests set.
            Assert.NotEqual(777, ParticleControlPlugin.zinder.Value);
            Assert.NotEqual(777, Amounts("AshRain")[1]);
            // Making Tared Size readable again lets the next reload apply both values, and leaves
            // a readable .cfg for later tests.
            Edit(() => ParticleControlPlugin.zinder.Value == 777, ("Tared Size", "1, 1, 1"));
        }
    }
}
