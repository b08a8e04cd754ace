using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KeysMonster.Example;
using UnityEngine;

namespace KeysMonster.Tests
{
    /// <summary>
    /// A game started through the example host, as a player starts it: a fresh game folder with the
    /// plug-in, its sounds and the given config lines, loaded by the host's loader, then the level.
    /// Disposing it closes the game.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public readonly string Dir;
        public readonly PlayerAvatar Player;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public Game(string config = "", bool multiplayer = false, Action<string> prepare = null)
        {
            Host.Shutdown();
            // A new process starts with no ally cooldown and no recent chant left over.
            typeof(CaseOhDirector).GetField("nextAllowed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            typeof(EnemyKeys).GetField("lastFullChant", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -999f);
            // ...no fire windows read for a clip...
            ((System.Collections.IDictionary)typeof(Assets).GetField("fireWindows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // ...and no model or materials loaded yet.
            Assets.MaterialsReady = false;
            Assets.KeyModelMesh = null;
            Assets.KeyModelTexture = null;
            Assets.KeyModel = null;
            Dir = Directory.CreateTempSubdirectory("keys-game-").FullName;
            string plugin = Path.Combine(Dir, "BepInEx", "plugins", "KeysMonster");
            Directory.CreateDirectory(Path.Combine(plugin, "sounds"));
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugin, "KeysMonster.dll"));
            foreach (string wav in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sounds")))
                File.Copy(wav, Path.Combine(plugin, "sounds", Path.GetFileName(wav)));
            File.WriteAllText(ConfigPath, config);
            prepare?.Invoke(Dir);
            Console.SetOut(output);
            Host.LoadPlugins(Dir);
            Player = Host.StartGame(multiplayer);
        }

        public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "karma.keysmonster.cfg");
        public string Output => output.ToString();

        /// <summary>Runs player commands, one a line.</summary>
        public void Do(params string[] lines)
        {
            foreach (string line in lines) Host.Execute(line);
        }

        /// <summary>Walks the player to a metre from the Key.</summary>
        public void WalkTo(EnemyKeys key) => Do(FormattableString.Invariant($"walk {key.Position.x} {key.Position.z - 1f}"));

        /// <summary>Sets a value in the config file, as a player edits it.</summary>
        public void SetConfig(string key, string value)
            => File.WriteAllLines(ConfigPath, File.ReadAllLines(ConfigPath).Select(l => l.StartsWith(key + " =") ? $"{key} = {value}" : l));

        public EnemyKeys[] Keys => EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Spawned)
            .Select(e => e.GetComponentInChildren<EnemyKeys>(true)).Where(k => k).ToArray();

        /// <summary>Runs frames until the condition holds, at most the given seconds; true if it held.</summary>
        public bool RunUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                if (condition()) return true;
                EngineLoop.Frame();
            }
            return condition();
        }

        public static T Get<T>(object o, string field)
            => (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);

        public void Dispose()
        {
            Host.Shutdown();
            Console.SetOut(console);
            Directory.Delete(Dir, true);
        }
    }
}
