/*
 * Checks the EnemyDirector patches and the networked path lookup. Each test builds a game from
 * config text, then inspects the director's tier lists, its per-level enemy list and the spawned
 * Keys.
 */
using System.Linq;
using Photon.Pun;
using Xunit;

namespace KeysMonster.Tests
{
    /// <summary>The patches as the game meets them: the pool entry, the extra pack, the path lookup in a networked room.</summary>
    public class PatchesTests
    {
        [Theory]
        [InlineData(1, true)]
        [InlineData(2, true)]
        [InlineData(3, true)]
        [InlineData(1, false)]
        [InlineData(2, false)]
        [InlineData(3, false)]
        public void TheKeysJoinOnlyTheirTiersPoolWhenEnabled(int tier, bool enabled)
        {
            // ExtraPackChance 0 and SpawnChance 0 keep the extra pack and the ally out, so only
            // the pool entry is counted.
            using var game = new Game($"[Keys]\nEnabled = {enabled}\nDifficultyTier = {tier}\nExtraPackChance = 0\n[CaseOh]\nSpawnChance = 0\n");
            var d = EnemyDirector.instance;
            var tiers = new[] { d.enemiesDifficulty1, d.enemiesDifficulty2, d.enemiesDifficulty3 };
            // The configured tier's list must hold exactly one KeysSetup entry, and the other
            // lists none. With tier 2 enabled the counts are 0, 1, 0; when disabled, all three are
            // 0.
            for (int i = 1; i <= 3; i++)
                Assert.Equal(enabled && i == tier ? 1 : 0, tiers[i - 1].Count(s => s == Templates.KeysSetup));
        }

        [Theory]
        [InlineData(true, 0, true, true)]
        [InlineData(false, 0, true, false)]
        [InlineData(false, 100, true, true)]
        [InlineData(true, 100, false, false)]
        public void AnExtraPackJoinsEachLevelWhenForcedOrRolledAndEnabled(bool force, int chance, bool enabled, bool joins)
        {
            // Forced, or rolled at chance 100, the pack joins; chance 0 without force does not;
            // Enabled false keeps it out either way. SwarmSize 2 sets how many Keys a joined pack
            // brings.
            using var game = new Game($"[Keys]\nEnabled = {enabled}\nForceSpawnEveryLevel = {force}\nExtraPackChance = {chance}\nDifficultyTier = 3\nSwarmSize = 2\n[CaseOh]\nSpawnChance = 0\n");
            // Checking two levels shows the choice is made again for each level, not only the
            // first.
            for (int level = 1; level <= 2; level++)
            {
                Assert.Equal(joins, EnemyDirector.instance.enemyList.Contains(Templates.KeysSetup));
                Assert.Equal(joins ? 2 : 0, game.Keys.Length);
                game.Do("level");
            }
        }

        [Fact]
        public void TheNetworkedRoomFindsBothTemplatesByPath()
        {
            using var game = new Game("[Keys]\nForceSpawnEveryLevel = true\nSwarmSize = 2\n[CaseOh]\nSpawnChance = 0\n[Debug]\nEnableHotkeys = true\n", multiplayer: true);
            // Resources.Load must resolve the templates' paths to the very same prefab objects,
            // since a networked room instantiates by path.
            Assert.Same(Templates.KeysPrefab, UnityEngine.Resources.Load(Templates.KeysPath));
            Assert.Same(Templates.AllyPrefab, UnityEngine.Resources.Load(Templates.AllyPath));
            Assert.Equal(2, game.Keys.Length);
            // A positive ViewID shows each Key was given a network view.
            Assert.All(game.Keys, k => Assert.True(k.GetComponent<PhotonView>().ViewID > 0));

            // F10 summons the ally, so it too must come through the networked path with a view id.
            game.Do("press F10");
            Assert.True(CaseOhAlly.Current);
            Assert.True(CaseOhAlly.Current.GetComponent<PhotonView>().ViewID > 0);
        }
    }
}
