/*
 * Spawns Keys through the template and checks what each one gets. It covers the pack size and
 * wiring from KeysSetup, stats from config, config edits picked up at the next level, the visual's
 * grow-in and jaw motion, and an OBJ model replacing the built body. Private fields are read
 * through Game.Get.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static System.FormattableString;

namespace KeysMonster.Tests
{
    /// <summary>The Keys template as the game spawns it: the pack, its wiring and stats, the config, the look.</summary>
    public class TemplatesTests
    {
        /// <summary>No pack but the forced one (level 1 picks no tier-3 enemy), and no ally.</summary>
        static string Quiet(string keys) => $"[Keys]\nExtraPackChance = 0\nDifficultyTier = 3\n{keys}[CaseOh]\nSpawnChance = 0\n";

        [Fact]
        public void SetupSpawnsAWiredPackWithTheConfiguredStats()
        {
            using var game = new Game(Quiet("SwarmSize = 4\nHealth = 250\nBiteDamage = 17\n"));
            // Without ForceSpawnEveryLevel the level starts empty, so every Key counted comes from
            // the explicit EnemySpawn.
            Assert.Empty(game.Keys);
            LevelGenerator.Instance.EnemySpawn(Templates.KeysSetup, new Vector3(8f, 0f, 8f));
            Assert.Equal(4, game.Keys.Length);
            foreach (var key in game.Keys)
            {
                // Each Key must have its body, a visual whose controller points back at it, and
                // the configured bite damage and health.
                Assert.NotNull(Game.Get<Transform>(key, "body"));
                Assert.Same(key, Game.Get<KeysVisual>(key, "visual").controller);
                Assert.Equal(17, Game.Get<GameObject>(key, "hurtCollider").GetComponent<HurtCollider>().playerDamage);
                Assert.Equal(250, key.GetComponent<EnemyHealth>().health);
            }
        }

        [Fact]
        public void AChangedConfigFileReachesTheNextLevelsKeys()
        {
            using var game = new Game(Quiet("ForceSpawnEveryLevel = true\nSwarmSize = 2\nHealth = 100\n"));
            Assert.Equal(2, game.Keys.Length);
            // Edits to the file mid-game must show at the next level: 5 Keys at 300 health, not
            // the 2 at 100 it started with.
            game.SetConfig("Health", "300");
            game.SetConfig("SwarmSize", "5");
            game.Do("level");
            Assert.Equal(5, game.Keys.Length);
            Assert.All(game.Keys, k => Assert.Equal(300, k.GetComponent<EnemyHealth>().healthCurrent));
        }

        [Fact]
        public void TheLookGrowsInAndTheJawDropsWhileBiting()
        {
            using var game = new Game(Quiet("ForceSpawnEveryLevel = true\nSwarmSize = 1\n"));
            var key = Assert.Single(game.Keys);
            var visual = Game.Get<KeysVisual>(key, "visual");
            Transform body = visual.transform.Find("Body"), jaw = visual.transform.Find("Body/Head/Jaw");
            // Just spawned, the body is at a small fraction of full size, and it must reach full
            // size within half a second.
            Assert.InRange(body.localScale.x, 0.04f, 0.2f);
            Assert.True(game.RunUntil(() => body.localScale.x > 0.99f, 0.5f));

            // Walking onto the Key's own position puts the player in reach of an attack.
            game.Do(Invariant($"walk {key.Position.x} {key.Position.z}"));
            Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Attack, 10f));
            // jawRest is the jaw's resting height, and the drop is measured as rest minus the
            // current height.
            float rest = Game.Get<Vector3>(visual, "jawRest").y;
            // Past the chase's open jaw, the bite snaps it wide open and shut.
            game.Do("run 0.2");
            float open = 0f, shut = 1f;
            game.RunUntil(() =>
            {
                // Sampling stops when the attack ends, so only the bite's motion is measured.
                if (key.currentState != EnemyKeys.State.Attack) return true;
                open = Mathf.Max(open, rest - jaw.localPosition.y);
                shut = Mathf.Min(shut, rest - jaw.localPosition.y);
                return false;
            }, 1f);
            // The jaw must drop more than 0.05 at some point and also come back within 0.01 of
            // rest.
            Assert.True(open > 0.05f && shut < 0.01f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AModelFileReplacesTheProceduralBody(bool withModel)
        {
            using var game = new Game(Quiet("ForceSpawnEveryLevel = true\nSwarmSize = 1\n"), prepare: dir =>
            {
                // With no model written, the body stays procedural.
                if (!withModel) return;
                string model = Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins", "KeysMonster", "model")).FullName;
                // Four vertices and two triangles, enough for ObjLoader to return a mesh.
                File.WriteAllText(Path.Combine(model, "keys_model.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nv 0 0 1\nf 1 2 3\nf 1 3 4\n");
            });
            var body = Game.Get<KeysVisual>(Assert.Single(game.Keys), "visual").transform.Find("Body");
            // With the model, Body gets a Model child with a MeshFilter and no Head. Without it,
            // Body gets a Head and no Model.
            Assert.Equal(withModel, body.Find("Model")?.GetComponent<MeshFilter>() != null);
            Assert.Equal(!withModel, body.Find("Head") != null);
        }
    }
}
