using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace KeysMonster
{
    /// <summary>
    /// Hands out the jingle-summoned ally, and owns some small shared geometry.
    /// </summary>
    internal static class CaseOhDirector
    {
        private static bool IsHost =>
            SemiFunc.IsMasterClientOrSingleplayer();

        // Earliest time the next ally roll may happen.
        private static float nextAllowed;

        /// <summary>Called when a Key plays its revelation jingle.  Host does the rolling.</summary>
        public static void OnKeysNotice(PlayerAvatar player)
        {
            try
            {
                // Only the host rolls, only one ally exists at a time, and no roll happens before
                // nextAllowed.
                if (!IsHost || !Plugin.AllyEnabled.Value || CaseOhAlly.Current || Time.time < nextAllowed) return;
                // AllyChance is a percentage. For example, 25 means a 25% chance, since
                // Random.value lies in [0, 1]. A failed roll blocks further rolls for 15 s.
                if (UnityEngine.Random.value * 100f >= Plugin.AllyChance.Value)
                {
                    nextAllowed = Time.time + 15f;
                    return;
                }
                Summon(player, false);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ally-notice", $"CaseOh roll failed: {e}");
            }
        }

        /// <summary>Host-only. Spawns CaseOh near the given player, facing them.</summary>
        public static bool Summon(PlayerAvatar player, bool force)
        {
            // force bypasses only AllyEnabled. The host, existing-ally, prefab and player checks
            // still apply.
            if (!IsHost || CaseOhAlly.Current || !Templates.AllyPrefab || !player) return false;
            if (!force && !Plugin.AllyEnabled.Value) return false;

            Templates.SeedPools();

            Vector3 where = FindSpot(player);
            Vector3 toPlayer = player.transform.position - where;
            toPlayer.y = 0f;
            Quaternion rotation = toPlayer.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toPlayer.normalized) : Quaternion.identity;

            GameObject ally;
            if (GameManager.Multiplayer())
                ally = PhotonNetwork.InstantiateRoomObject(Templates.AllyPath, where, rotation);
            else
                ally = UnityEngine.Object.Instantiate(Templates.AllyPrefab, where, rotation);

            if (!ally) return false;

            var caseOh = ally.GetComponent<CaseOhAlly>();
            if (caseOh) caseOh.followPlayer = player;

            // The cooldown counts from the summon. Example: duration 60 plus cooldown 120 means no
            // new roll for 180 s.
            nextAllowed = Time.time + Plugin.AllyDuration.Value + Plugin.AllyCooldown.Value;
            Plugin.Log.LogInfo("Commander CaseOh has arrived.");
            return true;
        }

        /// <summary>World geometry mask, for line-of-sight checks.</summary>
        internal static int WorldMask()
        {
            return LayerMask.GetMask("Default", "StaticGrabObject");
        }

        /// <summary>NavMeshAgent query filter for this game's walkable agent type, when known.</summary>
        internal static NavMeshQueryFilter Filter()
        {
            // Agent type 0 is Unity's default agent. It is used when the game's own agent type has
            // not been found.
            return new NavMeshQueryFilter
            {
                agentTypeID = Templates.HasAgentType ? Templates.AgentTypeId : 0,
                areaMask = NavMesh.AllAreas
            };
        }

        /// <summary>
        /// A walkable spot a few metres in front of the player, preferably in their line of
        /// sight; otherwise the first walkable spot found, or the player's own position.
        /// </summary>
        internal static Vector3 FindSpot(PlayerAvatar player)
        {
            // The first 6 tries stay within 70 degrees of where the player faces, and later tries
            // may go any direction, all 2.2 to 3.6 m away. Spots more than 1.5 m above or below
            // the player are rejected. The first walkable spot is kept as a fallback, and the
            // first one with a clear 1.2 m-high sight line wins.
            Vector3 around = player.transform.position;
            Vector3 facing = player.transform.forward;
            facing.y = 0f;
            // Looking straight up or down flattens the forward vector to almost zero, so world
            // forward is used instead.
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            facing.Normalize();

            var filter = Filter();
            int mask = WorldMask();
            Vector3 fallback = around;
            bool haveFallback = false;

            for (int attempt = 0; attempt < 16; attempt++)
            {
                float spread = attempt < 6 ? 70f : 180f;
                float angle = UnityEngine.Random.Range(-spread, spread);
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * facing;
                Vector3 wanted = around + dir * UnityEngine.Random.Range(2.2f, 3.6f);

                if (!NavMesh.SamplePosition(wanted, out NavMeshHit hit, 1.5f, filter)) continue;
                if (Mathf.Abs(hit.position.y - around.y) > 1.5f) continue;

                if (!haveFallback) { fallback = hit.position; haveFallback = true; }

                if (!Physics.Linecast(around + Vector3.up * 1.2f, hit.position + Vector3.up * 1.2f, mask,
                        QueryTriggerInteraction.Ignore))
                    return hit.position;
            }
            return fallback;
        }
    }
}
