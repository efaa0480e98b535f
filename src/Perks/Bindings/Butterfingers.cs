/*
 * Defines the Butterfingers binding and the damage hooks that make it knock items out of the
 * player's hands. Create builds one cached perk whose description module reports the drop chance.
 * After each Damage call that dealt a positive amount to a player holding the perk, each hand
 * rolls against the configured chance. It then either drops its item at once or, if the item is in
 * use, queues it in pendingDrops. The HandItem Update postfix watches queued items each frame and
 * drops them once they are no longer in use.
 */
using HarmonyLib;
using MelvoTec.Perks.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MelvoTec.Perks.Bindings
{
    /// <summary>
    /// Holds a perk plus two score values; the constructor also moves the perk into the unstable
    /// spawn pool.
    /// </summary>
    public class BindingDefinition : PerkDefinition
    {
        public float ScoreMultiplierBonus { get; set; }
        public float ScoreBonus { get; set; }

        public BindingDefinition(Perk perk, float scoreMultiplierBonus = 0f, float scoreBonus = 0f) : base(perk)
        {
            ScoreMultiplierBonus = scoreMultiplierBonus;
            ScoreBonus = scoreBonus;
            Perk.spawnPool = Perk.PerkPool.unstable; // Just for terminals
        }
    }
    public static class Butterfingers
    {
        [Serializable]
        public class ButterfingersDescriptionModule : PerkModule
        {
            /// <summary>
            /// Answers only the butterfingers_drop key that the description names in braces; any
            /// other key yields NaN. With no player or perk the multiplier is 1, total asks for the
            /// current stack multiplier, otherwise the projected one. Example: a configured chance
            /// of 0.1 with multiplier 1 returns 0.1.
            /// </summary>
            public override float GetStatBuff(string key, bool total = false)
            {
                if (key != "butterfingers_drop")
                    return float.NaN;

                var player = ENT_Player.GetPlayer();
                var perk = player?.GetPerk("melvotec_butterfingers_binding");

                float projectedMultiplier =
                        perk == null ? 1.0f :
                        total ? perk.GetStackEvaluationMultiplier() :
                        PerkDefinition.GetProjectedStackMultiplier(perk);

                return NefariousPlugin.ButterfingersDropChance.Value * projectedMultiplier;
            }
        }

        private static BindingDefinition instance;
        private static readonly string[] itemBlacklist =
        {
            "Item_Hands_Hammer" // Part of "Hell's Angels", beefy perk
        };
        /// <summary>
        /// Items waiting for their in-use flag to clear; being a HashSet, queuing an already queued
        /// item again adds nothing.
        /// </summary>
        private static readonly HashSet<HandItem> pendingDrops = new HashSet<HandItem>();
        /// <summary>
        /// Captured once at type initialization, unlike GetStatBuff, which reads the config value
        /// on every call.
        /// </summary>
        private static readonly float baseChance = NefariousPlugin.ButterfingersDropChance.Value;

        /// <summary>
        /// Returns the same BindingDefinition on every call after the first, so the Perk object is
        /// created once.
        /// </summary>
        public static BindingDefinition Create()
        {
            if (instance is not null)
                return instance;

            Perk perk = ScriptableObject.CreateInstance<Perk>();
            {
                perk.title = "Butterfingers";
                perk.id = "melvotec_butterfingers_binding";
                perk.description = "Taking damage has a {butterfingers_drop%}% chance to force you to drop whatever you're holding.\r\nExcludes the Hammer.";
                perk.flavorText = "Butterfingers?";
                perk.perkType = Perk.PerkType.binding;
                perk.cost = 1;
                perk.canStack = false;
                perk.useBuff = true;
                perk.multiplierCurve = AnimationCurve.Constant(0.0f, 1.0f, 1.0f);

                perk.modules = new List<PerkModule>
                {
                    new ButterfingersDescriptionModule()
                };

                PerkDefinition.FetchVanillaPerkAssets("Perk_MuscleRelaxants", perk);
            };
            // Score multiplier bonus 0.5 and no flat score bonus.
            instance = new BindingDefinition(perk, 0.5f, 0.0f);
            return instance;
        }

        // ---------
        // PATCHES
        // ---------

        [HarmonyPatch(typeof(HandItem), "Update")]
        public static class PendingDropPatch
        {
            [HarmonyPostfix]
            public static void Postfix(HandItem __instance)
            {
                if (__instance == null)
                    return;

                // Only try if this item is pending
                if (!pendingDrops.Contains(__instance))
                    return;

                // Skip while held
                if (__instance.used)
                    return;

                // Remove so we don't loop forever
                pendingDrops.Remove(__instance);

                // The item has already left the queue, so if it has no hand now it stops being
                // tracked without any drop.
                var hand = __instance.hand;
                if (hand == null)
                    return;

                var player = hand.GetPlayer();

                // Actually drop it
                DropItem(hand, player);
            }
        }

        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        public static class ButterfingersDamagePatch
        {
            [HarmonyPrefix]
            public static void Prefix(ENT_Player __instance, out bool __state, Damageable.DamageInfo info)
            {
                // Records whether this hit carried a positive amount; null info, zero or negative
                // damage leaves __state false and the postfix does nothing.
                __state = info is not null && info.amount > 0;
            }
            [HarmonyPostfix]
            public static void Postfix(ENT_Player __instance, bool __state) 
            {
                if (__instance == null  || !__state)
                    return;

                // Only proceed if the player actually has the perk
                if (!__instance.HasPerk("melvotec_butterfingers_binding"))
                    return;

                if (__instance.hands == null)
                    return;

                foreach (var hand in __instance.hands)
                {
                    // Each hand rolls separately, before any null checks, so both hands may drop
                    // on one hit. Random.value lies in 0 to 1, so a chance of 0.1 drops when the
                    // roll is 0.1 or lower.
                    if (UnityEngine.Random.value > baseChance)
                    {   
                        continue;
                    }

                    if (hand == null)
                    {
                        continue;
                    }

                    var item = hand.GetHandItem();
                    if (item == null)
                    {
                        continue;
                    }

                    Debug.Log($"[MelvoTec] [Butterfingers] Checking item {item.name}");

                    // Prefix match ignoring case, so names that start with the hammer's name, such
                    // as an instantiated copy with a suffix, are also skipped.
                    if (itemBlacklist.Any(blacklisted => item.name.StartsWith(blacklisted, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    if (item.used)
                    {
                        Debug.Log($"[MelvoTec] [Butterfingers] Item {item.name} is busy. Deferring drop.");
                        // It's still being used — check every frame until it's free
                        pendingDrops.Add(item);
                    }
                    else
                    {
                        // Not used, drop immediately
                        DropItem(hand, __instance);
                    }
                }
            }
        }

        /// <summary>
        /// Drops by hand id, so it acts on whatever that hand holds at call time; the item fetched
        /// here only guards against an empty hand.
        /// </summary>
        private static void DropItem(ENT_Player.Hand hand, ENT_Player player)
        {
            if (hand == null || player == null)
                return;

            HandItem item = hand.GetHandItem();
            if (item == null)
                return;

            // Always a new position a bit above the player, as to not damage them
            Vector3 position = player.transform.position + Vector3.up * 0.25f;
            // The result is only logged; a failed drop is not retried or queued again.
            bool result = Inventory.instance.DropItemFromHand(position, hand.id, false, false, false);

            Debug.Log($"[MelvoTec] [Butterfingers] Drop result: {result}");
        }
    }
}
