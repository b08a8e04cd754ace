/*
 * Drives Keys enemies through their states with the scripted Game harness. Each test builds a game
 * from config text, steps simulated time with RunUntil until a condition holds or a time limit
 * passes, and sends player commands through Do. RunUntil's result tells whether the condition came
 * in time, so a wait asserted false shows that something did not happen yet. States are read from
 * EnemyKeys.currentState.
 */
using System;
using System.Linq;
using KeysMonster.Example;
using UnityEngine;
using Xunit;

namespace KeysMonster.Tests
{
    /// <summary>The Keys' states as a player reaches them: a noise, a grab, blows, and time running out.</summary>
    public class KeysTests
    {
        /// <summary>
        /// Forces a Keys pack every level and sets the CaseOh spawn chance to zero, so no ally
        /// steps in while a Key's states are watched.
        /// </summary>
        const string Pack = "[Keys]\nForceSpawnEveryLevel = true\n[CaseOh]\nSpawnChance = 0\n";

        [Fact]
        public void ANoiseDrawsAKeyAndAGrabSetsItOff()
        {
            using var game = new Game(Pack);
            var key = game.Keys[0];
            // The Key must reach Idle within 3 s before the noise is made, so the noise lands on a
            // Key that is waiting.
            Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Idle, 3f));
            // The noise is placed 4 units along x from the Key. Invariant formatting keeps a
            // comma-decimal culture from breaking the numbers in the command.
            game.Do(FormattableString.Invariant($"noise {key.Position.x + 4f} {key.Position.z}"));
            Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Investigate, 0.5f));

            // The grab acts on whichever Key is nearest the player, which need not be Keys[0].
            // That Key's own Spawn state is waited out first.
            var grabbed = Host.NearestKey(game.Player).GetComponentInChildren<EnemyKeys>();
            game.RunUntil(() => grabbed.currentState != EnemyKeys.State.Spawn, 3f);
            game.Do("grab");
            Assert.True(game.RunUntil(() => grabbed.currentState == EnemyKeys.State.Notice, 0.5f));
            // The grabbing player becomes the Key's visual target.
            Assert.Same(game.Player, grabbed.VisualTarget);
        }

        [Fact]
        public void AKeyIsHurtThenKilledAndDespawns()
        {
            using var game = new Game(Pack);
            // Hits go to the Key nearest the player. Its health starts at 100 here, so a 30-point
            // hit leaves 70.
            var key = Host.NearestKey(game.Player);
            game.Do("hit 30");
            Assert.Equal(70, key.Enemy.Health.healthCurrent);
            Assert.Contains("[sound] keys_hurt1", game.Output);
            // The remaining 70 takes health to zero. The Key is unspawned at once and plays its
            // death sound and impact particles.
            game.Do("hit 70");
            Assert.False(key.Spawned);
            Assert.Contains("[sound] keys_death1", game.Output);
            Assert.True(key.transform.Find("Particles/Impact").GetComponent<ParticleSystem>().isPlaying);
        }

        [Fact]
        public void AStunEndsInAChaseOnlyWithATargetAndAChaseThatRunsOutLeaves()
        {
            // SwarmSize 1 makes Keys[0] the only Key, so it is the one the player walks to and the
            // one that gets stunned.
            using var game = new Game("[Keys]\nForceSpawnEveryLevel = true\nSwarmSize = 1\nChaseSpeed = 1\n[CaseOh]\nSpawnChance = 0\n");
            var key = game.Keys[0];
            // Stuns the Key for 0.5 s, waits for it to enter and then leave Stun, and returns the
            // state it resumes.
            EnemyKeys.State AfterStun()
            {
                key.enemy.StateStunned.Set(0.5f);
                Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Stun, 0.5f));
                Assert.True(game.RunUntil(() => key.currentState != EnemyKeys.State.Stun, 2f));
                return key.currentState;
            }
            Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Idle, 3f));
            // With no target, a stun returns the Key to Idle. Once the player is noticed, the stun
            // returns it to Chase.
            Assert.Equal(EnemyKeys.State.Idle, AfterStun());

            game.WalkTo(key);
            Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Chase, 5f));
            Assert.Equal(EnemyKeys.State.Chase, AfterStun());
            // Out of its sight and reach, the chase runs its 12 s out.
            game.Do("walk -19 -19");
            // The two waits bracket the timeout: no Leave in the first 10 s, then Leave within the
            // next 6.
            Assert.False(game.RunUntil(() => key.currentState == EnemyKeys.State.Leave, 10f));
            Assert.True(game.RunUntil(() => key.currentState == EnemyKeys.State.Leave, 6f));
        }

        [Fact]
        public void AKeyLeavesAndDespawnsWhenItsTimeIsUp()
        {
            using var game = new Game(Pack);
            var key = game.Keys[0];
            // left records whether Leave was ever seen on the way. despawning keeps the time at
            // which Despawn first appeared.
            bool left = false;
            float despawning = -1f;
            Assert.True(game.RunUntil(() =>
            {
                left |= key.currentState == EnemyKeys.State.Leave;
                if (despawning < 0f && key.currentState == EnemyKeys.State.Despawn) despawning = Time.time;
                return !key.enemy.EnemyParent.Spawned;
            }, 330f));
            Assert.True(left);
            // The Key despawns itself 0.7 s in, well before the game would (3 s).
            Assert.InRange(Time.time - despawning, 0.5f, 1.5f);
        }
    }
}
