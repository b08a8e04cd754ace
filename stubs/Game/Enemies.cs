// Plain stand-in for the host game's enemy framework and sounds, written for this project from what
// the plug-in calls: the spawn wrapper, the enemy and its parts (health, vision, investigation,
// stun, body, navigation, jump), the hurt collider that bites players, and Sound. Global namespace.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyState { None, Spawn, Stunned, Despawn }

/// <summary>
/// The root of a spawned enemy. Its child "Enable" is switched on while the enemy is in the level;
/// its time in the level runs down, then it despawns and comes back later elsewhere.
/// </summary>
public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool Spawned;
    public float SpawnedTimer, DespawnedTimer;
    private float despawnWait;

    private void Awake() => Enemy = GetComponentInChildren<Enemy>(true);

    public void SpawnedTimerSet(float time) => SpawnedTimer = time;

    /// <summary>Puts the enemy into the level at position and fires its spawn event.</summary>
    public void Spawn(Vector3 position)
    {
        Spawned = true;
        SpawnedTimer = UnityEngine.Random.Range(180f, 300f);
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.transform.position = position;
        if (Enemy.HasRigidbody) Enemy.Rigidbody.transform.position = position;
        if (Enemy.HasHealth)
        {
            Enemy.Health.healthCurrent = Enemy.Health.health;
            Enemy.Health.dead = false;
        }
        transform.Find("Enable").gameObject.SetActive(true);
        var list = EnemyDirector.instance.enemiesSpawned;
        if (!list.Contains(this)) list.Add(this);
        Debug.Log($"[game] {name} spawned at {position}.");
        Enemy.GetComponent<EnemyStateSpawn>()?.OnSpawn.Invoke();
    }

    /// <summary>Takes the enemy out of the level until its despawned time has passed.</summary>
    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        DespawnedTimer = UnityEngine.Random.Range(60f, 120f);
        Enemy.CurrentState = EnemyState.Despawn;
        transform.Find("Enable").gameObject.SetActive(false);
        Debug.Log($"[game] {name} despawned.");
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float dt = Time.deltaTime;
        if (!Spawned)
        {
            if ((DespawnedTimer -= dt) > 0f) return;
            var point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 20f, 999f, false);
            if (point) Spawn(point.transform.position);
            return;
        }
        SpawnedTimer -= dt;
        if (SpawnedTimer <= 0f && Enemy.CurrentState != EnemyState.Despawn)
        {
            // Time is up: the enemy is told to despawn; one without a brain of its own goes shortly.
            Enemy.CurrentState = EnemyState.Despawn;
            despawnWait = 3f;
        }
        else if (Enemy.CurrentState == EnemyState.Despawn && (despawnWait -= dt) <= 0f) Despawn();
    }
}

/// <summary>The enemy's controller: its state and its parts, found when it wakes.</summary>
public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public Transform CenterTransform;
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyVision Vision;
    public EnemyHealth Health;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyStateStunned StateStunned;
    public EnemyJump Jump;
    public bool HasRigidbody, HasVision, HasHealth, HasStateInvestigate, HasStateStunned;

    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Rigidbody = transform.parent.GetComponentInChildren<EnemyRigidbody>(true);
        Vision = GetComponent<EnemyVision>();
        Health = GetComponent<EnemyHealth>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>();
        StateStunned = GetComponent<EnemyStateStunned>();
        Jump = GetComponent<EnemyJump>();
        HasRigidbody = Rigidbody;
        HasVision = Vision;
        HasHealth = Health;
        HasStateInvestigate = StateInvestigate;
        HasStateStunned = StateStunned;
    }

    public bool IsStunned() => HasStateStunned && StateStunned.stunTimer > 0f;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public Vector3 hurtDirection;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    private void Awake() => healthCurrent = health;

    /// <summary>Lowers the health and fires onHurt; at zero the enemy is dead and onDeath fires.</summary>
    public void Hurt(int damage, Vector3 direction)
    {
        if (dead || damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        hurtDirection = direction;
        Debug.Log($"[game] {GetComponentInParent<EnemyParent>()?.name} took {damage} damage (health {healthCurrent}).");
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        onDeath.Invoke();
    }
}

/// <summary>Sees a player in range and in front (or close by), with no wall between.</summary>
public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
    public float range = 14f, fieldOfView = 120f, nearRange = 3f;
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;
    private Enemy enemy;
    private float timer;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (!VisionTransform) VisionTransform = transform;
    }

    private void Update()
    {
        if ((timer -= Time.deltaTime) > 0f || enemy.IsStunned()) return;
        timer = 0.25f;
        Vector3 eye = VisionTransform.position + Vector3.up;
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (!player || player.isDisabled) continue;
            Vector3 to = player.transform.position - transform.position;
            to.y = 0f;
            if (to.magnitude > range || (to.magnitude > nearRange && Vector3.Angle(transform.forward, to) > fieldOfView / 2f)) continue;
            if (Physics.Linecast(eye, player.transform.position + Vector3.up, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) continue;
            onVisionTriggeredPlayer = player;
            onVisionTriggered.Invoke();
            return;
        }
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

/// <summary>Holds the enemy stunned for a time; its state reads Stunned meanwhile.</summary>
public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    private EnemyState before;
    private Enemy enemy;

    private void Awake() => enemy = GetComponent<Enemy>();

    public void Set(float time)
    {
        stunTimer = Mathf.Max(stunTimer, time);
        if (enemy.CurrentState == EnemyState.Stunned || enemy.CurrentState == EnemyState.Despawn) return;
        before = enemy.CurrentState;
        enemy.CurrentState = EnemyState.Stunned;
    }

    private void Update()
    {
        if (stunTimer <= 0f) return;
        stunTimer -= Time.deltaTime;
        if (stunTimer <= 0f && enemy.CurrentState == EnemyState.Stunned) enemy.CurrentState = before;
    }
}

/// <summary>The enemy's physical body: it follows the controller and can be grabbed by a player.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public float notMovingTimer;
    public UnityEvent onGrabbed = new UnityEvent();
    public PlayerAvatar onGrabbedPlayerAvatar;
    private Enemy enemy;
    private float followDisabled, grabTimer;
    private Vector3 last;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        enemy = transform.parent.GetComponentInChildren<Enemy>(true);
        last = transform.position;
    }

    public void DisableFollowPosition(float time, float resetSpeed) => followDisabled = Mathf.Max(followDisabled, time);

    /// <summary>A player picks the body up for a moment.</summary>
    public void Grab(PlayerAvatar player)
    {
        grabbed = true;
        grabTimer = 1f;
        onGrabbedPlayerAvatar = player;
        onGrabbed.Invoke();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (grabTimer > 0f && (grabTimer -= dt) <= 0f) grabbed = false;
        if (followDisabled > 0f) followDisabled -= dt;
        else if (enemy)
        {
            transform.position = enemy.transform.position;
            if (!enemy.IsStunned()) transform.rotation = enemy.transform.rotation;
        }
        float speed = dt > 0f ? (transform.position - last).magnitude / dt : 0f;
        last = transform.position;
        notMovingTimer = speed < 0.2f ? notMovingTimer + dt : 0f;
    }
}

/// <summary>Walks the controller over the walkable floor toward its destination.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2.5f;
    private Vector3 destination;
    private bool hasPath;
    private float stopTimer, disableTimer, overrideTimer, overrideSpeed;

    public void SetDestination(Vector3 target) { destination = target; hasPath = true; }
    public Vector3 GetDestination() => destination;
    public void ResetPath() => hasPath = false;
    public void Stop(float time) => stopTimer = time;
    public void Disable(float time) => disableTimer = time;

    public void Warp(Vector3 position)
    {
        transform.position = position;
        hasPath = false;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        stopTimer -= dt;
        disableTimer -= dt;
        overrideTimer -= dt;
        if (!hasPath || stopTimer > 0f || disableTimer > 0f) return;
        if (!NavMesh.SamplePosition(destination, out var hit, 5f, NavMesh.AllAreas)) return;
        Vector3 to = hit.position - transform.position;
        float step = (overrideTimer > 0f ? overrideSpeed : DefaultSpeed) * dt;
        transform.position = to.magnitude <= step ? hit.position : transform.position + to.normalized * step;
        to.y = 0f;
        if (to.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(to.normalized);
    }
}

/// <summary>Hops the enemy a metre toward a direction when it is stuck.</summary>
public class EnemyJump : MonoBehaviour
{
    public void StuckTrigger(Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 1e-4f) return;
        if (NavMesh.SamplePosition(transform.position + direction.normalized, out var hit, 2f, NavMesh.AllAreas))
            transform.position = hit.position;
    }
}

/// <summary>While active, hurts players within its radius, each at most once per cooldown.</summary>
public class HurtCollider : MonoBehaviour
{
    public int playerDamage = 10;
    public float playerDamageCooldown = 0.5f, radius = 1.8f;
    private readonly Dictionary<PlayerAvatar, float> lastHit = new Dictionary<PlayerAvatar, float>();

    private void Update()
    {
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (!player || player.isDisabled) continue;
            Vector3 to = player.transform.position - transform.position;
            if (Mathf.Abs(to.y) > 2f || new Vector3(to.x, 0f, to.z).magnitude > radius) continue;
            if (lastHit.TryGetValue(player, out float at) && Time.time - at < playerDamageCooldown) continue;
            lastHit[player] = Time.time;
            player.Hurt(playerDamage);
        }
    }
}

public class AudioManager
{
    public enum AudioType { Enemy }
}

/// <summary>A set of clips with volume and pitch settings, played once at a spot or looped on a source.</summary>
[Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f;
    public float FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public UnityEvent onLoopComplete;
    public List<Collider> LowPassIgnoreColliders;
    public AudioSource Source;

    /// <summary>Plays a random clip on a new source at position; the source goes when the clip ends.</summary>
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        var clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        if (!clip) return null;
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = (Volume + UnityEngine.Random.Range(-VolumeRandom, VolumeRandom)) * volumeMultiplier;
        source.pitch = Pitch + UnityEngine.Random.Range(-PitchRandom, PitchRandom);
        source.Play();
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.01f, source.pitch) + 0.1f);
        return source;
    }

    /// <summary>Fades the looping Source in while playing is true and out otherwise.</summary>
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier)
    {
        if (!Source || Sounds == null || Sounds.Length == 0) return;
        float dt = Time.deltaTime;
        if (playing)
        {
            if (!Source.isPlaying)
            {
                Source.clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
                Source.loop = true;
                Source.volume = 0f;
                Source.Play();
            }
            Source.volume = Mathf.MoveTowards(Source.volume, Volume, fadeInSpeed * dt);
            Source.pitch = Pitch * pitchMultiplier;
        }
        else if (Source.isPlaying)
        {
            Source.volume = Mathf.MoveTowards(Source.volume, 0f, fadeOutSpeed * dt);
            if (Source.volume <= 0f) Source.Stop();
        }
    }
}
