using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace KeysMonster
{
    /// <summary>
    /// The Harmony patches that bring the Keys into the game. Plugin.Awake applies each class on its
    /// own, so one missing target does not stop the others.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Once the director exists, so do the game's own enemies: build the templates from them and
        /// put the Keys into the pool of the configured tier.
        /// </summary>
        [HarmonyPatch(typeof(EnemyDirector), "Awake")]
        internal static class EnemyDirectorAwakePatch
        {
            static void Postfix(EnemyDirector __instance)
            {
                try
                {
                    Templates.Build();
                    if (!Templates.Ready || !Plugin.KeysEnabled.Value) return;
                    var tier = Plugin.KeysTier.Value == 1 ? __instance.enemiesDifficulty1
                             : Plugin.KeysTier.Value == 3 ? __instance.enemiesDifficulty3
                             : __instance.enemiesDifficulty2;
                    // The tier lists can outlive a director, so the setup goes in only once.
                    if (!tier.Contains(Templates.KeysSetup)) tier.Add(Templates.KeysSetup);
                }
                catch (Exception e) { Plugin.LogOnce("director-awake", $"Adding the Keys to the enemy pool failed: {e}"); }
            }
        }

        /// <summary>
        /// After the director has picked the level's enemies: one more Keys pack when forced, or
        /// when the extra-pack roll succeeds.
        /// </summary>
        [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))]
        internal static class EnemyDirectorAmountSetupPatch
        {
            static void Postfix(EnemyDirector __instance)
            {
                if (!Templates.Ready || !Plugin.KeysEnabled.Value) return;
                // ExtraPackChance is a percentage, so 0 never adds a pack and 100 always does.
                if (Plugin.KeysForceSpawn.Value || UnityEngine.Random.value * 100f < Plugin.KeysExtraPackChance.Value)
                {
                    __instance.enemyList.Add(Templates.KeysSetup);
                    Plugin.Log.LogInfo("A Keys pack joins this level.");
                }
            }
        }

        /// <summary>Before each level: re-read the config file and bake its values into the templates.</summary>
        [HarmonyPatch(typeof(LevelGenerator), "Start")]
        internal static class LevelGeneratorStartPatch
        {
            static void Prefix()
            {
                Plugin.ReloadConfig();
                Templates.ApplyConfig();
            }
        }

        /// <summary>After the level has set up its networked prefabs, and before any spawn: add ours.</summary>
        [HarmonyPatch(typeof(LevelGenerator), "PrefabsLoad")]
        internal static class LevelGeneratorPrefabsLoadPatch
        {
            static void Postfix() => Templates.SeedPools();
        }

        /// <summary>A load of a "KeysMonster/…" path that skipped the seeded pool still finds the template.</summary>
        [HarmonyPatch]
        internal static class ResourcesLoadPatch
        {
            // Load(string) by hand: the generic Load<T>(string) has the same parameters, and it
            // calls this one anyway.
            static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(Resources))
                .First(m => m.Name == nameof(Resources.Load) && !m.IsGenericMethod && m.GetParameters().Length == 1);

            static bool Prefix(string path, ref UnityEngine.Object __result)
            {
                if (path == null || !path.StartsWith("KeysMonster/", StringComparison.OrdinalIgnoreCase)) return true;
                __result = Templates.Lookup(path);
                return __result == null;
            }
        }
    }
}
