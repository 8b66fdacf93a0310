/*
 * Loads the plugin's particle settings, patches the game, and keeps the visual effects in line
 * with those settings while it runs. Awake binds every entry through config, which tags each
 * description and registers it with ServerSync. It then hooks each entry's SettingChanged to a
 * Live method, applies the assembly's Harmony patches and starts a file watcher. When the config
 * file changes on disk, the watcher reloads it, and changed values flow through the same handlers.
 * Those handlers either cap particle counts on scene weather objects or edit status-effect prefabs
 * fetched from ZNetScene. The static entry fields are shared with the Game.Awake postfixes in the
 * other classes, which read them at game start.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using ServerSync;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using JetBrains.Annotations;
using static BepInEx.Logging.LogLevel;
using System.Security.Policy;

namespace ParticleControl
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class ParticleControlPlugin : BaseUnityPlugin
    {
        internal const string ModName = "ParticleControl";
        internal const string ModVersion = "0.0.1";
        internal const string Author = "cytelor";
        /// <summary>
        /// The GUID joins author and mod name with a dot. It names the Harmony instance, the
        /// ServerSync identity and the watched .cfg file.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Used by ReadConfigValues to skip a reload when the file no longer exists.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        internal static string ConnectionError = "";

        public static readonly ManualLogSource ParticleControlLogger =
            BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// Current and minimum required version are both ModVersion, and every entry made through
        /// config is registered with this instance.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        private static ConfigEntry<Toggle> _serverConfigLocked = null!;

        /// <summary>
        /// Static so the Harmony postfixes in the other classes can read the bound values; they
        /// stay null until Awake binds them.
        /// </summary>
        public static ConfigEntry<int> rain;
        public static ConfigEntry<int> distantRain;
        public static ConfigEntry<int> snow;
        public static ConfigEntry<int> snowFog;
        public static ConfigEntry<int> freezePixels;
        public static ConfigEntry<int> freezeSmoke;
        public static ConfigEntry<int> coldPixels;
        public static ConfigEntry<int> coldSmoke;
        public static ConfigEntry<int> wetPixels;
        public static ConfigEntry<float> wetGravity;
        public static ConfigEntry<int> windPixel;
        public static ConfigEntry<int> windLines;
        public static ConfigEntry<int> ash;
        public static ConfigEntry<int> zinder;
        public static ConfigEntry<int> mist;
        public static ConfigEntry<Vector3> flameScale;
        public static ConfigEntry<Vector3> poisonScale;
        public static ConfigEntry<Vector3> taredScale;




        private readonly Harmony _harmony = new Harmony(ModGUID);
        public Texture2D tex = null!;


        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        /// <summary>
        /// Binding has to come before PatchAll because the Game.Awake postfixes read these entries.
        /// The SettingChanged hooks must also exist before the watcher can reload the file, or
        /// reloaded values would not reach the effects.
        /// </summary>
        public void Awake()
        {


            // Every entry here passes false for synchronizedSetting, so each client keeps its own
            // values. The range validator clamps input: a rain value of 1500 is held at 1000.
            rain = config("1 - Rain", "Rain Particle Amount", 1000,
              new ConfigDescription("Change the amount of particles produced when it rains, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            distantRain = config("1 - Rain", "Distant Rain Particle Amount", 1000,
              new ConfigDescription("Change the amount of particles produced in the distance when it rains, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            snow = config("2 - Snow", "Snow Particle Amount", 2000,
              new ConfigDescription("Change the amount of particles produced when it snows, Vanilla is 2000",
              new AcceptableValueRange<int>(0, 2000)), false);

            snowFog = config("2 - Snow", "Snow Fog Amount", 1000,
              new ConfigDescription("Change the amount of fog produced when it snows, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            windPixel = config("3 - Wind", "Wind Pixel Amount", 1000,
              new ConfigDescription("Change the amount of wind pixel particles, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            windLines = config("3 - Wind", "Wind Lines Amount", 500,
              new ConfigDescription("Change the amount of wind lines, Vanilla is 500",
              new AcceptableValueRange<int>(0, 5000)), false);
            ash = config("4 - AshRain", "Ash Amount", 5000,
              new ConfigDescription("Change the amount of ash pixel particles, Vanilla is 5000",
              new AcceptableValueRange<int>(0, 5000)), false);

            zinder = config("4 - AshRain", "Zinder Amount", 1000,
              new ConfigDescription("Change the amount of zinder pixels, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            mist = config("4 - AshRain", "Mist Amount", 1000,
              new ConfigDescription("Change the amount of mist, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            freezePixels = config("5 - Status Effects", "Freezing Pixels", 1000,
              new ConfigDescription("Change the amount of pixels produced when you are freezing, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            freezeSmoke = config("5 - Status Effects", "Freezing Fog", 1000,
              new ConfigDescription("Change the amount of fog produced when you are freezing, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 1000)), false);

            coldPixels = config("5 - Status Effects", "Cold Pixels", 100,
              new ConfigDescription("Change the amount of pixels produced when you are cold, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 100)), false);

            coldSmoke = config("5 - Status Effects", "Cold Fog", 100,
              new ConfigDescription("Change the amount of fog produced when you are cold, Vanilla is 1000",
              new AcceptableValueRange<int>(0, 100)), false);

            wetPixels = config("5 - Status Effects", "Wet Pixels", 30,
              new ConfigDescription("Change the amount of particles produced when you are wet, Vanilla is 30",
              new AcceptableValueRange<int>(0, 30)), false);

            // Feeds the wet system's gravity modifier in LiveWet. The range is 0 to 0.3, and 0
            // leaves those particles without gravity.
            wetGravity = config("5 - Status Effects", "Wet Gravity", 0.15f,
              new ConfigDescription("Change how fast the particles fall when you are wet, Vanilla is 0.15",
              new AcceptableValueRange<float>(0f, 0.3f)), false);

            // Vector3 entries go through the string overload of config, so they carry no range and
            // any scale, including zero or negative components, is accepted.
            flameScale = config("5 - Status Effects", "Burning Flame Size", new Vector3(1f, 1f, 1f),
              "Set the Flame size", false);

            poisonScale = config("5 - Status Effects", "Poisoned Cloud Size", new Vector3(1f, 1f, 1f),
              "Set the poisioned cloud size", false);

            taredScale = config("5 - Status Effects", "Tared Size", new Vector3(1f, 1f, 1f),
              "Set the size of the Tared status effect", false);



            // Paired settings share one handler, so changing either one reapplies both values of
            // its group. The prefab handlers read ZNetScene.instance at the moment of change, and
            // each returns without edits when it is null.
            rain.SettingChanged += (sender, args) => { LiveRain(); };
            distantRain.SettingChanged += (sender, args) => { LiveRain(); };
            snow.SettingChanged += (sender, args) => { LiveSnow(); };
            snowFog.SettingChanged += (sender, args) => { LiveSnow(); };
            windPixel.SettingChanged += (sender, args) => { LiveWind(); };
            windLines.SettingChanged += (sender, args) => { LiveWind(); };
            ash.SettingChanged += (sender, args) => { LiveAsh(); };
            zinder.SettingChanged += (sender, args) => { LiveAsh(); };
            mist.SettingChanged += (sender, args) => { LiveAsh(); };
            freezePixels.SettingChanged += (sender, args) => { LiveFreeze(ZNetScene.instance); };
            freezeSmoke.SettingChanged += (sender, args) => { LiveFreeze(ZNetScene.instance); };
            coldPixels.SettingChanged += (sender, args) => { LiveCold(ZNetScene.instance); };
            coldSmoke.SettingChanged += (sender, args) => { LiveCold(ZNetScene.instance); };
            wetGravity.SettingChanged += (sender, args) => {LiveWet(ZNetScene.instance);};
            wetPixels.SettingChanged += (sender, args) => { LiveWet(ZNetScene.instance); };
            flameScale.SettingChanged += (sender, args) => { LiveBurning(ZNetScene.instance); };
            poisonScale.SettingChanged += (sender, args) => { LivePoison(ZNetScene.instance); };
            taredScale.SettingChanged += (sender, args) => { LiveTar(ZNetScene.instance); };

            // Installs the HarmonyPatch classes found in this assembly, including the Game.Awake
            // postfixes that apply the rain and ash caps at startup.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            SetupWatcher();

        }

        /// <summary>
        /// Reapplies the rain caps to the live scene object. It returns silently when no Game
        /// exists or no Rain object is found, so a value changed before then takes effect only
        /// through the startup postfix.
        /// </summary>
        private void LiveRain()
        {
            if (Game.instance == null)
                return;

            var rainObject = GameObject.Find("Rain")?.transform;
            if (rainObject == null)
                return;

            var particleSystems = rainObject.GetComponentsInChildren<ParticleSystem>();
            if (particleSystems != null)
            {
                // Matching is by case-sensitive substring. A system whose name contains both
                // strings would end up with distantRain, because that check runs second.
                foreach (ParticleSystem ps in particleSystems)
                {

                    //Make sure this controls rain only
                    if (ps.name.Contains("RainTest"))
                    {
                        var main = ps.main;
                        main.maxParticles = rain.Value;
                    }


                    if (ps.name.Contains("distant_rain"))
                    {
                        var main = ps.main;
                        main.maxParticles = distantRain.Value;
                    }



                }
            }
        }
        /// <summary>
        /// Handles both snow settings in two passes. The Snow object gets the snow and fog caps,
        /// then SnowStorm gets only the snow cap. If Snow is missing, the method returns before
        /// SnowStorm is touched.
        /// </summary>
        private void LiveSnow()
        {
            if (Game.instance == null)
                return;

            var snowDrift = GameObject.Find("Snow")?.transform;
            if (snowDrift == null)
                return;

            var particleSystems = snowDrift.GetComponentsInChildren<ParticleSystem>();
            if (particleSystems == null)
                return;

            foreach (ParticleSystem ps in particleSystems)
            {

                if (ps.name.Contains("snow"))
                {
                    var main = ps.main;
                    main.maxParticles = snow.Value;
                }

                if (ps.name.Contains("vfx_ground_fog"))
                {
                    var main = ps.main;
                    main.maxParticles = snowFog.Value;
                }


            }

            // Only the "snow" substring is checked here, so snowFog has no effect under SnowStorm.
            var snowStorm = GameObject.Find("SnowStorm")?.transform;
            if (snowStorm == null)
                return;

            var particleSystemsSecond = snowStorm.GetComponentsInChildren<ParticleSystem>();
            if (particleSystemsSecond == null)
                return;

            foreach (ParticleSystem ps in particleSystemsSecond)
            {

                if (ps.name.Contains("snow"))
                {
                    var main = ps.main;
                    main.maxParticles = snow.Value;
                }




            }
        }

        /// <summary>
        /// Caps the pixel and line systems under GlobalWindParticles. The windLines range reaches
        /// 5000, ten times its default of 500, so the count can be raised as well as lowered.
        /// </summary>
        private void LiveWind()
        {
            if (Game.instance == null)
                return;

            var wind = GameObject.Find("GlobalWindParticles")?.transform;
            if (wind == null)
                return;

            var particleSystems = wind.GetComponentsInChildren<ParticleSystem>();
            if (particleSystems == null) 
                return;

            foreach (ParticleSystem ps in particleSystems)
            {

                if (ps.name.Contains("particles_pixel"))
                {
                    var main = ps.main;
                    main.maxParticles = windPixel.Value;
                }

                if (ps.name.Contains("particles_windlines"))
                {
                    var main = ps.main;
                    main.maxParticles = windLines.Value;
                }



            }

        }
        /// <summary>
        /// Performs the same pass as the Game.Awake postfix in AshControl. The two need identical
        /// name checks, or startup and live results will differ.
        /// </summary>
        private void LiveAsh()
        {
            if (Game.instance == null)
                return;

            var ashRain = GameObject.Find("AshRain")?.transform;
            if (ashRain == null)
                return;

            var particleSystems = ashRain.GetComponentsInChildren<ParticleSystem>();
            if (particleSystems == null)
                return;

            foreach (ParticleSystem ps in particleSystems)
            {

                // The checks are independent ifs. A name containing several substrings is set by
                // each match in turn, so mist beats zinder, which beats ash.
                if (ps.name.Contains("ash"))
                {
                    var main = ps.main;
                    main.maxParticles = ash.Value;
                }

                if (ps.name.Contains("zinder"))
                {
                    var main = ps.main;
                    main.maxParticles = zinder.Value;
                }

                if (ps.name.Contains("mist"))
                {
                    var main = ps.main;
                    main.maxParticles = mist.Value;
                }
            }

        }
        /// <summary>
        /// Edits the vfx_Freezing prefab held by ZNetScene rather than a scene object. It is the
        /// only prefab handler that logs when the scene is missing.
        /// </summary>
        private void LiveFreeze(ZNetScene zNetScene)
        {

            if (zNetScene == null)
            {
                UnityEngine.Debug.Log("Znetscene not found");
                return;
            }

            GameObject gameObject = zNetScene.GetPrefab("vfx_Freezing");

            if (gameObject == null)
            {
                return;
            }

            // GetComponentsInChildren includes the root object, so a root system with a matching
            // name is changed as well.
            ParticleSystem[] freezingSystems = gameObject.GetComponentsInChildren<ParticleSystem>();
            if (freezingSystems == null)
            {
                return;
            }

            foreach (ParticleSystem ps in freezingSystems)
            {

                // The same child names are searched in the freezing, cold and wet prefabs, so each
                // handler depends on its own prefab using these names.
                if (ps.name.Contains("vfx_BloodHit 1"))
                {
                    var main = ps.main;
                    main.maxParticles = freezePixels.Value;

                }

                if (ps.name.Contains("soft cloud"))
                {
                    var main = ps.main;
                    main.maxParticles = freezeSmoke.Value;
                }




            }

        }
        /// <summary>
        /// Mirrors LiveFreeze for vfx_Cold with the cold entries, whose ranges stop at 100. A null
        /// scene or prefab returns without logging.
        /// </summary>
        private void LiveCold(ZNetScene zNetScene)
        {


            if (zNetScene == null)
            {
                return;
            }

            GameObject gameObject = zNetScene.GetPrefab("vfx_Cold");

            if (gameObject == null)
            {
                return;
            }

            ParticleSystem[] coldSystems = gameObject.GetComponentsInChildren<ParticleSystem>();
            if (coldSystems == null)
                return;

            foreach (ParticleSystem ps in coldSystems)
            {

                if (ps.name.Contains("vfx_BloodHit 1"))
                {
                    var main = ps.main;
                    main.maxParticles = coldPixels.Value;

                }

                if (ps.name.Contains("soft cloud"))
                {
                    var main = ps.main;
                    main.maxParticles = coldSmoke.Value;
                }




            }

        }

        /// <summary>
        /// Only one child name is matched, and both the count cap and the gravity modifier are
        /// written to it. Either wet setting's handler therefore reapplies both.
        /// </summary>
        private void LiveWet(ZNetScene zNetScene)
        {






            if (zNetScene == null)
            {
                return;
            }

            GameObject gameObject = zNetScene.GetPrefab("vfx_Wet");

            if (gameObject == null)
            {
                return;
            }

            ParticleSystem[] wetSystems = gameObject.GetComponentsInChildren<ParticleSystem>();
            if (wetSystems == null)
                return;

            foreach (ParticleSystem ps in wetSystems)
            {

                if (ps.name.Contains("vfx_BloodHit 1"))
                {
                    var main = ps.main;
                    main.maxParticles = wetPixels.Value;
                    main.gravityModifier = wetGravity.Value;

                }

            }


        }

        /// <summary>
        /// Scales transforms rather than particle modules. Each transform under vfx_Burning whose
        /// name contains the target gets flameScale as its local scale, which replaces the current
        /// scale instead of multiplying it, so (1,1,1) sets unit scale.
        /// </summary>
        private void LiveBurning(ZNetScene zNetScene)
        {



            if (zNetScene == null)
            {
                return;
            }

            GameObject gameObject = zNetScene.GetPrefab("vfx_Burning");

            if (gameObject == null)
            {
                return;
            }

            Transform[] transforms = gameObject.GetComponentsInChildren<Transform>();
            if (transforms == null)
                return;

            foreach (Transform child in transforms)
            {

                if (child.name.Contains("flames (1)"))
                {
                    child.localScale = flameScale.Value;
                }

            }

        }

        /// <summary>
        /// Runs the same transform-scaling pass as LiveBurning, applied to smoke_world children of
        /// vfx_Poison with poisonScale.
        /// </summary>
        private void LivePoison(ZNetScene zNetScene)
        {

            if (zNetScene == null)
            {
                return;
            }

            GameObject gameObject = zNetScene.GetPrefab("vfx_Poison");

            if (gameObject == null)
            {
                return;
            }

            Transform[] transforms = gameObject.GetComponentsInChildren<Transform>();
            if (transforms == null)
                return;

            foreach (Transform child in transforms)
            {

                if (child.name.Contains("smoke_world"))
                {
                    child.localScale = poisonScale.Value;
                }

            }

        }
        /// <summary>
        /// All four name substrings receive the same taredScale, so the whole tar effect scales
        /// together. A child matching several substrings is simply set to the same value again.
        /// </summary>
        private void LiveTar(ZNetScene zNetScene)
        {
            if (zNetScene == null)
            {
                return;
            }

            GameObject gameObject = zNetScene.GetPrefab("vfx_Tared");

            if (gameObject == null)
            {
                return;
            }

            Transform[] transforms = gameObject.GetComponentsInChildren<Transform>();
            if (transforms == null)
                return;

            foreach (Transform child in transforms)
            {

                if (child.name.Contains("tardrop"))
                {
                    child.localScale = taredScale.Value;
                }
                if (child.name.Contains("splush"))
                {
                    child.localScale = taredScale.Value;

                }
                if (child.name.Contains("flow"))
                {
                    child.localScale = taredScale.Value;

                }
                if (child.name.Contains("blob_splat"))
                {
                    child.localScale = taredScale.Value;

                }

            }
        }
        /// <summary>
        /// Writes the current entry values back to the .cfg file when the plugin object is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Config.Save();
        }
        /// <summary>
        /// Watches only this plugin's .cfg name under the config folder. The synchronizing object
        /// routes events through BepInEx's threading helper, so Config.Reload and the Live handlers
        /// run on Unity's main thread rather than the watcher's thread.
        /// </summary>
        private void SetupWatcher()
        {
            FileSystemWatcher watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Reload re-reads the file into the bound entries, and values that change raise
        /// SettingChanged, which runs the handlers wired in Awake. Any exception is caught and
        /// logged, so a malformed file leaves the plugin running with the values it already had.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                ParticleControlLogger.LogDebug("ReadConfigValues called");
                Config.Reload();
            }
            catch
            {
                ParticleControlLogger.LogError($"There was an issue loading your {ConfigFileName}");
                ParticleControlLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        #region ConfigOptions
        /// <summary>
        /// Appends a sync tag to the description, binds the entry, registers it with ConfigSync and
        /// sets whether the server's value governs it. For example, rain is passed false and ends
        /// up described as "... Vanilla is 1000 [Not Synced with Server]". Because
        /// synchronizedSetting defaults to true, callers must pass false to keep an entry local.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }
        /// <summary>
        /// Wraps the text in a ConfigDescription with no value range, then defers to the overload
        /// above.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) => config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        #endregion
        #region ConfigurationManager

        /// <summary>
        /// The fields follow the shape the BepInEx configuration manager reads by reflection from
        /// an entry's tags, which is why they are marked as used implicitly.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly]
            public int? Order = null;
            [UsedImplicitly]
            public bool? Browsable = null;
            [UsedImplicitly]
            public string? Category = null;
            [UsedImplicitly]
            public Action<ConfigEntryBase>? CustomDrawer = null;


        }

        /// <summary>
        /// Validator for KeyboardShortcut entries that accepts and returns any value unchanged. Its
        /// only effect is a description line listing every key code the current input backend
        /// supports.
        /// </summary>
        class AcceptableShortcuts : AcceptableValueBase
        {
            public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
            {
            }

            public override object Clamp(object value) => value;
            public override bool IsValid(object value) => true;

            public override string ToDescriptionString() =>
                "# Acceptable values: " + string.Join(", ", UnityInput.Current.SupportedKeyCodes);
        }

        #endregion
    }

    public static class KeyboardExtensions
    {
        /// <summary>
        /// Returns true only on the frame the main key goes down while all modifiers are held, and
        /// never when the main key is None. For example, Ctrl+K is true on the frame K is pressed
        /// with Ctrl already down.
        /// </summary>
        public static bool IsKeyDown(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }

        /// <summary>
        /// Applies the same test, but is true on every frame the main key stays held.
        /// </summary>
        public static bool IsKeyHeld(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }
    }


}
