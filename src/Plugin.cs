/*
 * Entry point of the BepInEx plugin. On load it stores static handles, binds the config and loads
 * sounds, the model and a custom voice clip. It then applies Harmony patch classes one at a time.
 * The config entries are static so other classes read them directly, and ReloadConfig re-reads the
 * file at runtime. Each frame Update polls optional debug hotkeys, which spawn a Keys swarm or
 * summon the ally only for the host inside a generated level. LogOnce suppresses repeated errors
 * by key.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KeysMonster
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID below.
        /// </summary>
        public const string Guid = "karma.keysmonster";
        public const string Name = "KeysMonster";
        public const string Version = "1.0.1";

        /// <summary>
        /// Assigned in Awake; ReloadConfig checks it before use.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Folder that holds the plugin assembly, passed to every asset loader.
        /// </summary>
        internal static string PluginDir;

        // spawn behaviour
        internal static ConfigEntry<bool> KeysEnabled;
        /// <summary>
        /// AcceptableValueRange makes BepInEx clamp the value, so 1 to 3 holds even for hand-edited
        /// config files.
        /// </summary>
        internal static ConfigEntry<int> KeysTier;
        internal static ConfigEntry<float> KeysSpawnWeight;
        internal static ConfigEntry<int> KeysSwarmSize;
        internal static ConfigEntry<bool> KeysForceSpawn;
        internal static ConfigEntry<float> KeysExtraPackChance;

        // enemy stats
        internal static ConfigEntry<int> KeysHealth;
        internal static ConfigEntry<int> KeysBiteDamage;
        internal static ConfigEntry<float> KeysChaseSpeed;
        internal static ConfigEntry<float> KeysVolume;

        // ally
        internal static ConfigEntry<bool> AllyEnabled;
        internal static ConfigEntry<float> AllyChance;
        internal static ConfigEntry<float> AllyCooldown;
        internal static ConfigEntry<float> AllyDuration;
        internal static ConfigEntry<int> AllyDamage;
        internal static ConfigEntry<bool> AllyCanKill;
        internal static ConfigEntry<bool> AllyTargetsAllEnemies;
        internal static ConfigEntry<float> AllyVoiceVolume;

        // debug hotkeys (host / singleplayer only, inside a level)
        internal static ConfigEntry<bool> DebugKeys;
        /// <summary>
        /// A binding of Key.None disables that hotkey, since WasPressed rejects it before indexing
        /// the keyboard.
        /// </summary>
        internal static ConfigEntry<Key> DebugSpawnKeysKey;
        internal static ConfigEntry<Key> DebugSummonAllyKey;

        private Harmony harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = System.IO.Path.GetDirectoryName(Info.Location);
            // Detached to a root object and flagged HideAndDontSave, so the plugin object is not
            // saved to a scene or destroyed with one.
            transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Binding runs before assets and patches, so the static entries exist before anything
            // later in Awake starts.
            BindConfig();

            // Sound failure is logged and startup continues without sound.
            try { Assets.LoadSounds(PluginDir); }
            catch (Exception e) { Log.LogError($"Sound loading failed (the mod keeps working, silently): {e}"); }

            // Unlike the steps around it, an exception here is not caught, so Awake would stop
            // before any patch is applied.
            Assets.LoadModel(PluginDir);

            // The try only covers work done up to the coroutine's first yield; later failures
            // surface inside the coroutine.
            try { StartCoroutine(Assets.LoadCustomVoice(PluginDir, BepInEx.Paths.ConfigPath)); }
            catch (Exception e) { Log.LogWarning($"Custom CaseOh clip scan failed: {e.Message}"); }

            harmony = new Harmony(Guid);
            // Each class is patched separately, so one failing target is logged and the rest still
            // apply.
            PatchSafe(typeof(Patches.EnemyDirectorAwakePatch));
            PatchSafe(typeof(Patches.EnemyDirectorAmountSetupPatch));
            PatchSafe(typeof(Patches.LevelGeneratorStartPatch));
            PatchSafe(typeof(Patches.LevelGeneratorPrefabsLoadPatch));
            PatchSafe(typeof(Patches.ResourcesLoadPatch));

            Log.LogInfo($"{Name} {Version} loaded. KEYS. KEYS. KEYS.");
        }

        void PatchSafe(Type type)
        {
            // CreateClassProcessor reads the Harmony attributes on the given type to find its
            // target and patch methods.
            try { harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { Log.LogError($"Patch {type.Name} failed: {e}"); }
        }

        void BindConfig()
        {
            KeysEnabled = Config.Bind("Keys", "Enabled", true, "Add the Keys to the enemy pool.");
            KeysTier = Config.Bind("Keys", "DifficultyTier", 2,
                new ConfigDescription("Which enemy tier the Keys belong to (1 = small, 2 = medium, 3 = big). Tier 2 enemies start showing up after the first couple of levels; use 1 to meet them right away.",
                    new AcceptableValueRange<int>(1, 3)));
            KeysSpawnWeight = Config.Bind("Keys", "SpawnWeight", 100f,
                new ConfigDescription("How likely the director is to pick the Keys compared with other enemies of the same tier (100 = as common as the most common vanilla enemies).",
                    new AcceptableValueRange<float>(1f, 100f)));
            KeysSwarmSize = Config.Bind("Keys", "SwarmSize", 3,
                new ConfigDescription("How many Keys arrive together each time the director picks them (they hunt as a pack).",
                    new AcceptableValueRange<int>(1, 8)));
            // Percent per level; 0 disables the extra pack and leaves Keys to normal director
            // picks.
            KeysExtraPackChance = Config.Bind("Keys", "ExtraPackChance", 35f,
                new ConfigDescription("Chance (in percent) on every level that a Keys pack is added on top of the normal enemies. Without this they only show up when the game happens to pick them (about 1 in 13 per medium enemy slot). 0 = leave it to the game.",
                    new AcceptableValueRange<float>(0f, 100f)));
            KeysForceSpawn = Config.Bind("Keys", "ForceSpawnEveryLevel", false, "Always add one extra Keys swarm to every level (handy for trying the mod out).");
            KeysHealth = Config.Bind("Keys", "Health", 100,
                new ConfigDescription("Health of a single Key.", new AcceptableValueRange<int>(10, 1000)));
            KeysBiteDamage = Config.Bind("Keys", "BiteDamage", 10,
                new ConfigDescription("Damage of one bite.", new AcceptableValueRange<int>(1, 100)));
            KeysChaseSpeed = Config.Bind("Keys", "ChaseSpeed", 4.5f,
                new ConfigDescription("Movement speed while chasing a player.", new AcceptableValueRange<float>(1f, 10f)));
            KeysVolume = Config.Bind("Keys", "Volume", 1f,
                new ConfigDescription("Volume of the Keys' chanting and other sounds.", new AcceptableValueRange<float>(0f, 2f)));

            AllyEnabled = Config.Bind("CaseOh", "Enabled", true,
                "Commander CaseOh can show up with his ray gun to help when the Keys attack.");
            AllyChance = Config.Bind("CaseOh", "SpawnChance", 25f,
                new ConfigDescription("Chance (in percent) that CaseOh appears when a Key spots a player.",
                    new AcceptableValueRange<float>(0f, 100f)));
            AllyCooldown = Config.Bind("CaseOh", "Cooldown", 75f,
                new ConfigDescription("Seconds before CaseOh can appear again after a visit.",
                    new AcceptableValueRange<float>(0f, 900f)));
            AllyDuration = Config.Bind("CaseOh", "Duration", 31f,
                new ConfigDescription("How many seconds CaseOh stays and fights (31 = two rounds of his clip).",
                    new AcceptableValueRange<float>(5f, 300f)));
            AllyDamage = Config.Bind("CaseOh", "RayGunDamage", 5,
                new ConfigDescription("Damage of every ray gun tick (about three ticks per second while he is firing).",
                    new AcceptableValueRange<int>(0, 200)));
            AllyCanKill = Config.Bind("CaseOh", "RayGunCanKill", true,
                "If false the ray gun only knocks enemies down (like in the meme) and never finishes them off.");
            AllyTargetsAllEnemies = Config.Bind("CaseOh", "TargetAllEnemies", false,
                "If true CaseOh shoots every enemy type, not only the Keys.");
            AllyVoiceVolume = Config.Bind("CaseOh", "VoiceVolume", 1f,
                new ConfigDescription("Volume of CaseOh's sound clip.", new AcceptableValueRange<float>(0f, 2f)));

            DebugKeys = Config.Bind("Debug", "EnableHotkeys", false, "Enable the test hotkeys below (host / singleplayer only, inside a level).");
            // Input System Key values, so the config file stores enum names such as F9.
            DebugSpawnKeysKey = Config.Bind("Debug", "SpawnKeysHotkey", Key.F9, "Adds a Keys swarm to the current level. They float in a few seconds later.");
            DebugSummonAllyKey = Config.Bind("Debug", "SummonCaseOhHotkey", Key.F10, "Summons CaseOh next to you.");
        }

        /// <summary>
        /// Re-reads the config file from disk so edits apply without a restart. With no Instance it
        /// does nothing, and a failure is logged once under its key.
        /// </summary>
        internal static void ReloadConfig()
        {
            try
            {
                if (Instance) Instance.Config.Reload();
            }
            catch (Exception e) { LogOnce("config-reload", $"Could not re-read the config file: {e.Message}"); }
        }

        // ---------------- debug ----------------

        void Update()
        {
            // Returns before touching the keyboard when hotkeys are off, or when the entry is not
            // yet bound.
            if (DebugKeys == null || !DebugKeys.Value) return;
            try
            {
                var keyboard = Keyboard.current;
                if (keyboard == null) return;
                // Both checks run every frame, so both actions fire if both keys go down on the
                // same frame.
                if (WasPressed(keyboard, DebugSpawnKeysKey.Value)) DebugSpawnKeys();
                if (WasPressed(keyboard, DebugSummonAllyKey.Value)) DebugSummonAlly();
            }
            catch (Exception e) { LogOnce("debug-keys", $"Debug hotkeys failed: {e}"); }
        }

        static bool WasPressed(Keyboard keyboard, Key key)
            => key != Key.None && keyboard[key].wasPressedThisFrame;

        static bool InPlayableLevel()
            => LevelGenerator.Instance && LevelGenerator.Instance.Generated
               && EnemyDirector.instance && !SemiFunc.IsMainMenu() && PlayerAvatar.instance;

        static void DebugSpawnKeys()
        {
            // Spawning is host-side only; a client pressing the key gets a log line and nothing
            // else.
            if (!InPlayableLevel() || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                Log.LogInfo("Spawn hotkey ignored: you must be the host and inside a level.");
                return;
            }
            if (!Templates.Ready)
            {
                Log.LogWarning("Spawn hotkey ignored: the Keys prefab is not built yet.");
                return;
            }

            Templates.SeedPools();
            // The swarm is spawned at the local player's position.
            LevelGenerator.Instance.EnemySpawn(Templates.KeysSetup, PlayerAvatar.instance.transform.position);
            Log.LogInfo("Debug: added a Keys swarm to the level.");
        }

        static void DebugSummonAlly()
        {
            if (!InPlayableLevel() || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                Log.LogInfo("Summon hotkey ignored: you must be the host and inside a level.");
                return;
            }
            // The ally cooldown is bypassed for testing, and force summons him even with the ally switched off.
            bool spawned = CaseOhDirector.Summon(PlayerAvatar.instance, force: true);
            Log.LogInfo(spawned ? "Debug: summoned CaseOh." : "Debug: could not summon CaseOh (already here, or the prefab is missing).");
        }

        /// <summary>
        /// Static and shared by every caller, so a key logs at most once for as long as the process
        /// runs.
        /// </summary>
        private static readonly HashSet<string> loggedOnce = new HashSet<string>();

        internal static void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, so later messages under that key
            // are dropped even when their text differs.
            if (loggedOnce.Add(key)) Log.LogError(message);
        }
    }
}
