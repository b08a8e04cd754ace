using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace KeysMonster
{
    /// <summary>
    /// Builds and holds the two templates the mod spawns from: the Keys enemy with its EnemySetup,
    /// and the CaseOh ally. Both sit under one hidden, inactive holder, so the templates themselves
    /// never wake up; only their copies run.
    /// </summary>
    internal static class Templates
    {
        public const string KeysPath = "KeysMonster/Enemy - Keys";
        public const string AllyPath = "KeysMonster/CaseOh Ally";

        /// <summary>True once Build has made both templates and their holder still exists.</summary>
        public static bool Ready => holder;

        /// <summary>The game's setup for the Keys: SwarmSize copies of the template, so they arrive as a pack.</summary>
        public static EnemySetup KeysSetup;
        public static GameObject KeysPrefab;
        public static GameObject AllyPrefab;

        /// <summary>The game's own navmesh agent type, read from a vanilla enemy, for path queries.</summary>
        public static bool HasAgentType;
        public static int AgentTypeId;

        private static GameObject holder;
        private static EnemyHealth keysHealth;
        private static HurtCollider keysBite;

        /// <summary>
        /// Builds the templates from the game's own enemies: their material for ours, their agent
        /// type for path queries. Does nothing until the director's tier lists hold an enemy with a
        /// renderer, so a call made too early simply tries again at the next director.
        /// </summary>
        public static void Build()
        {
            if (Ready) return;
            GameObject vanilla = FindVanillaEnemy();
            Renderer renderer = vanilla ? vanilla.GetComponentInChildren<Renderer>(true) : null;
            Assets.InitMaterials(renderer ? renderer.sharedMaterial : null);
            if (!Assets.MaterialsReady)
            {
                Plugin.Log.LogWarning("No vanilla enemy material found yet - the Keys are built at the next level.");
                return;
            }

            NavMeshAgent agent = vanilla.GetComponentInChildren<NavMeshAgent>(true);
            HasAgentType = agent;
            if (agent) AgentTypeId = agent.agentTypeID;

            // Inactive and hidden: nothing under it runs or shows, and it survives scene loads.
            var box = new GameObject("KeysMonster Templates");
            box.SetActive(false);
            box.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(box);

            KeysPrefab = BuildKeys(box.transform);
            AllyPrefab = CaseOhBuilder.Build(box.transform);
            KeysSetup = ScriptableObject.CreateInstance<EnemySetup>();
            KeysSetup.name = "Enemy - Keys";
            // Set last, so Ready only turns true once everything above is in place.
            holder = box;
            ApplyConfig();
            Plugin.Log.LogInfo("Built the Keys and CaseOh templates.");
        }

        private static GameObject FindVanillaEnemy()
        {
            EnemyDirector director = EnemyDirector.instance;
            if (!director) return null;
            foreach (var tier in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
                foreach (EnemySetup setup in tier)
                    foreach (GameObject spawn in setup ? setup.spawnObjects : new List<GameObject>())
                        if (spawn && spawn.GetComponentInChildren<Renderer>(true)) return spawn;
            return null;
        }

        /// <summary>
        /// Lays the Keys out the way EnemyKeys.Awake looks them up: the controller and its sibling
        /// body under "Enable", the visual, hurt collider and jingle source under the body, and the
        /// death particles under the root.
        /// </summary>
        private static GameObject BuildKeys(Transform parent)
        {
            var root = Child("Enemy - Keys", parent);
            root.AddComponent<EnemyParent>();
            var enable = Child("Enable", root.transform);

            var controller = Child("Controller", enable.transform);
            controller.AddComponent<Enemy>();
            controller.AddComponent<PhotonView>();
            controller.AddComponent<EnemyNavMeshAgent>();
            controller.AddComponent<EnemyVision>();
            controller.AddComponent<EnemyStateInvestigate>();
            controller.AddComponent<EnemyStateSpawn>();
            controller.AddComponent<EnemyStateStunned>();
            keysHealth = controller.AddComponent<EnemyHealth>();
            controller.AddComponent<EnemyJump>();
            controller.AddComponent<EnemyKeys>();

            var body = Child("Rigidbody", enable.transform);
            body.AddComponent<Rigidbody>();
            body.AddComponent<EnemyRigidbody>();
            // The mesh sits at the key's middle, so aiming at the center (CenterTransform) clears
            // the floor; KeysVisual.Build cancels that offset for the visual itself.
            var mesh = Child("Mesh", body.transform);
            mesh.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            KeysVisual.Build(mesh.transform);
            var animation = Child("Main Animation", mesh.transform);
            var hurt = Child("Hurt Collider", animation.transform);
            // In front of the key at mouth height, where the bite lands.
            hurt.transform.localPosition = new Vector3(0f, 0.2f, 0.5f);
            keysBite = hurt.AddComponent<HurtCollider>();
            Child("Audio Source", body.transform).AddComponent<AudioSource>();
            controller.GetComponent<Enemy>().CenterTransform = mesh.transform;

            var particles = Child("Particles", root.transform);
            foreach (string name in new[] { "Bits", "Directional Bits", "Impact" })
                Child(name, particles.transform).AddComponent<ParticleSystem>();
            return root;
        }

        private static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Bakes the settings into the templates, so a re-read config counts for every Key spawned
        /// from then on.
        /// </summary>
        public static void ApplyConfig()
        {
            if (!Ready) return;
            keysHealth.health = Plugin.KeysHealth.Value;
            keysBite.playerDamage = Plugin.KeysBiteDamage.Value;
            KeysSetup.rarity = Plugin.KeysSpawnWeight.Value;
            KeysSetup.spawnObjects.Clear();
            for (int i = 0; i < Plugin.KeysSwarmSize.Value; i++) KeysSetup.spawnObjects.Add(KeysPrefab);
        }

        /// <summary>
        /// Registers both templates in the networking library's prefab pool under their
        /// "KeysMonster/…" names, so networked spawns find them. Cheap and repeatable: it runs before
        /// every spawn, because the game may replace the pool between levels.
        /// </summary>
        public static void SeedPools()
        {
            if (!Ready) return;
            if (PhotonNetwork.PrefabPool is DefaultPool pool)
            {
                pool.ResourceCache[KeysPath] = KeysPrefab;
                pool.ResourceCache[AllyPath] = AllyPrefab;
            }
        }

        /// <summary>The template a "KeysMonster/…" resource path names, or null.</summary>
        public static GameObject Lookup(string path)
        {
            if (!Ready) return null;
            if (string.Equals(path, KeysPath, StringComparison.OrdinalIgnoreCase)) return KeysPrefab;
            if (string.Equals(path, AllyPath, StringComparison.OrdinalIgnoreCase)) return AllyPrefab;
            return null;
        }
    }
}
