// The start: a short console host that plays the mod loader's part (load the plug-ins of a game
// folder onto a hidden manager object) and the game's part (players, directors, a generated level
// and the frame loop), and turns typed commands into a player's input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KeysMonster.Example
{
    /// <summary>
    /// Host of the example: Main loads plug-ins first, then starts the game, then feeds each
    /// console line to Execute until it returns false or input ends.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Shown when a command is unknown or its arguments don't fit, because every guarded case
        /// in Execute falls through to the default branch.
        /// </summary>
        public const string Usage = "commands: run SECONDS | press KEY | walk X Z | noise X Z | hit N | grab | level | status | quit";

        /// <summary>The loader's part: every [BepInPlugin] class of every DLL under BepInEx/plugins, on one hidden object.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string gameDir)
        {
            Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // HideAndDontSave includes the DontSave bit, which EngineLoop.LoadScene checks, so the
            // plug-in components on this object survive every NextLevel.
            var manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            var plugins = new List<BaseUnityPlugin>();
            // Searches the plugins folder recursively, so DLLs in nested folders are loaded too;
            // the folder must exist, or GetFiles throws.
            foreach (string dll in Directory.GetFiles(Path.Combine(gameDir, "BepInEx", "plugins"), "*.dll", SearchOption.AllDirectories))
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                    {
                        Console.WriteLine($"[host] Loading [{meta.Name} {meta.Version}]");
                        // Records each plug-in's DLL under its GUID before AddComponent, so the
                        // plug-in's Awake can already look up its own location.
                        BepInEx.Bootstrap.Chainloader.PluginLocations[meta.GUID] = dll;
                        // The manager is active, so AddComponent runs the plug-in's Awake and
                        // OnEnable here, before the game objects exist.
                        plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                        Console.WriteLine($"[host] Config file: {Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg")}");
                    }
            // Lists every method that any Harmony instance has patched by the time all plug-ins
            // are awake, as Type.Method.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Console.WriteLine($"[host] {patched.Count} methods patched: {string.Join(", ", patched)}");
            return plugins;
        }

        /// <summary>The game's part: the local player, the directors and the first level.</summary>
        public static PlayerAvatar StartGame(bool multiplayer)
        {
            var game = new GameObject("Game");
            // gameMode 1 marks a multiplayer game and 0 a single-player one.
            game.AddComponent<GameManager>().gameMode = multiplayer ? 1 : 0;
            game.AddComponent<GameDirector>();
            UnityEngine.Object.DontDestroyOnLoad(game);
            var player = new GameObject("Player").AddComponent<PlayerAvatar>();
            // Marked persistent so the LoadScene inside NextLevel does not destroy the player; the
            // Game object is kept the same way above.
            UnityEngine.Object.DontDestroyOnLoad(player);
            player.playerName = "Player";
            // The player is listed before the enemy director and the level exist, so both can find
            // it when they wake.
            GameDirector.instance.PlayerList.Add(player);
            game.AddComponent<EnemyDirector>();
            NextLevel();
            return player;
        }

        /// <summary>Loads the next level's scene, which generates the level; players and directors stay.</summary>
        public static void NextLevel()
        {
            // Destroys every top-level object that is neither persistent nor DontSave, which
            // clears the previous level and its enemies.
            EngineLoop.LoadScene();
            new GameObject("Level").AddComponent<LevelGenerator>();
            // One frame lets the new generator's Start and first Update run before the next
            // command.
            EngineLoop.Frame();
        }

        /// <summary>Ends the game as closing the process would: every object, patch and setting of the room goes.</summary>
        public static void Shutdown()
        {
            // Removes every Harmony patch, whichever plug-in made it, not only those made under
            // the id "host".
            new Harmony("host").UnpatchAll();
            EngineLoop.Reset();
            // Level numbering and the Photon prefab pool are static, so they are reset by hand;
            // EngineLoop.Reset does not touch them.
            LevelGenerator.LevelNumber = 0;
            PhotonNetwork.PrefabPool = new DefaultPool();
        }

        /// <summary>Runs one typed command; false when the player quits.</summary>
        public static bool Execute(string line)
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so "  walk
            // 3 4 " gives three words.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            var player = PlayerAvatar.instance;
            // Each word after the command becomes a number, or NaN when it does not parse, using
            // the invariant culture so "1.5" always works: "walk 3 x" gives [3, NaN].
            float[] numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
            // True only for exactly count arguments that all parsed; "walk 3 x" and "walk 3" both
            // fail, so they print the usage.
            bool Numbers(int count) => numbers.Length == count && numbers.All(n => !float.IsNaN(n));
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                // A negative or missing duration fails the guard and prints the usage.
                case "run" when Numbers(1) && numbers[0] >= 0f: EngineLoop.Run(numbers[0]); break;
                // Key names are matched case-insensitively, so "press space" works; Enum.TryParse
                // also accepts numeric strings.
                case "press" when words.Length == 2 && Enum.TryParse(words[1], true, out Key key):
                    Keyboard.current.Press(key);
                    EngineLoop.Frame();
                    break;
                case "walk" when Numbers(2):
                    var to = new Vector3(numbers[0], 0f, numbers[1]);
                    // Only the horizontal offset decides facing: walking from (0,0,0) to (3,0,4)
                    // gives a step of length 5 and faces (0.6, 0, 0.8).
                    var step = to - player.transform.position;
                    step.y = 0f;
                    // Rotation changes only when the move is longer than 0.1 (0.01 squared), which
                    // keeps LookRotation away from a zero vector.
                    if (step.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(step.normalized);
                    // The player is placed at ground height directly, with no path or collision.
                    player.transform.position = to;
                    EngineLoop.Frame();
                    break;
                case "noise" when Numbers(2): SemiFunc.EnemyInvestigate(new Vector3(numbers[0], 0f, numbers[1]), 20f); break;
                case "hit" when Numbers(1) && numbers[0] >= 1f:
                    var hurt = NearestKey(player);
                    // The damage is truncated to an int (2.7 gives 2), and the direction points
                    // from the player to the enemy.
                    if (hurt) hurt.Enemy.Health.Hurt((int)numbers[0], (hurt.Enemy.transform.position - player.transform.position).normalized);
                    else Console.WriteLine("No Key in the level.");
                    break;
                case "grab":
                    var grabbed = NearestKey(player);
                    if (grabbed) grabbed.Enemy.Rigidbody.Grab(player);
                    else Console.WriteLine("No Key in the level.");
                    break;
                case "level": NextLevel(); break;
                case "status": Console.Write(Status()); break;
                default: Console.WriteLine(Usage); break;
            }
            return true;
        }

        /// <summary>The spawned Key nearest to the player.</summary>
        public static EnemyParent NearestKey(PlayerAvatar player)
            => EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Spawned && e.name.Contains("Keys"))
                .OrderBy(e => Vector3.Distance(e.Enemy.transform.position, player.transform.position)).FirstOrDefault();

        /// <summary>Players, enemies and CaseOh, a line each. The plug-in's own state is read by field name.</summary>
        public static string Status()
        {
            var text = new System.Text.StringBuilder();
            foreach (var p in GameDirector.instance.PlayerList)
                text.AppendLine($"{p.playerName} at {p.transform.position}, health {p.health}{(p.isDisabled ? " (down)" : "")}");
            foreach (var e in EnemyDirector.instance.enemiesSpawned.Where(e => e))
            {
                // An enemy's state comes from the first component that has a non-null field named
                // currentState; without one, the Enemy's own CurrentState is shown.
                var brain = e.Enemy.GetComponents<MonoBehaviour>().Select(c => Field(c, "currentState")).FirstOrDefault(s => s != null);
                string health = e.Enemy.HasHealth ? $"{e.Enemy.Health.healthCurrent}/{e.Enemy.Health.health}" : "-";
                text.AppendLine(e.Spawned
                    ? $"{e.name} [{brain ?? e.Enemy.CurrentState}] health {health} at {e.Enemy.transform.position}"
                    : $"{e.name} [gone]");
            }
            // Only components on top-level objects are searched, and they are matched by type
            // name, so no compile-time reference to the plug-in is needed.
            foreach (var ally in EngineLoop.Roots.SelectMany(r => r.GetComponents<MonoBehaviour>()).Where(c => c.GetType().Name == "CaseOhAlly"))
                text.AppendLine($"CaseOh at {ally.transform.position}, firing {Field(ally, "firing")}, {(float)Field(ally, "lifeTimer"):0.0} s left");
            return text.ToString();
        }

        /// <summary>
        /// Reads public or private instance fields; it gives null when the type has no field of
        /// that name.
        /// </summary>
        private static object Field(object o, string name)
            => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(o);

        public static int Main(string[] args)
        {
            string gameDir = Path.Combine(AppContext.BaseDirectory, "game");
            int at = Array.IndexOf(args, "--game");
            // "--game" needs a following path; without one, the game folder next to the executable
            // is used.
            if (at >= 0 && at + 1 < args.Length) gameDir = Path.GetFullPath(args[at + 1]);
            LoadPlugins(gameDir);
            StartGame(args.Contains("--multiplayer"));
            Console.WriteLine(Usage);
            string line;
            // The loop ends when input closes (ReadLine gives null) or when Execute returns false
            // on quit.
            while ((line = Console.ReadLine()) != null && Execute(line)) { }
            return 0;
        }
    }
}
