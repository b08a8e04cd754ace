// Plain stand-in for the host game, written for this project from what the plug-in calls: the
// players, the directors, the level generator with its level points and walkable floor, and the
// game's helper functions. Global namespace, as in the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

/// <summary>A player in the level. A bite lowers its health; at zero it is disabled.</summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName = "Player";
    public bool isDisabled;
    public int health = 100;
    public PhotonView photonView;

    private void Awake()
    {
        if (!instance) instance = this;
        photonView = GetComponent<PhotonView>() ?? gameObject.AddComponent<PhotonView>();
        PhotonNetwork.AllocateViewID(photonView);
    }

    public void Hurt(int damage)
    {
        if (isDisabled) return;
        health = Mathf.Max(0, health - damage);
        Debug.Log($"[game] {playerName} took {damage} damage (health {health}).");
        if (health == 0)
        {
            isDisabled = true;
            Debug.Log($"[game] {playerName} is down.");
        }
    }
}

/// <summary>Shakes the camera; nothing is drawn here, so a shake does nothing.</summary>
public class CameraShake
{
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake = new CameraShake();
    public CameraShake CameraImpact = new CameraShake();

    private void Awake() => instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 is single player, 1 is a networked room.</summary>
    public int gameMode;

    private void Awake() => instance = this;
    public static bool Multiplayer() => instance && instance.gameMode == 1;
}

/// <summary>A spot of the level that enemies roam between.</summary>
public class LevelPoint : MonoBehaviour { }

/// <summary>Builds a level: floor, walls and points, the networked prefabs, then the director's enemies.</summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    /// <summary>How many levels have been generated since the game started.</summary>
    public static int LevelNumber;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        LevelNumber++;
        NavMesh.ClearWalkable();
        NavMesh.AddWalkable(Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f)));
        Box("Wall", new Vector3(0f, 1.5f, 4f), new Vector3(10f, 3f, 0.5f));
        for (int x = -16; x <= 16; x += 8)
            for (int z = -16; z <= 16; z += 8)
            {
                var point = new GameObject("Level Point").AddComponent<LevelPoint>();
                point.transform.SetParent(transform, false);
                point.transform.position = new Vector3(x, 0f, z);
                LevelPathPoints.Add(point);
            }
        foreach (var player in GameDirector.instance.PlayerList)
        {
            player.transform.position = new Vector3(0f, 0f, -16f);
            player.transform.rotation = Quaternion.identity;
        }

        PrefabsLoad();
        var director = EnemyDirector.instance;
        director.enemiesSpawned.RemoveAll(e => !e);
        director.AmountSetup();
        foreach (var setup in director.enemyList)
        {
            var point = SemiFunc.LevelPointGetPlayerDistance(Vector3.zero, 20f, 999f, false) ?? LevelPathPoints[0];
            EnemySpawn(setup, point.transform.position);
        }
        director.spawnIdlePauseTimer = 3f;
        Generated = true;
        Debug.Log($"[game] Level {LevelNumber} generated: {string.Join(", ", director.enemyList.Select(s => s.name))}.");
    }

    private Collider Box(string boxName, Vector3 center, Vector3 size)
    {
        var box = new GameObject(boxName).AddComponent<BoxCollider>();
        box.transform.SetParent(transform, false);
        box.transform.position = center;
        box.size = size;
        return box;
    }

    /// <summary>Sets up the level's networked prefabs: a fresh pool that knows every enemy the director may pick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrefabsLoad()
    {
        var pool = new DefaultPool();
        foreach (var setup in EnemyDirector.instance.AllSetups())
            foreach (var prefab in setup.spawnObjects)
                pool.ResourceCache[EnemyDirector.ResourceFolder + prefab.name] = prefab;
        PhotonNetwork.PrefabPool = pool;
    }

    /// <summary>
    /// Spawns every object of the setup near position: by its pooled path in a networked room,
    /// else directly. Each becomes a child of the level, so it goes with it.
    /// </summary>
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        for (int i = 0; i < enemySetup.spawnObjects.Count; i++)
        {
            var prefab = enemySetup.spawnObjects[i];
            var offset = Quaternion.Euler(0f, i * 360f / enemySetup.spawnObjects.Count, 0f) * Vector3.forward * (i > 0 ? 1.2f : 0f);
            NavMesh.SamplePosition(position + offset, out var hit, 5f, NavMesh.AllAreas);
            var where = hit.hit ? hit.position : position;
            GameObject go;
            if (GameManager.Multiplayer())
            {
                var pool = PhotonNetwork.PrefabPool as DefaultPool;
                string path = pool?.ResourceCache.FirstOrDefault(p => p.Value == prefab).Key;
                if (path == null)
                {
                    Debug.LogError($"[game] {prefab.name} is not a networked prefab of this level.");
                    continue;
                }
                go = PhotonNetwork.InstantiateRoomObject(path, where, Quaternion.identity);
            }
            else go = Instantiate(prefab, where, Quaternion.identity);
            if (!go) continue;
            go.transform.SetParent(transform, true);
            var parent = go.GetComponent<EnemyParent>();
            if (parent) parent.Spawn(where);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

/// <summary>A kind of enemy: the objects that spawn together when it is picked, and how often it is picked.</summary>
public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new List<GameObject>();
    /// <summary>Weight of this setup against the others of its tier.</summary>
    public float rarity = 100f;
}

/// <summary>Holds the enemies by tier, picks the level's enemies and lists the spawned ones.</summary>
public class EnemyDirector : MonoBehaviour
{
    public const string ResourceFolder = "Enemies/";
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    /// <summary>The setups picked for the current level.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public float spawnIdlePauseTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        enemiesDifficulty1.Add(VanillaEnemies.Setup("Enemy - Slime", 100f));
        enemiesDifficulty1.Add(VanillaEnemies.Setup("Enemy - Crawler", 60f));
        enemiesDifficulty2.Add(VanillaEnemies.Setup("Enemy - Stalker", 100f));
        enemiesDifficulty3.Add(VanillaEnemies.Setup("Enemy - Brute", 100f));
    }

    private void Update() => spawnIdlePauseTimer -= Time.deltaTime;

    internal IEnumerable<EnemySetup> AllSetups() => enemiesDifficulty1.Concat(enemiesDifficulty2).Concat(enemiesDifficulty3);

    /// <summary>Picks the level's enemies by rarity: more and bigger ones as the levels go on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        int level = LevelGenerator.LevelNumber;
        enemyList.Clear();
        Pick(enemiesDifficulty1, Mathf.Min(3, 1 + level / 2));
        Pick(enemiesDifficulty2, level >= 3 ? 1 + (level - 3) / 3 : 0);
        Pick(enemiesDifficulty3, level >= 5 ? 1 : 0);
    }

    private void Pick(List<EnemySetup> tier, int amount)
    {
        for (int i = 0; i < amount && tier.Count > 0; i++)
        {
            float roll = Random.Range(0f, tier.Sum(s => s.rarity));
            var pick = tier.FirstOrDefault(s => (roll -= s.rarity) <= 0f) ?? tier[tier.Count - 1];
            enemyList.Add(pick);
        }
    }
}

/// <summary>The game's own enemies: plain bodies with the game's material and a navigation agent.</summary>
internal static class VanillaEnemies
{
    internal static readonly Material GameMaterial = new Material(new Shader("Game/Standard",
        "_AlbedoTexture", "_AlbedoColor", "_NormalTexture", "_NormalStrength", "_MetallicTexture", "_SmoothnessTexture",
        "_Metallic", "_Smoothness", "_EmissionTexture", "_EmissionColor", "_TilingX", "_TilingY", "_OffsetX", "_OffsetY"));

    /// <summary>Keeps the prefabs inactive, so only their copies run.</summary>
    private static GameObject holder;

    internal static EnemySetup Setup(string enemyName, float rarity)
    {
        if (!holder)
        {
            holder = new GameObject("Game Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }
        var root = new GameObject(enemyName);
        root.transform.SetParent(holder.transform, false);
        root.AddComponent<EnemyParent>();
        var enable = new GameObject("Enable");
        enable.transform.SetParent(root.transform, false);
        var controller = new GameObject("Controller");
        controller.transform.SetParent(enable.transform, false);
        controller.AddComponent<NavMeshAgent>().agentTypeID = 1;
        controller.AddComponent<MeshRenderer>().sharedMaterial = GameMaterial;
        controller.AddComponent<Enemy>();
        controller.AddComponent<EnemyHealth>();
        controller.AddComponent<EnemyStateStunned>();
        var body = new GameObject("Rigidbody");
        body.transform.SetParent(enable.transform, false);
        body.AddComponent<Rigidbody>();
        body.AddComponent<EnemyRigidbody>();
        // As each of the game's enemies has, a center point above the floor to aim at.
        var center = new GameObject("Center");
        center.transform.SetParent(body.transform, false);
        center.transform.localPosition = new Vector3(0f, 0.8f, 0f);
        controller.GetComponent<Enemy>().CenterTransform = center.transform;
        Resources.Add(EnemyDirector.ResourceFolder + enemyName, root);
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = enemyName;
        setup.rarity = rarity;
        setup.spawnObjects.Add(root);
        return setup;
    }
}

/// <summary>The game's helper functions that the plug-in calls.</summary>
public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>The stand-in game has no main menu.</summary>
    public static bool IsMainMenu() => false;

    /// <summary>Accepts a spawn: the enemy starts in its spawn state.</summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        enemy.CurrentState = EnemyState.Spawn;
        return true;
    }

    /// <summary>True while the enemies of a fresh level are held idle.</summary>
    public static bool EnemySpawnIdlePause() => EnemyDirector.instance && EnemyDirector.instance.spawnIdlePauseTimer > 0f;

    /// <summary>True when the enemy's time in the level is nearly up, so it heads away.</summary>
    public static bool EnemyForceLeave(Enemy enemy) => enemy.EnemyParent && enemy.EnemyParent.SpawnedTimer < 15f;

    /// <summary>Nothing in the stand-in game waits on an enemy that starts to leave.</summary>
    public static void EnemyLeaveStart(Enemy enemy) { }

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !GameManager.Multiplayer() || info.Sender == null || info.Sender.IsMasterClient;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewId)
        => GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.photonView.ViewID == viewId);

    /// <summary>Nothing in the stand-in game reads where a player looks.</summary>
    public static void PlayerEyesOverride(PlayerAvatar player, Vector3 position, float time, GameObject obj) { }

    private static IEnumerable<LevelPoint> Points => LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.Where(p => p) : Enumerable.Empty<LevelPoint>();

    private static float PlayerDistance(Vector3 position)
        => GameDirector.instance.PlayerList.Where(p => p && !p.isDisabled).Select(p => Vector3.Distance(p.transform.position, position)).DefaultIfEmpty(999f).Min();

    private static LevelPoint Any(IEnumerable<LevelPoint> points)
    {
        var list = points.ToList();
        return list.Count == 0 ? null : list[Random.Range(0, list.Count)];
    }

    /// <summary>A random level point between minDistance and maxDistance from position.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
        => Any(Points.Where(p => Vector3.Distance(p.transform.position, position) is var d && d >= minDistance && d <= maxDistance));

    /// <summary>A random level point whose nearest player is between minDistance and maxDistance away.</summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly)
        => Any(Points.Where(p => PlayerDistance(p.transform.position) is var d && d >= minDistance && d <= maxDistance));

    /// <summary>The level point furthest from the players, at least minDistance from position.</summary>
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
        => Points.Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => PlayerDistance(p.transform.position)).FirstOrDefault();

    /// <summary>A noise: enemies within range that can investigate go and look at position.</summary>
    public static void EnemyInvestigate(Vector3 position, float range)
    {
        foreach (var parent in EnemyDirector.instance.enemiesSpawned.ToArray())
        {
            if (!parent || !parent.Spawned || !parent.Enemy || !parent.Enemy.HasStateInvestigate) continue;
            if (Vector3.Distance(parent.Enemy.transform.position, position) > range) continue;
            parent.Enemy.StateInvestigate.onInvestigateTriggeredPosition = position;
            parent.Enemy.StateInvestigate.onInvestigateTriggered.Invoke();
        }
    }
}
