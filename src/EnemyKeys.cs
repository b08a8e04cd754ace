/*
 * Runs a custom enemy as a state machine that only the host advances, while every machine plays
 * its sounds, particles and bite window from the replicated state. Awake hooks the component into
 * the surrounding enemy framework's spawn, vision, investigate, hurt, death and grab events and
 * builds the sounds. Those callbacks and HostUpdate change currentState through UpdateState, which
 * resets the per-state timer and impulse flag and sends the new state and target view ID to other
 * clients by RPC. Each state method does one-time setup while stateImpulse is set, then counts
 * stateTimer down. Present runs every frame on all machines and detects state entry by comparing
 * against presentedState, while two statics let instances alert each other and share a chant
 * cooldown.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace KeysMonster
{
    /// <summary>
    /// Host-side brain for Keys. Reuses the game's enemy framework: the EnemyParent
    /// spawns it, EnemyVision reports seen players, EnemyStateInvestigate reports
    /// noises, and EnemyHealth/grab handle getting hurt. Movement goes through the
    /// enemy's NavMeshAgent.
    /// </summary>
    public class EnemyKeys : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled instances, filled in OnEnable and emptied in OnDisable and
        /// OnDestroy; StateNotice walks it to alert nearby calm instances.
        /// </summary>
        internal static readonly List<EnemyKeys> All = new List<EnemyKeys>();
        /// <summary>
        /// Time.time of the last full chant by any instance. Starting at -999 means the first
        /// Notice always clears the 5.5 second gap in Present.
        /// </summary>
        private static float lastFullChant = -999f;

        public enum State
        {
            /// <summary>
            /// States cross the network as their int value (UpdateState casts, KeysStateRPC casts
            /// back), so every client must share this exact order.
            /// </summary>
            Spawn, Idle, Roam, Investigate, Notice, Chase, Attack, Stun, Leave, Despawn
        }

        /// <summary>
        /// Written by UpdateState on the host and by KeysStateRPC on clients; Present reads it on
        /// every machine.
        /// </summary>
        public State currentState;

        internal Enemy enemy;
        private PhotonView photonView;
        private EnemyParent enemyParent;
        private Transform body;
        private Rigidbody bodyRigidbody;
        private GameObject hurtCollider;
        private KeysVisual visual;
        private ParticleSystem particleBits;
        private ParticleSystem particleDirectionalBits;
        private ParticleSystem particleImpact;

        private Sound sfxChant;
        private Sound sfxCall;
        private Sound sfxWhisper;
        private Sound sfxBite;
        private Sound sfxHurt;
        private Sound sfxDeath;
        private Sound sfxSpawn;
        private Sound sfxJingle;

        /// <summary>
        /// Countdown for the current state. UpdateState zeroes it and each state's impulse block
        /// sets its real length.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// True on the first tick in a state; each state method clears it after its setup. Starting
        /// true gives the first state its setup.
        /// </summary>
        private bool stateImpulse = true;
        private Vector3 agentDestination;
        private PlayerAvatar playerTarget;
        /// <summary>
        /// Cooldown after a grab has triggered Notice: further grabs are ignored until it runs out
        /// (30 seconds).
        /// </summary>
        private float grabAggroTimer;
        /// <summary>
        /// Negative means no pending alert. Alert stores a positive delay and HostUpdate fires
        /// Notice when it crosses below zero.
        /// </summary>
        private float alertDelay = -1f;
        private PlayerAvatar alertPlayer;
        /// <summary>
        /// Shared by the hunting and idle whisper loops in Present, so a state change carries its
        /// remaining time over unless an entry case resets it.
        /// </summary>
        private float whisperTimer;
        private float biteTimer;
        private Vector3 lastBodyPosition;
        /// <summary>
        /// Smoothed horizontal speed in units per second, capped at 12; only the jingle loop reads
        /// it.
        /// </summary>
        private float bodySpeed;
        /// <summary>
        /// -1 matches no state, so the first Present after enabling always counts as entering the
        /// current state and plays its entry sound.
        /// </summary>
        private State presentedState = (State)(-1);

        internal PlayerAvatar VisualTarget => playerTarget;
        internal bool IsStunnedVisual => currentState == State.Stun || (enemy && enemy.CurrentState == EnemyState.Stunned);
        internal Vector3 Position => body ? body.position : transform.position;

        /// <summary>
        /// Angle in degrees between the body's up axis and world up, or 0 when there is no body.
        /// </summary>
        internal float Tilt => body ? Vector3.Angle(body.up, Vector3.up) : 0f;

        // The host (master client / single player) is the only one who decides.
        // Everyone else just reads the RPCs and the network transform.
        private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        // States it will abandon to answer something else. Hunting is never interrupted.
        private bool Calm => currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate || currentState == State.Leave;

        /// <summary>
        /// Resolves the body as the child named "Rigidbody" of this object's parent; every later
        /// lookup (hurt collider, visual, grab events, jingle source) hangs off it and is skipped
        /// when it is missing.
        /// </summary>
        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            Transform root = transform.parent;
            enemyParent = GetComponentInParent<EnemyParent>();

            body = root ? root.Find("Rigidbody") : null;
            if (body)
            {
                // The hurt collider starts disabled below, so it can only damage while Present
                // enables it during Attack.
                Transform hurt = body.Find("Mesh/Main Animation/Hurt Collider");
                hurtCollider = hurt ? hurt.gameObject : null;
                visual = body.GetComponentInChildren<KeysVisual>(true);
                if (visual)
                {
                    visual.controller = this;
                    visual.follow = body;
                }
                lastBodyPosition = body.position;
            }
            if (hurtCollider)
            {
                hurtCollider.SetActive(false);
            }

            // Particles played on death
            Transform effects = enemyParent ? enemyParent.transform : root ? root.parent : null;
            if (effects)
            {
                particleBits = FindParticles(effects, "Particles/Bits");
                particleDirectionalBits = FindParticles(effects, "Particles/Directional Bits");
                particleImpact = FindParticles(effects, "Particles/Impact");
            }

            // Each event hook is optional: a missing component just leaves that reaction unwired.
            EnemyHealth health = GetComponent<EnemyHealth>();
            if (health)
            {
                health.onHurt.AddListener(OnHurt);
                health.onDeath.AddListener(OnDeath);
            }
            EnemyStateSpawn spawn = GetComponent<EnemyStateSpawn>();
            if (spawn)
            {
                spawn.OnSpawn.AddListener(OnSpawn);
            }
            EnemyVision vision = GetComponent<EnemyVision>();
            if (vision)
            {
                vision.onVisionTriggered.AddListener(OnVision);
            }
            EnemyStateInvestigate investigate = GetComponent<EnemyStateInvestigate>();
            if (investigate)
            {
                investigate.onInvestigateTriggered.AddListener(OnInvestigate);
            }
            EnemyRigidbody grab = body ? body.GetComponent<EnemyRigidbody>() : null;
            if (grab)
            {
                grab.onGrabbed.AddListener(OnGrabbed);
            }

            // Config volume scales every sound's base volume and defaults to 1 when the setting is
            // absent.
            float volume = Plugin.KeysVolume != null ? Plugin.KeysVolume.Value : 1f;
            sfxChant = Assets.MakeSound(Assets.Chant, 0.8f * volume, 1.00f, 0.04f, 1.8f);
            // Call falls back to the chant clips when it has none, and Whisper falls back to the
            // call clips.
            sfxCall = Assets.MakeSound(Assets.Call.Length > 0 ? Assets.Call : Assets.Chant, 0.7f * volume, 1.00f, 0.08f, 1.6f);
            sfxWhisper = Assets.MakeSound(Assets.Whisper.Length > 0 ? Assets.Whisper : Assets.Call, 0.4f * volume, 0.97f, 0.12f, 1.1f);
            sfxBite = Assets.MakeSound(Assets.Bite, 0.55f * volume, 1.00f, 0.12f, 1.0f);
            sfxHurt = Assets.MakeSound(Assets.Hurt, 0.6f * volume, 1.0f, 0.1f, 1.2f);
            sfxDeath = Assets.MakeSound(Assets.Death, 0.75f * volume, 1.0f, 0.06f, 1.5f);
            sfxSpawn = Assets.MakeSound(Assets.Spawn, 0.5f * volume, 1.0f, 0.08f, 1.2f);
            sfxJingle = Assets.MakeSound(Assets.Jingle, 0.32f * volume, 1.0f, 0.05f, 1f);
            // The jingle loop plays on the body's own AudioSource.
            Transform source = body ? body.Find("Audio Source") : null;
            // With no "Audio Source" child the source stays null, and Present then skips the
            // jingle loop entirely.
            sfxJingle.Source = source ? source.GetComponent<AudioSource>() : null;
        }

        /// <summary>
        /// Returns null when the path or the component is missing; OnDeath checks each result
        /// before playing it.
        /// </summary>
        private static ParticleSystem FindParticles(Transform root, string path)
        {
            Transform t = root.Find(path);
            return t ? t.GetComponent<ParticleSystem>() : null;
        }

        /// <summary>
        /// Resetting lastBodyPosition stops the first speed sample after re-enabling from seeing a
        /// jump from wherever the body was before.
        /// </summary>
        private void OnEnable()
        {
            if (!All.Contains(this))
            {
                All.Add(this);
            }
            presentedState = (State)(-1);
            if (body)
            {
                lastBodyPosition = body.position;
            }
            bodySpeed = 0f;
        }

        /// <summary>
        /// Turns the hurt collider off so a disabled enemy leaves no active damage volume behind.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
            if (hurtCollider)
            {
                hurtCollider.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Present runs before the host logic, so on the host it shows the state as it stood at
        /// frame start. An exception in either is caught and passed to Plugin.LogOnce, and a throw
        /// in Present also skips HostUpdate that frame.
        /// </summary>
        private void Update()
        {
            if (!enemy)
            {
                return;
            }
            try
            {
                Present();
                if (IsHost)
                {
                    HostUpdate();
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("keys-update", $"EnemyKeys update failed: {e}");
            }
        }

        /// <summary>
        /// Host-only upright keeper for the physics body. The Rigidbody is fetched lazily because
        /// Awake never caches it.
        /// </summary>
        private void FixedUpdate()
        {
            if (!enemy || !IsHost)
            {
                return;
            }
            if (!bodyRigidbody)
            {
                bodyRigidbody = body ? body.GetComponent<Rigidbody>() : null;
                if (!bodyRigidbody)
                {
                    return;
                }
            }
            if (bodyRigidbody.isKinematic)
            {
                return;
            }
            // Stunned or grabbed: physics owns the rotation.
            if (currentState == State.Stun || enemy.IsStunned() || (enemy.HasRigidbody && enemy.Rigidbody.grabbed))
            {
                if (bodyRigidbody.constraints != RigidbodyConstraints.None)
                {
                    bodyRigidbody.constraints = RigidbodyConstraints.None;
                }
                return;
            }
            Quaternion current = bodyRigidbody.rotation;
            float tilt = Vector3.Angle(current * Vector3.up, Vector3.up);
            // Under half a degree of tilt counts as standing, and only yaw is left free.
            if (tilt < 0.5f)
            {
                // Standing: lock the tilt axes.
                if (bodyRigidbody.constraints != (RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ))
                {
                    bodyRigidbody.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
                }
                return;
            }
            // Tilted: rotate it back upright, keeping its heading.
            Vector3 facing = Vector3.ProjectOnPlane(current * Vector3.forward, Vector3.up);
            if (facing.sqrMagnitude < 0.01f)
            {
                facing = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            }
            if (facing.sqrMagnitude < 0.01f)
            {
                facing = Vector3.forward;
            }
            Quaternion upright = Quaternion.LookRotation(facing.normalized, Vector3.up);
            if (bodyRigidbody.constraints != RigidbodyConstraints.None)
            {
                bodyRigidbody.constraints = RigidbodyConstraints.None;
            }
            Vector3 angular = bodyRigidbody.angularVelocity;
            // X and Z spin are cancelled while yaw spin is kept, then the body turns toward
            // upright at up to 260 degrees per second. At a 0.02 fixed step that is 5.2 degrees a
            // step, so a 90 degree tilt needs about 18 steps.
            bodyRigidbody.angularVelocity = new Vector3(0f, angular.y, 0f);
            bodyRigidbody.MoveRotation(Quaternion.RotateTowards(current, upright, 260f * Time.fixedDeltaTime));
        }

        // ---------------------------------------------------------------- host brain

        private void HostUpdate()
        {
            // Advances the cooldowns and any pending alert, applies the framework's despawn and
            // stun overrides, then runs the current state. A state changed here runs its new
            // method in this same frame with stateImpulse set.
            if (grabAggroTimer > 0f)
            {
                grabAggroTimer -= Time.deltaTime;
            }
            if (alertDelay >= 0f)
            {
                alertDelay -= Time.deltaTime;
                // The delayed alert fires only if this enemy is still calm, the player is still
                // valid and it is not stunned; the stored player is cleared either way.
                if (alertDelay < 0f)
                {
                    if (Calm && TargetValid(alertPlayer) && !enemy.IsStunned())
                    {
                        playerTarget = alertPlayer;
                        UpdateState(State.Notice);
                    }
                    alertPlayer = null;
                }
            }

            // the game is despawning this enemy
            if (enemy.CurrentState == EnemyState.Despawn && !enemy.IsStunned())
            {
                UpdateState(State.Despawn);
            }
            // getting hit always interrupts; stunned things do not hunt
            if (enemy.IsStunned())
            {
                // Comes after the despawn check, so a stunned enemy stays in Stun; despawn is only
                // entered when not stunned.
                UpdateState(State.Stun);
            }

            switch (currentState)
            {
                case State.Spawn: StateSpawn(); break;
                case State.Idle: StateIdle(); break;
                case State.Roam: StateRoam(); break;
                case State.Investigate: StateInvestigate(); break;
                case State.Notice: StateNotice(); break;
                case State.Chase: StateChase(); break;
                case State.Attack: StateAttack(); break;
                case State.Stun: StateStun(); break;
                case State.Leave: StateLeave(); break;
                case State.Despawn: StateDespawn(); break;
            }
        }

        /// <summary>
        /// Holds for 1.2 seconds, then goes idle.
        /// </summary>
        private void StateSpawn()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                stateTimer = 1.2f; // long enough to hear the rise
            }
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                UpdateState(State.Idle);
            }
        }

        /// <summary>
        /// Warping the agent to the body clears any offset between navigation and the physical body
        /// before a new path starts. While EnemySpawnIdlePause holds, the timer is frozen.
        /// </summary>
        private void StateIdle()
        {
            if (stateImpulse)
            {
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
                stateTimer = UnityEngine.Random.Range(1.5f, 4.5f);
                stateImpulse = false;
            }

            if (SemiFunc.EnemySpawnIdlePause())
            {
                return;
            }

            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                UpdateState(State.Roam);
            }
            // Checked after the timer, so if both fire in one frame Leave wins, as the later
            // UpdateState.
            if (SemiFunc.EnemyForceLeave(enemy))
            {
                UpdateState(State.Leave);
            }
        }

        /// <summary>
        /// Picks a level point 5 to 15 units away, or any within 999, jitters it by up to 3 units,
        /// snaps it to the NavMesh within 5 and requires Default-layer ground within 5 below. If
        /// any step fails the destination stays the current position, so the distance check ends
        /// Roam in this same frame.
        /// </summary>
        private void StateRoam()
        {
            if (stateImpulse)
            {
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
                agentDestination = transform.position;
                LevelPoint point = SemiFunc.LevelPointGet(transform.position, 5f, 15f);
                if (!point)
                {
                    point = SemiFunc.LevelPointGet(transform.position, 0f, 999f);
                }
                if (point && NavMesh.SamplePosition(point.transform.position + UnityEngine.Random.insideUnitSphere * 3f, out NavMeshHit navHit, 5f, NavMesh.AllAreas) && Physics.Raycast(navHit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
                {
                    agentDestination = navHit.position;
                }
                stateTimer = 5f; // how long it runs to a point
                stateImpulse = false;
            }

            enemy.NavMeshAgent.SetDestination(agentDestination);
            // The 5 second timer only drains while the body has been still for over 2 seconds, so
            // a roam that keeps moving never times out.
            if (enemy.Rigidbody.notMovingTimer > 2f)
            {
                stateTimer -= Time.deltaTime;
            }
            if (stateTimer <= 0f || Vector3.Distance(transform.position, agentDestination) < 1f)
            {
                UpdateState(State.Idle);
            }
            if (SemiFunc.EnemyForceLeave(enemy))
            {
                UpdateState(State.Leave);
            }
        }

        /// <summary>
        /// OnInvestigate sets agentDestination before switching here. The first tick only resets
        /// the timer and stuck counter; movement starts the next tick and ends within 2 units or
        /// after 5 stuck seconds.
        /// </summary>
        private void StateInvestigate()
        {
            if (stateImpulse)
            {
                stateTimer = 5f;
                enemy.Rigidbody.notMovingTimer = 0f;
                stateImpulse = false;
            }
            else
            {
                enemy.NavMeshAgent.SetDestination(agentDestination);
                enemy.NavMeshAgent.OverrideAgent(3.5f, 12f, 0.25f);
                if (enemy.Rigidbody.notMovingTimer > 2f)
                {
                    stateTimer -= Time.deltaTime;
                }
                if (stateTimer <= 0f || Vector3.Distance(transform.position, agentDestination) < 2f)
                {
                    UpdateState(State.Idle);
                }
            }
            if (SemiFunc.EnemyForceLeave(enemy))
            {
                UpdateState(State.Leave);
            }
        }

        /// <summary>
        /// Stands still facing the target for 1.25 seconds before deciding. On entry, every other
        /// calm instance within 16 units is alerted to the same player with its own 0.25 to 0.9
        /// second delay, so they react staggered.
        /// </summary>
        private void StateNotice()
        {
            if (stateImpulse)
            {
                stateTimer = 1.25f; // the posed moment between seeing and running
                stateImpulse = false;

                // alert the calm ones nearby to the same player
                foreach (EnemyKeys other in All)
                {
                    if (other && other != this && other.Calm && Vector3.Distance(other.Position, Position) < 16f)
                    {
                        other.Alert(playerTarget, UnityEngine.Random.Range(0.25f, 0.9f));
                    }
                }
                CaseOhDirector.OnKeysNotice(playerTarget);
            }
            enemy.NavMeshAgent.ResetPath();
            enemy.NavMeshAgent.Stop(0.1f);
            LookAtTarget();
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                enemy.NavMeshAgent.Stop(0f);
                // A target that vanished or was disabled during the pause sends it back to Idle
                // instead of chasing.
                UpdateState(TargetValid(playerTarget) ? State.Chase : State.Idle);
            }
        }

        /// <summary>
        /// The chase has a 12 second budget that OnVision can top up while the same player stays
        /// seen. Losing the target sends it to Leave, not Idle.
        /// </summary>
        private void StateChase()
        {
            if (!TargetValid(playerTarget))
            {
                UpdateState(State.Leave);
                return;
            }
            Vector3 targetPosition = playerTarget.transform.position;
            enemy.NavMeshAgent.SetDestination(targetPosition);
            Vector3 self = enemy.Rigidbody.transform.position;

            // The first tick only sets the timer and returns after setting the destination, so
            // bite and stuck checks start one tick later.
            if (stateImpulse)
            {
                stateTimer = 12f; // a chase does not get to last forever
                stateImpulse = false;
                return;
            }
            else
            {
                // Close enough on the ground and in height: bite.
                float distance = HorizontalDistance(self, targetPosition);
                float vertical = Mathf.Abs(self.y - targetPosition.y);
                // Bite range is 1.6 units on the ground and under 1.8 in height. For example, a
                // player 1.2 units away but 2 units above does not trigger an attack.
                if (distance < 1.6f && vertical < 1.8f)
                {
                    UpdateState(State.Attack);
                    return;
                }
                // Reached the end of its path but not the player: jump it loose.
                if (Vector3.Distance(self, enemy.NavMeshAgent.GetDestination()) < 1f && Vector3.Distance(self, targetPosition) > 1.5f)
                {
                    enemy.Jump.StuckTrigger(targetPosition - self);
                    enemy.Rigidbody.DisableFollowPosition(1f, 10f);
                }
            }

            // Chase speed comes from config and is reapplied every tick.
            enemy.NavMeshAgent.OverrideAgent(Plugin.KeysChaseSpeed.Value, 14f, 0.25f);

            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                UpdateState(State.Leave);
            }
        }

        /// <summary>
        /// Works in 1.4 second windows while the hurt collider is live. It enters under 1.6 units
        /// but stays while under 2.2, so a target hovering near the edge does not flicker it
        /// between Attack and Chase.
        /// </summary>
        private void StateAttack()
        {
            if (stateImpulse)
            {
                stateTimer = 1.4f; // bite, breath between bites
                stateImpulse = false;
            }
            // Checked after the impulse block, so losing the target on the first tick still ends
            // the attack at once.
            if (!TargetValid(playerTarget))
            {
                UpdateState(State.Idle);
                return;
            }
            Vector3 targetPosition = playerTarget.transform.position;
            enemy.NavMeshAgent.SetDestination(targetPosition);
            // Follows at 85% of chase speed to stay on the target while biting.
            enemy.NavMeshAgent.OverrideAgent(Plugin.KeysChaseSpeed.Value * 0.85f, 14f, 0.25f);
            LookAtTarget();

            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                // still close: the hurt window does the damage; otherwise go back to hunting
                if (HorizontalDistance(enemy.Rigidbody.transform.position, targetPosition) < 2.2f)
                {
                    // Restarting the window keeps the state, so Present's entry case does not run
                    // again and the bite sound loop continues.
                    stateTimer = 1.4f;
                }
                else
                {
                    UpdateState(State.Chase);
                }
            }
        }

        /// <summary>
        /// Renews a 0.1 second agent disable each tick and keeps this transform on the body. When
        /// the stun ends it resumes chasing any still-valid target, even one kept from before the
        /// stun.
        /// </summary>
        private void StateStun()
        {
            enemy.NavMeshAgent.Disable(0.1f);
            transform.position = enemy.Rigidbody.transform.position;
            if (!enemy.IsStunned())
            {
                UpdateState(TargetValid(playerTarget) ? State.Chase : State.Idle);
            }
        }

        /// <summary>
        /// Heads for a level point 25 to 50 units from players, or the point furthest from them.
        /// With no point it stays put and zeroes the spawned timer on the EnemyParent.
        /// </summary>
        private void StateLeave()
        {
            if (stateImpulse)
            {
                LevelPoint point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 25f, 50f, false);
                if (!point)
                {
                    point = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
                }
                if (point)
                {
                    agentDestination = point.transform.position;
                }
                else
                {
                    agentDestination = transform.position;
                    enemy.EnemyParent.SpawnedTimerSet(0f);
                }
                // Clears the target on the host; the RPC for this state change has already gone
                // out with the old target's view ID.
                playerTarget = null;
                stateTimer = 10f;
                stateImpulse = false;
                SemiFunc.EnemyLeaveStart(enemy);
            }
            else
            {
                enemy.NavMeshAgent.SetDestination(agentDestination);
                if (enemy.Rigidbody.notMovingTimer > 2f)
                {
                    stateTimer -= Time.deltaTime;
                }
                // The 10 second timer only drains while stuck for over 2 seconds, as in Roam.
                enemy.NavMeshAgent.OverrideAgent(5f, 12f, 0.25f);
                if (stateTimer <= 0f || Vector3.Distance(transform.position, agentDestination) < 1f)
                {
                    UpdateState(State.Idle);
                }
            }
        }

        /// <summary>
        /// Stops for 0.7 seconds, then asks the EnemyParent to despawn. Setting the timer to 999
        /// keeps that call from repeating on the following ticks.
        /// </summary>
        private void StateDespawn()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                stateTimer = 0.7f;
                enemy.NavMeshAgent.ResetPath();
                // nothing to chase once despawning
                playerTarget = null;
            }
            enemy.NavMeshAgent.Stop(0.1f);
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                stateTimer = 999f;
                enemy.EnemyParent.Despawn();
            }
        }

        // -------------------------------------------------------------- helpers

        private static bool TargetValid(PlayerAvatar player)
        {
            return player && !player.isDisabled;
        }

        /// <summary>
        /// Ignores height: for example (0,0,0) and (3,5,4) give 5.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Turns this transform about the vertical axis only, and does nothing when within 0.1
        /// units horizontally. The slerp factor of 20 times dt takes about a third of the remaining
        /// angle per frame at 60 fps.
        /// </summary>
        private void LookAtTarget()
        {
            if (!playerTarget)
            {
                return;
            }
            Vector3 direction = playerTarget.transform.position - enemy.Rigidbody.transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
            {
                return;
            }
            Quaternion look = Quaternion.LookRotation(direction.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, look, 20f * Time.deltaTime);
        }

        /// <summary>
        /// Queues a delayed Notice for HostUpdate. A second Alert before the delay runs out
        /// replaces both the player and the delay.
        /// </summary>
        internal void Alert(PlayerAvatar player, float delay)
        {
            if (!IsHost || !TargetValid(player) || !Calm)
            {
                return;
            }
            alertPlayer = player;
            alertDelay = delay;
        }

        // ---------------------------------------------------------------- states (networked)

        private void UpdateState(State next)
        {
            if (!IsHost || next == currentState)
            {
                return;
            }
            stateTimer = 0f;
            stateImpulse = true;
            currentState = next;
            if (GameManager.Multiplayer() && photonView)
            {
                int targetView = playerTarget && playerTarget.photonView ? playerTarget.photonView.ViewID : -1;
                photonView.RPC("KeysStateRPC", RpcTarget.Others, (int)next, targetView);
            }
        }

        /// <summary>
        /// Ignored unless SemiFunc.MasterOnlyRPC accepts the sender. Clients set only state and
        /// target, since they never run the state methods that use timers.
        /// </summary>
        [PunRPC]
        private void KeysStateRPC(int state, int targetViewId, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            currentState = (State)state;
            playerTarget = targetViewId >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(targetViewId) : null;
        }

        // ---------------------------------------------------------------- unity events

        public void OnSpawn()
        {
            if (IsHost && SemiFunc.EnemySpawn(enemy))
            {
                playerTarget = null;
                alertDelay = -1f;
                UpdateState(State.Spawn);
                stateImpulse = true;
            }
        }

        /// <summary>
        /// Plays the hurt sound wherever the event fires. On the host, being hurt while leaving
        /// turns it back to Idle.
        /// </summary>
        public void OnHurt()
        {
            Assets.Play(sfxHurt, Position);
            if (IsHost && currentState == State.Leave)
            {
                UpdateState(State.Idle); // look again instead of running away
            }
        }

        /// <summary>
        /// Death effects play wherever the event fires; only the host despawns. Directional bits
        /// face away from the hurt direction when it is non-zero.
        /// </summary>
        public void OnDeath()
        {
            // camera shake, particles and sound for the death on every machine
            Vector3 position = Position;
            try
            {
                GameDirector.instance.CameraShake.ShakeDistance(3f, 3f, 8f, position, 0.5f);
                GameDirector.instance.CameraImpact.ShakeDistance(3f, 3f, 8f, position, 0.1f);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("keys-shake", "Camera shake failed: " + e.Message);
            }
            if (particleImpact)
            {
                particleImpact.Play();
            }
            if (particleBits)
            {
                particleBits.Play();
            }
            if (particleDirectionalBits && enemy.HasHealth)
            {
                Vector3 hurt = enemy.Health.hurtDirection;
                if (hurt.sqrMagnitude > 0.001f)
                {
                    particleDirectionalBits.transform.rotation = Quaternion.LookRotation(-hurt.normalized);
                }
                particleDirectionalBits.Play();
            }
            Assets.Play(sfxDeath, position);
            if (IsHost)
            {
                enemy.EnemyParent.Despawn();
            }
        }

        /// <summary>
        /// A calm enemy that sees a valid player notices it. While stunned the target is still
        /// stored, so StateStun's exit goes straight to Chase.
        /// </summary>
        public void OnVision()
        {
            if (!IsHost || !enemy.HasVision)
            {
                return;
            }
            PlayerAvatar target = enemy.Vision.onVisionTriggeredPlayer;
            if (!TargetValid(target))
            {
                return;
            }

            if (Calm)
            {
                playerTarget = target;
                if (!enemy.IsStunned())
                {
                    UpdateState(State.Notice);
                }
            }
            else if (currentState == State.Chase && target == playerTarget)
            {
                // still visible: give it longer rather than restart the notice beat
                stateTimer = Mathf.Max(stateTimer, 12f);
            }
        }

        /// <summary>
        /// Unlike Calm this leaves out Leave, so noises never pull a leaving enemy back.
        /// </summary>
        public void OnInvestigate()
        {
            if (!IsHost || !enemy.HasStateInvestigate)
            {
                return;
            }
            // only a passing interest; it never overrides a hunt or an alert
            if (currentState == State.Roam || currentState == State.Idle || currentState == State.Investigate)
            {
                agentDestination = enemy.StateInvestigate.onInvestigateTriggeredPosition;
                UpdateState(State.Investigate);
            }
        }

        /// <summary>
        /// Ignored during the cooldown or while hunting, stunned or despawning, since those states
        /// are not Calm.
        /// </summary>
        public void OnGrabbed()
        {
            if (!IsHost || grabAggroTimer > 0f || !Calm)
            {
                return;
            }
            PlayerAvatar grabber = enemy.Rigidbody.onGrabbedPlayerAvatar;
            if (!TargetValid(grabber))
            {
                return;
            }
            grabAggroTimer = 30f;
            playerTarget = grabber;
            if (!enemy.IsStunned())
            {
                UpdateState(State.Notice);
            }
        }

        // ---------------------------------------------------------------- presentation (every machine)

        private void Present()
        {
            float dt = Time.deltaTime;
            Vector3 position = Position;
            if (dt > 0f)
            {
                Vector3 motion = position - lastBodyPosition;
                motion.y = 0f;
                // Exponential smoothing with rate 8: at 60 fps each frame blends about 12.5% of
                // the new sample in, and samples are capped at 12 before blending.
                bodySpeed = Mathf.Lerp(bodySpeed, Mathf.Min(motion.magnitude / dt, 12f), 1f - Mathf.Exp(-8f * dt));
            }
            lastBodyPosition = position;
            bool stunned = IsStunnedVisual;
            bool hunting = currentState == State.Notice || currentState == State.Chase || currentState == State.Attack;

            if (hurtCollider)
            {
                // Damage only happens during Attack and never while stunned, on every machine.
                bool wanted = currentState == State.Attack && !stunned;
                if (hurtCollider.activeSelf != wanted)
                {
                    hurtCollider.SetActive(wanted);
                }
            }

            // one-shot sounds on entering a state, on every machine
            if (presentedState != currentState)
            {
                State from = presentedState;
                presentedState = currentState;
                switch (currentState)
                {
                    case State.Spawn:
                        Assets.Play(sfxSpawn, position);
                        break;
                    case State.Notice:
                        // The 5.5 second cooldown is shared by every instance, so when a group is
                        // alerted at once the first gets the full chant and the rest the shorter
                        // call.
                        if (Time.time - lastFullChant > 5.5f)
                        {
                            lastFullChant = Time.time;
                            Assets.Play(sfxChant, position);
                        }
                        else
                        {
                            // chanted recently: a shorter call instead
                            Assets.Play(sfxCall, position, 0.9f);
                        }
                        // Sets the first whisper 2.2 to 3.2 seconds away; the whisper loop below
                        // skips firing while still in Notice.
                        whisperTimer = UnityEngine.Random.Range(2.2f, 3.2f);
                        break;
                    case State.Chase:
                        // Coming from Notice or Attack keeps the running whisper timer; any other
                        // entry, such as from Stun, speaks after 0.2 seconds.
                        if (from != State.Notice && from != State.Attack)
                        {
                            whisperTimer = 0.2f; // speak soon after starting a chase
                        }
                        break;
                    case State.Attack:
                        // Zero makes the first bite sound play on the first Attack frame.
                        biteTimer = 0f;
                        break;
                    case State.Despawn:
                        Assets.Play(sfxSpawn, position, 0.7f);
                        break;
                }
            }

            // vocal loops while hunting
            if (hunting && !stunned)
            {
                if (enemy.HasVision && enemy.Vision.VisionTransform)
                {
                    // nearby players' eyes are drawn to its face
                    foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                    {
                        if (p && Vector3.Distance(position, p.transform.position) < 8f)
                        {
                            SemiFunc.PlayerEyesOverride(p, enemy.Vision.VisionTransform.position, 0.1f, gameObject);
                        }
                    }
                }
                if (currentState == State.Attack)
                {
                    biteTimer -= dt;
                    if (biteTimer <= 0f)
                    {
                        // A bite sound every 0.26 to 0.34 seconds for as long as Attack lasts.
                        biteTimer = UnityEngine.Random.Range(0.26f, 0.34f);
                        Assets.Play(sfxBite, position);
                    }
                }
                whisperTimer -= dt;
                if (whisperTimer <= 0f && currentState != State.Notice)
                {
                    whisperTimer = UnityEngine.Random.Range(1.8f, 3.4f);
                    // About 40% of these are calls and the rest whispers, every 1.8 to 3.4
                    // seconds.
                    Assets.Play(UnityEngine.Random.value < 0.4f ? sfxCall : sfxWhisper, position, 0.85f);
                }
            }
            else if (!stunned)
            {
                // idle/roaming: an occasional whisper
                if (currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate)
                {
                    whisperTimer -= dt;
                    if (whisperTimer <= 0f)
                    {
                        whisperTimer = UnityEngine.Random.Range(6f, 14f);
                        Assets.Play(sfxWhisper, position, 0.6f);
                    }
                }
            }

            // jingle loop while it moves, pitched by speed
            if (sfxJingle != null && sfxJingle.Source && sfxJingle.Sounds.Length > 0)
            {
                // Jingles while moving faster than 0.5 units per second or while stunned, never in
                // Despawn. Pitch runs from 0.85 at rest to 1.25 at 5 units per second, so 2.5
                // gives 1.05.
                bool jingling = (bodySpeed > 0.5f || stunned) && currentState != State.Despawn;
                sfxJingle.PlayLoop(jingling, 4f, 3f, Mathf.Lerp(0.85f, 1.25f, Mathf.Clamp01(bodySpeed / 5f)));
            }
        }
    }
}
