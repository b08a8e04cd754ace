/*
 * Runs a helper that follows a living player, stuns and pushes enemies with a ray, and leaves
 * after a set time. Each frame Update calls HostUpdate on the host or in singleplayer, or
 * RemoteUpdate elsewhere, and then Present on every client. HostUpdate counts down the lifetime,
 * keeps a follow player and target, decides whether to fire, zaps on a fixed tick and walks a
 * NavMesh path. OnPhotonSerializeView sends position, yaw, firing, aimPoint and leaving from host
 * to remotes, and Present builds the scale, gun, beam, light and sounds from those shared fields.
 */
using Photon.Pun;
using UnityEngine;

namespace KeysMonster;

/// <summary>
/// The ally itself: a little bubble-headed spaceman who floats after a living player for a
/// limited time. His ray gun stuns and pushes nearby enemies and, if configured, hurts or kills
/// them. When his voice clip carries fire windows, he fires while the voice is inside one and
/// sweeps his aim when no enemy is in sight; otherwise he fires in bursts at his target. The host
/// simulates him; everyone else interpolates the transform and follows the synced firing line.
/// </summary>
public class CaseOhAlly : MonoBehaviourPun, IPunObservable
{
    /// <summary>
    /// Set by every Awake and cleared only by the OnDestroy of that same instance, so it points at
    /// the most recently created ally.
    /// </summary>
    internal static CaseOhAlly? Current;

    /// <summary>
    /// Host-side only; HostUpdate replaces it with NearestPlayer whenever it is missing or
    /// disabled.
    /// </summary>
    internal PlayerAvatar? followPlayer;

    // visual parts
    private Transform? visual;
    private Transform? gunArm;
    private Transform? muzzle;
    private Transform? beam;
    private Light? muzzleLight;
    private Sound sfxArrive = null!;
    private Sound sfxLeave = null!;
    private Sound sfxZap = null!;
    private Sound sfxVoice = null!;
    // The voice's fire windows, when its clip has them.
    private AudioSource? voiceSource;
    /// <summary>
    /// Each entry is a start (x) and end (y) time in seconds within the voice clip. When this is
    /// non-null, HostUpdate fires only inside a window, and Present restarts the voice instead of
    /// playing zap sounds.
    /// </summary>
    private Vector2[]? voiceWindows;
    /// <summary>
    /// Seconds the voice has been silent; StartVoice resets it and Present restarts the voice once
    /// it passes 0.7.
    /// </summary>
    private float voiceGap;

    // on the wire
    internal bool firing;
    /// <summary>
    /// Once set on the host it is never cleared; it drives the despawn countdown there and the
    /// shrink-out and leave sound on every client.
    /// </summary>
    private bool leaving;
    private Vector3 aimPoint;
    private float yaw;
    /// <summary>
    /// Last synced values; remotes ease toward them in RemoteUpdate.
    /// </summary>
    private Vector3 netPosition;
    private float netYaw;

    // host state
    private float lifeTimer;
    private float leaveTimer;
    private float retargetTimer;
    /// <summary>
    /// Counts down only while a target exists, so the first burst starts after 0.6 s of having one;
    /// after that bursts last 2.4 s with 0.9 s gaps.
    /// </summary>
    private float burstTimer = 0.6f;
    private bool burstOn;
    /// <summary>
    /// Time until the next Zap. It is reset to 0.12 when a burst toggles, so the first hit lands
    /// 0.12 s into the burst and later hits come every 0.33 s.
    /// </summary>
    private float tickTimer;
    private Enemy? target;
    private float pathTimer;
    /// <summary>
    /// Grows while he wants to move but has no usable path; Move teleports him once it passes 2.5
    /// s.
    /// </summary>
    private float stuckTimer;
    private UnityEngine.AI.NavMeshPath path = null!;
    /// <summary>
    /// NavMesh path corners, with cornerIndex as the next corner to walk to.
    /// </summary>
    private Vector3[]? corners;
    private int cornerIndex;
    private bool moving;

    /// <summary>
    /// Rises at 1.8 per second (full size in about 0.56 s) and falls at 1.1 per second while
    /// leaving.
    /// </summary>
    private float appear;       // 0..1 spawn scale-in
    private float zapTimer;
    private bool leaveSoundPlayed;
    /// <summary>
    /// Random phase from 0 to 10 added to Time.time for bob, sway, flicker and free aim. Each
    /// client rolls its own, but free aim only reaches remotes through the synced aimPoint.
    /// </summary>
    private float seed;

    /// <summary>Local playback position of his voice; -1 while it is not playing.</summary>
    internal float VoiceTime
    {
        get
        {
            // -1 is a sentinel meaning no voice is playing.
            return voiceSource && voiceSource.isPlaying ? voiceSource.time : -1f;
        }
    }

    /// <summary>
    /// True in singleplayer too, so a solo game runs the full host simulation.
    /// </summary>
    private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    private void Awake()
    {
        Current = this;
        seed = Random.value * 10f;

        // These child names must match the ones CaseOhBuilder creates; a missing child leaves its
        // field null, and Present skips that part.
        visual = transform.Find("Visual");
        gunArm = visual ? visual.Find("Gun Arm") : null;
        muzzle = gunArm ? gunArm.Find("Muzzle") : null;
        beam = transform.Find("Beam");
        if (beam) beam.gameObject.SetActive(false);
        // Starts almost invisible; Present grows it through appear.
        if (visual) visual.localScale = Vector3.one * 0.001f;

        netPosition = transform.position;
        yaw = netYaw = transform.eulerAngles.y;
        // Gives the gun a point 3 m ahead and 1 m up before any target exists.
        aimPoint = transform.position + transform.forward * 3f + Vector3.up;
        // Falls back to 25 seconds when the config entry is absent.
        lifeTimer = Plugin.AllyDuration != null ? Plugin.AllyDuration.Value : 25f;
        path = new UnityEngine.AI.NavMeshPath();

        // The light is added at runtime under the muzzle and starts dark; Present fades it in
        // while firing.
        if (muzzle)
        {
            var lightGo = new GameObject("Ray Light");
            lightGo.transform.SetParent(muzzle, false);
            muzzleLight = lightGo.AddComponent<Light>();
            muzzleLight.type = LightType.Point;
            muzzleLight.color = new Color(0.35f, 1f, 0.45f);
            muzzleLight.range = 5f;
            muzzleLight.intensity = 0f;
            muzzleLight.shadows = LightShadows.None;
        }

        var voiceVolume = Plugin.AllyVoiceVolume != null ? Plugin.AllyVoiceVolume.Value : 1f;
        sfxArrive = Assets.MakeSound(Assets.AllyArrive, 0.6f, 1f, 0.03f, 2f);
        sfxLeave = Assets.MakeSound(Assets.AllyLeave, 0.55f, 1f, 0.03f, 2f);
        sfxZap = Assets.MakeSound(Assets.AllyZap, 0.4f, 1f, 0.1f, 1.6f);
        // Voice volume is scaled by config, and VolumeRandom is zeroed so the level starts from a
        // fixed value before Present fades it out on leave.
        sfxVoice = Assets.MakeSound(Assets.AllyVoice, 0.95f * voiceVolume, 1f, 0f, 3f);
        sfxVoice.VolumeRandom = 0f;
    }

    private void Start()
    {
        Assets.Play(sfxArrive, transform.position + Vector3.up, 1f);
        // Start runs on every client, so each plays the voice and reads its windows, but only the
        // host's window check decides firing.
        StartVoice();
    }

    /// <summary>Starts his voice and reads its fire windows if the clip has them.</summary>
    private void StartVoice()
    {
        voiceGap = 0f;
        voiceSource = Assets.Play(sfxVoice, HeadPosition(), 1f);
        voiceWindows = voiceSource ? Assets.FireWindows(voiceSource.clip) : null;
    }

    /// <summary>
    /// Window bounds are inclusive: with a window of (1.0, 2.5), a time of exactly 2.5 counts. It
    /// returns false when there are no windows or the voice has stopped, so the host holds fire in
    /// the pause between repeats.
    /// </summary>
    private bool VoiceInFireWindow()
    {
        if (voiceWindows == null || !voiceSource || !voiceSource.isPlaying) return false;
        var t = voiceSource.time;
        foreach (var window in voiceWindows)
            if (t >= window.x && t <= window.y) return true;
        return false;
    }

    private void OnDestroy()
    {
        // The reference check keeps an older ally's destruction from clearing a newer Current.
        if (ReferenceEquals(Current, this)) Current = null;
        if (voiceSource) voiceSource.Stop();
    }

    /// <summary>His mouth: the voice plays from the helmet.</summary>
    private Vector3 HeadPosition() => transform.position + Vector3.up * 1.8f;

    // ---------- update ----------

    private void Update()
    {
        try
        {
            // An exception is logged once under a fixed key. It also skips Present for that frame,
            // because Present runs inside the same try.
            if (IsHost) HostUpdate();
            else RemoteUpdate();

            Present();
        }
        catch (System.Exception ex)
        {
            Plugin.LogOnce("ally-update", $"CaseOh update failed: {ex}");
        }
    }

    private void HostUpdate()
    {
        var dt = Time.deltaTime;

        // After the 1.3 s countdown, leaveTimer is set to 999 so Despawn is not called again on
        // the frames before the object is gone.
        if (leaving)
        {
            firing = false;
            leaveTimer -= dt;
            if (leaveTimer <= 0f)
            {
                leaveTimer = 999f;
                Despawn();
            }
            return;
        }

        lifeTimer -= dt;

        // Falls back to the closest valid player; if none is found, the check below starts
        // leaving.
        if (!PlayerValid(followPlayer)) followPlayer = NearestPlayer();
        var inLevel = LevelGenerator.Instance && LevelGenerator.Instance.Generated;

        // He leaves when his lifetime runs out, when there is no valid player, or when the level
        // is not generated.
        if (lifeTimer <= 0f || !followPlayer || !inLevel)
        {
            leaving = true;
            firing = false;
            leaveTimer = 1.3f;
            return;
        }

        // target search
        retargetTimer -= dt;
        // Invalid targets are dropped every frame, not just on retarget ticks.
        if (!TargetValid(target))
        {
            target = null;
            burstOn = false;
        }

        if (retargetTimer <= 0f)
        {
            // Retargets every 1.1 s while firing and every 0.3 s otherwise. A valid current target
            // can still be swapped for a better one, but a failed search keeps the old one.
            retargetTimer = firing ? 1.1f : 0.3f;
            var best = PickTarget();
            if (best) target = best;
        }

        if (voiceWindows != null)
        {
            // With fire windows, the voice alone decides when he fires.
            firing = VoiceInFireWindow();
        }
        else
        {
            // burst timing toward the current target
            if (target)
            {
                // Toggles between an on phase of 2.4 s and an off phase of 0.9 s; e.g. on at 0.6
                // s, off at 3.0 s, on again at 3.9 s.
                burstTimer -= dt;
                if (burstTimer <= 0f)
                {
                    burstOn = !burstOn;
                    burstTimer = burstOn ? 2.4f : 0.9f;
                    tickTimer = 0.12f;
                }
            }
            else
            {
                burstOn = false;
                // Caps the wait without a target, so a newly found target starts a burst within
                // 0.35 s.
                burstTimer = Mathf.Min(burstTimer, 0.35f);
            }

            // Without voice windows, firing needs both an active burst and a target.
            firing = burstOn && target;
        }

        if (firing)
        {
            if (target)
            {
                // Aim follows the target every frame, and damage ticks run only here, so
                // voice-window fire with no target does no harm.
                aimPoint = TargetPoint(target);
                tickTimer -= dt;
                if (tickTimer <= 0f)
                {
                    tickTimer = 0.33f;
                    Zap(target);
                }
            }
            else
            {
                // Firing with no target happens only in voice-window mode.
                aimPoint = FreeAim();
            }
        }

        Move(dt);
    }

    // Sweep his aim around the player's facing. Raycast it against the world so a wild shot
    // ends on the wall it hits.
    private Vector3 FreeAim()
    {
        // Sweeps yaw by up to ±28° around the player's flattened forward and pitch by about ±0.06,
        // then shortens the 9 m ray to the first world hit.
        var origin = GunOrigin();
        var forward = followPlayer ? followPlayer.transform.forward : transform.forward;
        forward.y = 0f;
        // When the player's flattened forward is near zero, the ally's own facing is used instead.
        if (forward.sqrMagnitude < 0.01f) forward = transform.forward;

        var aim = Quaternion.Euler(0f, Mathf.Sin(Time.time * 2.3f + seed) * 28f, 0f)
                  * forward.normalized;
        aim.y = Mathf.Sin(Time.time * 3.1f + seed) * 0.06f;
        aim.Normalize();

        float dist = 9f;
        if (Physics.Raycast(origin, aim, out var hit, dist, CaseOhDirector.WorldMask(),
                QueryTriggerInteraction.Ignore))
        {
            dist = hit.distance;
        }
        return origin + aim * dist;
    }

    private static bool PlayerValid(PlayerAvatar? player)
        => player && !player.isDisabled;

    private PlayerAvatar? NearestPlayer()
    {
        PlayerAvatar? best = null;
        var bestDist = float.MaxValue;
        if (!GameDirector.instance || GameDirector.instance.PlayerList == null) return null;
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (!PlayerValid(player)) continue;
            // Squared distance is enough to compare distances and avoids a square root.
            var d = (player.transform.position - transform.position).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = player;
            }
        }
        return best;
    }

    /// <summary>
    /// Fixed 1.4 m above his pivot; it is used for line of sight and push direction, while the beam
    /// is drawn from the muzzle.
    /// </summary>
    private Vector3 GunOrigin() => transform.position + Vector3.up * 1.4f;

    private static Vector3 TargetPoint(Enemy enemy)
    {
        // Prefers the centre transform, then the rigidbody, then the enemy root.
        if (enemy.CenterTransform) return enemy.CenterTransform.position;
        if (enemy.HasRigidbody && enemy.Rigidbody) return enemy.Rigidbody.transform.position;
        return enemy.transform.position;
    }

    /// <summary>
    /// A target must be active, spawned, alive, within 16 m of the gun origin, and not blocked by
    /// world geometry.
    /// </summary>
    private bool TargetValid(Enemy? enemy)
    {
        if (!enemy || !enemy.gameObject.activeInHierarchy) return false;
        if (enemy.EnemyParent && !enemy.EnemyParent.Spawned) return false;
        if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return false;
        var point = TargetPoint(enemy);
        var origin = GunOrigin();
        // The squared limit 256 equals 16 m.
        if ((point - origin).sqrMagnitude > 16f * 16f) return false;
        return !Physics.Linecast(origin, point, CaseOhDirector.WorldMask(), QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Picks from all spawned enemies when the config allows; otherwise only from enemies listed in
    /// EnemyKeys.All.
    /// </summary>
    private Enemy? PickTarget()
    {
        Enemy? best = null;
        var bestScore = float.MaxValue;
        var reference = followPlayer ? followPlayer.transform.position : transform.position;

        if (Plugin.AllyTargetsAllEnemies.Value && EnemyDirector.instance &&
            EnemyDirector.instance.enemiesSpawned != null)
        {
            foreach (var parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent && parent.Enemy) Consider(parent.Enemy, reference, ref best, ref bestScore);
            }
        }
        else
        {
            foreach (var key in EnemyKeys.All)
            {
                if (key && key.enemy) Consider(key.enemy, reference, ref best, ref bestScore);
            }
        }

        return best;
    }

    /// <summary>
    /// Scores by distance from the protected point, usually the player, not from the ally. A
    /// stunned enemy 3 m away scores 9 and loses to an unstunned one 8 m away.
    /// </summary>
    private void Consider(Enemy enemy, Vector3 protect, ref Enemy? best, ref float bestScore)
    {
        if (!TargetValid(enemy)) return;
        var score = Vector3.Distance(TargetPoint(enemy), protect);
        if (enemy.IsStunned()) score += 6f; // prefer unstunned enemies
        if (score < bestScore)
        {
            bestScore = score;
            best = enemy;
        }
    }

    /// <summary>
    /// Each hit re-stuns for 1.4 s, so hits every 0.33 s keep the enemy stunned through a whole
    /// burst, and adds an impulse of 5 along the aim plus 1.5 upward.
    /// </summary>
    private void Zap(Enemy enemy)
    {
        var dir = TargetPoint(enemy) - GunOrigin();
        dir = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;

        if (enemy.HasStateStunned && enemy.StateStunned)
            enemy.StateStunned.Set(1.4f);

        if (enemy.HasRigidbody && enemy.Rigidbody && enemy.Rigidbody.rb)
            enemy.Rigidbody.rb.AddForce(dir * 5f + Vector3.up * 1.5f, ForceMode.Impulse);

        // Optional damage by ray; it only finishes an enemy off when killing is allowed.
        var damage = Plugin.AllyDamage.Value;
        if (damage > 0 && enemy.HasHealth && enemy.Health)
        {
            // Without kill permission, damage applies only when current health is strictly greater
            // than it. With damage 10, health 11 drops to 1 and further hits are skipped.
            if (Plugin.AllyCanKill.Value || enemy.Health.healthCurrent > damage)
                enemy.Health.Hurt(damage, dir);
        }
    }

    /// <summary>
    /// Dereferences followPlayer without a check; HostUpdate only calls it after returning when
    /// there is no player.
    /// </summary>
    private void Move(float dt)
    {
        var pos = transform.position;
        var playerPos = followPlayer.transform.position;
        var toPlayer = playerPos - pos;
        var verticalGap = Mathf.Abs(toPlayer.y);
        toPlayer.y = 0f;
        var dist = toPlayer.magnitude;

        // Teleports to a spot near the player when he is over 22 m away horizontally, more than 6
        // m off vertically, or stuck for over 2.5 s.
        if (dist > 22f || verticalGap > 6f || stuckTimer > 2.5f)
        {
            stuckTimer = 0f;
            corners = null;
            pos = CaseOhDirector.FindSpot(followPlayer);
            transform.position = pos;
            return;
        }

        pathTimer -= dt;
        if (pathTimer <= 0f)
        {
            pathTimer = 0.35f;
            // Hysteresis: he starts moving beyond 3.4 m and stops only within 2.6 m, so he does
            // not flicker at a single threshold.
            moving = dist > (moving ? 2.6f : 3.4f);
            corners = null;
            if (moving)
            {
                // Head for a spot a little way from the player, on his own side of them.
                var awayFromPlayer = -toPlayer;
                var dir = awayFromPlayer.sqrMagnitude > 0.01f ? awayFromPlayer.normalized : Vector3.back;
                // The goal sits 2.3 m from the player toward the ally; e.g. with the ally 10 m
                // east of the player, the goal is 2.3 m east of the player.
                var lead = playerPos + dir * 2.3f;
                var filter = CaseOhDirector.Filter();
                if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var fromHit, 2f, filter) &&
                    UnityEngine.AI.NavMesh.SamplePosition(lead, out var toHit, 2.5f, filter) &&
                    UnityEngine.AI.NavMesh.CalculatePath(fromHit.position, toHit.position, filter,
                        path) &&
                    path.status != UnityEngine.AI.NavMeshPathStatus.PathInvalid)
                {
                    corners = path.corners;
                    // Corner 0 is his own sampled start, so walking begins at corner 1.
                    cornerIndex = corners.Length > 1 ? 1 : 0;
                }
            }
        }

        var travel = Vector3.zero;
        if (moving)
        {
            if (corners != null && cornerIndex < corners.Length)
            {
                stuckTimer = 0f;
                // Moves at 7.5 m/s when more than 8 m away, otherwise at 4.6 m/s.
                var step = (dist > 8f ? 7.5f : 4.6f) * dt;
                var to = corners[cornerIndex] - pos;
                // Snaps onto the corner when it is within one step, so he never overshoots it.
                if (to.magnitude <= step)
                {
                    pos = corners[cornerIndex];
                    cornerIndex++;
                }
                else
                {
                    pos += to.normalized * step;
                }
                // The direction toward the corner feeds the facing below.
                travel = to;
            }
            else
            {
                // Wanting to move with no path counts toward the 2.5 s teleport.
                stuckTimer += dt;
            }
        }
        transform.position = pos;

        // Facing: while firing he looks where the beam goes; otherwise toward the player
        // or his direction of travel.
        var lookDir = firing
            ? aimPoint - pos
            : (travel.sqrMagnitude > 0.01f ? travel : playerPos - pos);
        lookDir.y = 0f;
        if (lookDir.sqrMagnitude > 0.01f)
        {
            var targetYaw = Quaternion.LookRotation(lookDir.normalized).eulerAngles.y;
            // Turns at most 420° per second.
            yaw = Mathf.MoveTowardsAngle(yaw, targetYaw, 420f * dt);
        }
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    private void Despawn()
    {
        if (GameManager.Multiplayer())
            PhotonNetwork.Destroy(gameObject);
        else
            Destroy(gameObject);
    }

    // ---------- remote ----------

    private void RemoteUpdate()
    {
        var dt = Time.deltaTime;
        // Snaps when more than 6 m off (36 is 6 squared); otherwise it smooths exponentially,
        // moving about 18% of the gap per frame at 60 fps regardless of frame rate.
        if ((netPosition - transform.position).sqrMagnitude > 36f)
            transform.position = netPosition;
        else
            transform.position = Vector3.Lerp(transform.position, netPosition, 1f - Mathf.Exp(-12f * dt));

        yaw = Mathf.LerpAngle(yaw, netYaw, 1f - Mathf.Exp(-12f * dt));
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    /// <summary>
    /// Writes and reads must stay in the same order and types. Remotes take firing, aimPoint and
    /// leaving as received, with no smoothing.
    /// </summary>
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext(transform.position);
            stream.SendNext(yaw);
            stream.SendNext(firing);
            stream.SendNext(aimPoint);
            stream.SendNext(leaving);
        }
        else
        {
            netPosition = (Vector3)stream.ReceiveNext();
            netYaw = (float)stream.ReceiveNext();
            firing = (bool)stream.ReceiveNext();
            aimPoint = (Vector3)stream.ReceiveNext();
            leaving = (bool)stream.ReceiveNext();
        }
    }

    // ---------- presentation ----------

    private void Present()
    {
        var dt = Time.deltaTime;
        var t = Time.time + seed;

        // spawn / despawn scale
        appear = Mathf.MoveTowards(appear, leaving ? 0f : 1f, dt * (leaving ? 1.1f : 1.8f));
        // Smoothstep of appear, so growth and shrinking ease in and out.
        var eased = appear * appear * (3f - 2f * appear);

        if (visual)
        {
            var bob = 0.16f + Mathf.Sin(t * 2.6f) * 0.05f;
            // While leaving he rises up to 2.5 m and spins through as much as 540° as he shrinks.
            var vanish = leaving ? (1f - eased) * 2.5f : 0f;
            visual.localScale = Vector3.one * Mathf.Max(0.001f, eased);
            visual.localPosition = new Vector3(0f, bob + vanish, 0f);
            visual.localRotation = Quaternion.Euler(0f, (1f - eased) * 540f, Mathf.Sin(t * 1.7f) * 2f);
        }

        // Plays the leave sound once per client, on the first frame leaving is seen.
        if (leaving && !leaveSoundPlayed)
        {
            leaveSoundPlayed = true;
            Assets.Play(sfxLeave, transform.position + Vector3.up, 1f);
        }

        // Gun aim, beam, light and zap sound need him mostly grown and not leaving.
        var availableAndFiring = firing && !leaving && appear > 0.9f;

        // gun toward target
        if (gunArm && visual)
        {
            // The rest pose is the same local rotation CaseOhBuilder gives the gun arm, turned
            // into world space through the visual.
            var restRot = visual.rotation * Quaternion.Euler(38f, -8f, 0f);
            var desired = restRot;
            if (availableAndFiring)
            {
                var dir = aimPoint - gunArm.position;
                if (dir.sqrMagnitude > 0.01f) desired = Quaternion.LookRotation(dir.normalized, Vector3.up);
            }
            // Eases the arm exponentially toward the pose, at a rate of 14.
            gunArm.rotation = Quaternion.Slerp(gunArm.rotation, desired, 1f - Mathf.Exp(-14f * dt));
        }

        // ray beam
        if (beam)
        {
            var beamOn = availableAndFiring && muzzle;
            if (beam.gameObject.activeSelf != beamOn) beam.gameObject.SetActive(beamOn);
            if (beamOn)
            {
                // Non-null here because beamOn requires the muzzle.
                var start = muzzle!.position;
                var end = aimPoint;
                var span = end - start;
                var len = span.magnitude;
                if (len > 0.05f)
                {
                    // Flickers between 0.03 and 0.055 thick. The beam mesh is a unit cylinder
                    // along +z, so the x and y scale set its radius and the z scale its length.
                    var thickness = 0.03f + Mathf.Abs(Mathf.Sin(t * 47f)) * 0.025f;
                    beam.position = start;
                    beam.rotation = Quaternion.LookRotation(span / len, Vector3.up);
                    beam.localScale = new Vector3(thickness, thickness, len);
                }
            }
        }

        if (muzzleLight)
        {
            var intensity = availableAndFiring ? 2.2f + Mathf.Sin(t * 47f) * 0.6f : 0f;
            muzzleLight.intensity = Mathf.Lerp(muzzleLight.intensity, intensity, 1f - Mathf.Exp(-20f * dt));
        }

        // Zap sounds play every 0.33 s only in burst mode; with fire windows the voice carries the
        // shooting.
        if (availableAndFiring && voiceWindows == null)
        {
            zapTimer -= dt;
            if (zapTimer <= 0f)
            {
                zapTimer = 0.33f;
                Assets.Play(sfxZap, muzzle ? muzzle.position : transform.position + Vector3.up, 1f);
            }
        }
        else
        {
            zapTimer = 0f;
        }

        // voice: follows his head and fades out while he leaves; with fire windows it
        // starts again after it has finished.
        if (voiceSource && voiceSource.isPlaying)
        {
            voiceSource.transform.position = HeadPosition();
            // Fades out at 1.2 volume per second while he leaves.
            if (leaving) voiceSource.volume = Mathf.MoveTowards(voiceSource.volume, 0f, dt * 1.2f);
        }
        else if (!leaving && voiceWindows != null && appear > 0.9f)
        {
            // The talk has finished; start it again after a short pause.
            voiceGap += dt;
            // Without fire windows the voice plays only once.
            if (voiceGap > 0.7f) StartVoice();
        }
    }
}
