/*
 * Runs the plug-in as a player would, through the Game harness. It covers loading and config
 * writing, the command interpreter, a Key noticing and biting, and the CaseOh ally's arrival,
 * lifetime, targeting and fire windows. It also covers the debug hotkeys, voice replacement from
 * the config folder and the ally's network state. Each test writes its config text and may prepare
 * the game folder before start through prepare. It then drives time with RunUntil and commands
 * with Do, reading results from game objects and the captured Output.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace KeysMonster.Tests
{
    /// <summary>The jobs of the start, run as a player runs them: the host loads the plug-in, then commands.</summary>
    public class StartTests
    {
        /// <summary>
        /// Forces a Keys pack each level; tests append their own CaseOh and Debug sections after
        /// it.
        /// </summary>
        const string Pack = "[Keys]\nForceSpawnEveryLevel = true\n";

        [Fact]
        public void PluginLoadsAndWritesItsConfig()
        {
            using var game = new Game("[Keys]\nHealth = 5000\n");
            Assert.Contains("KeysMonster 1.0.1 loaded.", game.Output);
            Assert.Contains("5 methods patched", game.Output);
            string file = File.ReadAllText(game.ConfigPath);
            Assert.Contains("[CaseOh]", file);
            // The written file also holds sections the config text left out, such as CaseOh, with
            // their defaults, SpawnChance 25 among them.
            Assert.Contains("SpawnChance = 25", file);
            // Out-of-range values in the file are clamped to the range the plug-in states.
            Assert.Equal(1000, Plugin.KeysHealth.Value);
        }

        [Fact]
        public void AnUnknownCommandOrABadNumberShowsTheUsageAndTheGameGoesOn()
        {
            using var game = new Game();
            // Execute returns true to keep the game running. An unknown verb and a walk with a
            // non-number both print the usage and go on.
            Assert.True(Example.Host.Execute("jump"));
            Assert.True(Example.Host.Execute("walk 3 north"));
            // Splitting Output on the usage text gives one more piece than there are occurrences,
            // so 2 means the usage was printed twice.
            Assert.Equal(2, game.Output.Split(Example.Host.Usage).Length - 1);
            // Only quit returns false.
            Assert.False(Example.Host.Execute("quit"));
        }

        [Fact]
        public void AKeyNoticesAPlayerChantsAndBites()
        {
            using var game = new Game(Pack + "[CaseOh]\nSpawnChance = 0\n");
            var key = game.Keys[0];
            game.WalkTo(key);
            // Walking to the Key puts it in Notice within 5 s, and its chant plays.
            Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Notice, 5f));
            Assert.Contains("[sound] keys_chant1", game.Output);
            // A bite shows as health below 100; with no BiteDamage set it deals 10.
            Assert.True(game.RunUntil(() => game.Player.health < 100, 10f));
            Assert.Contains("Player took 10 damage", game.Output);
        }

        [Theory]
        [InlineData(100, true, true)]
        [InlineData(0, true, false)]
        [InlineData(100, false, false)]
        public void CaseOhComesWhenAKeyNoticesByChanceOnlyWhenEnabled(int chance, bool enabled, bool comes)
        {
            using var game = new Game(Pack + $"[CaseOh]\nEnabled = {enabled}\nSpawnChance = {chance}\n[Debug]\nEnableHotkeys = true\n");
            game.WalkTo(game.Keys[0]);
            // Any Key may do the noticing. This wait is not asserted, and the short run after it
            // lets the ally's arrival take effect before the check.
            game.RunUntil(() => game.Keys.Any(k => k.currentState == EnemyKeys.State.Notice), 5f);
            game.Do("run 0.1");
            // CaseOhAlly.Current converts to bool by Unity's object test, which is false when no
            // ally exists or it was destroyed.
            Assert.Equal(comes, (bool)CaseOhAlly.Current);
            // Only the disabled case goes on to the hotkey check.
            if (enabled) return;
            // The summon hotkey forces him in all the same.
            game.Do("press F10");
            Assert.True(CaseOhAlly.Current);
        }

        [Fact]
        public void CaseOhLeavesWhenHisTimeIsUpAndDoesNotComeAgainInsideTheCooldown()
        {
            // BiteDamage 1 keeps the player alive, SpawnChance 100 makes the first notice bring
            // the ally, and Cooldown 900 outlasts the whole test.
            using var game = new Game("[Keys]\nForceSpawnEveryLevel = true\nBiteDamage = 1\n[CaseOh]\nSpawnChance = 100\nDuration = 5\nCooldown = 900\n");
            game.WalkTo(game.Keys[0]);
            Assert.True(game.RunUntil(() => CaseOhAlly.Current, 5f));
            // The player lives on, so only Duration sends him away: 5 s, then the 1.3 s leave.
            Assert.False(game.RunUntil(() => !CaseOhAlly.Current, 4.5f));
            // Not gone by 4.5 s but gone within the next 3, which brackets the 6.3 s.
            Assert.True(game.RunUntil(() => !CaseOhAlly.Current, 3f));
            Assert.False(game.Player.isDisabled);
            // Calling the notice hook directly, inside the cooldown, must not bring him back, even
            // at chance 100.
            CaseOhDirector.OnKeysNotice(game.Player);
            Assert.False(CaseOhAlly.Current);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CaseOhZapsAKeyAndKillsOnlyWhenAllowed(bool canKill)
        {
            // RayGunDamage 40 against 100 health takes three zaps to kill when killing is allowed.
            using var game = new Game(Pack + $"SwarmSize = 1\nBiteDamage = 1\n[CaseOh]\nSpawnChance = 0\nRayGunDamage = 40\nRayGunCanKill = {canKill}\n[Debug]\nEnableHotkeys = true\n");
            var key = game.Keys[0];
            var health = key.enemy.Health;
            game.WalkTo(key);
            game.Do("press F10");
            // F10 summons the ally despite SpawnChance 0, and the first zap shows as the Key's
            // stunned look.
            Assert.True(game.RunUntil(() => key.IsStunnedVisual, 8f));
            // This wait is not asserted: when killing is off, health.dead never turns true and the
            // 15 s simply run out.
            game.RunUntil(() => health.dead, 15f);
            Assert.Equal(canKill, health.dead);
            // Without killing, a zap lands only while the health is above the damage: 100, 60, 20.
            if (!canKill) Assert.Equal(20, health.healthCurrent);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CaseOhShootsTheGamesOwnEnemiesOnlyWhenTargetingAll(bool all)
        {
            // With no forced pack and ExtraPackChance 0, the level's own pick is the only enemy,
            // which Single requires.
            using var game = new Game($"[Keys]\nExtraPackChance = 0\nDifficultyTier = 3\n[CaseOh]\nSpawnChance = 0\nTargetAllEnemies = {all}\n[Debug]\nEnableHotkeys = true\n");
            var enemy = EnemyDirector.instance.enemiesSpawned.Single().Enemy;
            // The player stands 3 units short of the enemy on x, summons the ally, then 5 s pass.
            game.Do(FormattableString.Invariant($"walk {enemy.transform.position.x - 3f} {enemy.transform.position.z}"), "press F10", "run 5");
            // Any loss of health shows the ally shot the enemy.
            Assert.Equal(all, enemy.Health.healthCurrent < enemy.Health.health);
        }

        [Fact]
        public void WithFireWindowsCaseOhFiresOnlyInsideThem()
        {
            // The window file is written before start, beside the bundled ally_voice1, so that
            // voice gets a single window from 0.5 to 1 s.
            using var game = new Game(Pack + "SwarmSize = 1\n[CaseOh]\nSpawnChance = 0\n[Debug]\nEnableHotkeys = true\n", prepare: dir =>
                File.WriteAllText(Path.Combine(dir, "BepInEx", "plugins", "KeysMonster", "sounds", "ally_voice1.txt"), "0.5 - 1"));
            game.WalkTo(game.Keys[0]);
            game.Do("press F10");
            var ally = CaseOhAlly.Current;
            bool fired = false, outside = false;
            game.RunUntil(() =>
            {
                // The voice clock may run a frame ahead of the firing it decided.
                fired |= ally.firing;
                // The upper bound allows 0.05 s past the window for that lag.
                outside |= ally.firing && (ally.VoiceTime < 0.5f || ally.VoiceTime > 1.05f);
                return false;
            }, 4f);
            // The ally must fire at least once and never outside the window.
            Assert.True(fired && !outside);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HotkeysWorkOnlyWhenEnabled(bool enabled)
        {
            using var game = new Game($"[Keys]\nExtraPackChance = 0\nDifficultyTier = 3\n[CaseOh]\nSpawnChance = 0\n[Debug]\nEnableHotkeys = {enabled}\n");
            // F9 spawns a Keys pack of three with the default size, and F10 summons the ally.
            game.Do("press F9", "press F10");
            Assert.Equal(enabled ? 3 : 0, game.Keys.Length);
            Assert.Equal(enabled, (bool)CaseOhAlly.Current);
        }

        [Theory]
        [InlineData("caseoh1.ogg", "caseoh1")]
        [InlineData("caseoh2.mp3", "caseoh2")]
        [InlineData("caseoh3.ogg", "ally_voice1")]
        public void AClipInTheConfigFolderReplacesCaseOhsVoice(string file, string voice)
        {
            using var game = new Game("", prepare: dir =>
            {
                string folder = Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config", "KeysMonster")).FullName;
                // When the named file is absent from the test data, a text file is written under
                // that name instead.
                string data = Path.Combine(AppContext.BaseDirectory, "data", file);
                // A file that is not audio is skipped, and the bundled voice stays.
                if (File.Exists(data)) File.Copy(data, Path.Combine(folder, file));
                else File.WriteAllText(Path.Combine(folder, file), "not audio");
            });
            game.Do("run 0.1");
            // Exactly one voice clip is in use: the replacement, named after its file, or the
            // bundled ally_voice1 when nothing loaded.
            Assert.Equal(voice, Assets.AllyVoice.Single().name);
        }

        [Fact]
        public void TheAllysNetworkStateReadsBackTheSameOnTheOtherSide()
        {
            // Duration 5 lets the test catch both the firing and the leaving phase.
            using var game = new Game(Pack + "SwarmSize = 1\n[CaseOh]\nSpawnChance = 0\nDuration = 5\n[Debug]\nEnableHotkeys = true\n");
            game.WalkTo(game.Keys[0]);
            game.Do("press F10");
            var host = CaseOhAlly.Current;
            // Builds a fresh ally from the prefab and feeds it what the host wrote to a writing
            // PhotonStream, read back the way a receiving client reads it.
            CaseOhAlly Remote()
            {
                var remote = UnityEngine.Object.Instantiate(Templates.AllyPrefab).GetComponent<CaseOhAlly>();
                var sent = new PhotonStream(true, null);
                host.OnPhotonSerializeView(sent, default);
                remote.OnPhotonSerializeView(new PhotonStream(false, sent.ToArray()), default);
                return remote;
            }
            Assert.True(game.RunUntil(() => host.firing, 5f));
            var firing = Remote();
            // Position and yaw arrive in the remote's network fields netPosition and netYaw, while
            // aimPoint reads back into the field of the same name.
            Assert.Equal(host.transform.position, Game.Get<Vector3>(firing, "netPosition"));
            Assert.Equal(Game.Get<float>(host, "yaw"), Game.Get<float>(firing, "netYaw"));
            Assert.Equal(Game.Get<Vector3>(host, "aimPoint"), Game.Get<Vector3>(firing, "aimPoint"));
            Assert.True(firing.firing);
            Assert.False(Game.Get<bool>(firing, "leaving"));
            // A second snapshot is taken once the host is leaving, when firing has stopped.
            Assert.True(game.RunUntil(() => Game.Get<bool>(host, "leaving"), 6f));
            var leaving = Remote();
            Assert.False(leaving.firing);
            Assert.True(Game.Get<bool>(leaving, "leaving"));
        }
    }
}
