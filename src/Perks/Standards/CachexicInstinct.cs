/*
 * Defines a non-stacking gameplay perk that keeps buffs at full strength while the player holds
 * it, reusing art from a vanilla perk. A postfix on BuffContainer.Update resets each buff amount
 * in the player's active containers to its maximum after every update, overwriting whatever Update
 * computed. A second postfix multiplies this perk's spawn chance by five when the local player
 * holds Perk_MetabolicStasis. Create builds the perk once and caches it; the spawn patch depends
 * on that cache, and the buff patch finds the perk by its id.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using HarmonyLib;
using UnityEngine;

namespace MelvoTec.Perks.Standards
{
    public static class CachexicInstinct
    {
        static PerkDefinition instance;
        public static PerkDefinition Create()
        {
            // Cached so repeated calls return the same definition, because the spawn patch
            // compares against this instance's spawnSettings by reference.
            if (instance != null) return instance;
            Perk perk = ScriptableObject.CreateInstance<Perk>();
            perk.title = "Cachexic Instinct";
            perk.id = "melvotec_cachexicinstinct_perk";
            perk.description = "(+) Buffs retain full potency until they expire.";
            perk.flavorText = "Prolonging wandering ghost phase indefinitely may have adverse effects.";
            perk.perkType = Perk.PerkType.Gameplay;
            perk.canStack = false;
            perk.stackMax = 1;
            perk.useBuff = false;
            perk.modules = new List<PerkModule>() { };
            // Given explicitly, so PerkDefinition's empty default buff is not used; it carries a
            // single buffTimeMult entry at -0.4.
            perk.buff = new BuffContainer
            {
                id = "melvotec_cachexicinstinct_buff",
                loseOverTime = false,
                loseRate = 0,
                buffTime = 1f,
                multiplier = 1f,
                loseRateEffectedByPerks = false,
                buffs = new List<BuffContainer.Buff>
                {
                    new BuffContainer.Buff
                    {
                        id = "buffTimeMult",
                        maxAmount = -0.4f,
                        amount = -0.4f
                    }
                }
            };
            perk.cost = 10;
            // Reuses Perk_ConsumptiveReflex's icon, card and frame; if that id isn't found, the
            // perk keeps its defaults.
            PerkDefinition.FetchVanillaPerkAssets("Perk_ConsumptiveReflex", perk);
            instance = new PerkDefinition(perk, Perk.PerkPool.Upgrade);
            return instance;
        }
        [HarmonyPatch(typeof(BuffContainer), "Update")]
        public static class CachexicBuffPatch
        {
            /// <summary>
            /// Runs for every BuffContainer update in the game, so the early returns cheaply skip
            /// containers that aren't the player's or players without the perk.
            /// </summary>
            static void Postfix(BuffContainer __instance)
            {
                ENT_Player player = ENT_Player.playerObject;
                if (player == null || player.curBuffs == null) return;

                // Only containers in the player's current buff list are touched; any other
                // BuffContainer passes through unchanged.
                if (!player.curBuffs.currentBuffs.Contains(__instance)) return;

                bool hasPerk = player.perks.Any(perk =>
                    perk != null && perk.id == "melvotec_cachexicinstinct_perk"
                );

                if (!hasPerk) return;
                // Containers whose buffTime is at or below zero are left to lapse rather than
                // being refilled.
                if (__instance.buffTime <= 0f) return;
                if (__instance.buffs == null) return;

                foreach (var buff in __instance.buffs)
                {
                    Debug.Log(
                        $"[Cachexic] {buff.id} | " +
                        $"Amount: {buff.amount} | " +
                        $"Max: {buff.maxAmount} | " +
                        $"Time: {__instance.buffTime}"
                    );

                    // Overwrites the amount Update has just computed, so any drop within that
                    // update is discarded for as long as the container has time left.
                    buff.amount = buff.maxAmount;
                }
            }
        }
        [HarmonyPatch(typeof(SpawnTable.SpawnSettings), "GetEffectiveSpawnChance")]
        public static class CachexicSpawnPatch
        {
            [HarmonyPostfix]
            static void Postfix(SpawnTable.SpawnSettings __instance, ref float __result)
            {
                if (instance == null || __instance == null)
                    return;

                // Reference comparison: only the settings object attached to this perk is boosted,
                // and every other caller of GetEffectiveSpawnChance gets its result unchanged.
                if (__instance != instance.Perk.spawnSettings)
                    return;

                ENT_Player player = CL_GameManager.gMan?.localPlayer;
                if (player == null)
                    return;

                if (player.HasPerk("Perk_MetabolicStasis"))
                {
                    Debug.Log("[MelvoTec] [CachexicInstinct] Spawn rate boosted");
                    // For example, an effective chance of 3 becomes 15.
                    __result *= 5f;
                }
            }
        }
    }
}
