/*
 * Defines a stackable passive perk that gives damage reduction, removes the player's heal delay
 * and strikes back at attackers. Create builds and caches the definition with a damageResist buff
 * and two modules. ChitinDescriptionModule answers the chitin_dr key that the description names;
 * ChitinHealingModule holds healDelay at zero while the perk is active and restores the saved
 * value in OnDestroy. A Harmony prefix and postfix on ENT_Player.Damage share __state: the prefix
 * arms it only when the player holds the perk and the hit is positive, and the postfix then deals
 * one point of chitin-tagged damage to a living, damageable source other than the player.
 */
using System;
using HarmonyLib;
using UnityEngine;

// ReSharper disable InconsistentNaming

// Maladaptive Chitin
// Faster health regeneration. Strike attackers that hit you.
// Based off of Adrenaline Pumps.

namespace MelvoTec.Perks.Standards;

public static class MaladaptiveChitin
{
    private static PerkDefinition instance;

    public static PerkDefinition Create()
    {
        if (instance != null) return instance;
        
        var perk = ScriptableObject.CreateInstance<Perk>();
        perk.title = "Maladaptive Chitin";
        perk.id = "melvotec_maladaptivechitin_perk";
        perk.description = "(+) +{chitin_dr%}% damage reduction.\r\n" +
                           "(+) Health regeneration starts immediately after being hit.\r\n" +
                           "(+) Deal retaliatory damage to entities that attack you.";
        perk.flavorText = "Your skin may buckle and break, but it will never be stripped away forever.";
        perk.perkType = Perk.PerkType.Passive;
        perk.canStack = true;
        perk.stackMax = 3;
        perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);
        perk.useBuff = true;
        
        perk.modules = new System.Collections.Generic.List<PerkModule>
        {
            new ChitinDescriptionModule(),
            new ChitinHealingModule()
        };
        
        perk.buff = new BuffContainer
        {
            id = "melvotec_maladaptivechitin_buff",
            loseOverTime = false,
            loseRate = 0.00f,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new System.Collections.Generic.List<BuffContainer.Buff>()
            {
                new()
                {
                    // The 0.15 here matches the base in GetStatBuff, so the description shows the
                    // buff's own value; change both together.
                    id = "damageResist",
                    maxAmount = 0.15f,
                    amount = 0.15f
                }
            }
        };
        
        perk.cost = 0;
        
        PerkDefinition.FetchVanillaPerkAssets("Perk_AdrenalinePumps", perk);
        
        instance = new PerkDefinition(perk, Perk.PerkPool.Passives);
        return instance;
    }
    
    // Custom Perk Modules

    [Serializable]
    public class ChitinDescriptionModule : PerkModule
    {
        public override float GetStatBuff(string key, bool total = false)
        {
            // Any other key returns NaN before the player is looked up.
            if (key != "chitin_dr") return float.NaN;

            var player = ENT_Player.GetPlayer();
            var perk = player?.GetPerk("melvotec_maladaptivechitin_perk");

            // Without the perk the multiplier is 1. Otherwise total selects the perk's current
            // stack evaluation and anything else uses PerkDefinition's projected multiplier; at a
            // multiplier of 2 the result is 0.3.
            var stackMultiplier = perk == null
                ? 1f
                : total
                    ? perk.GetStackEvaluationMultiplier()
                    : PerkDefinition.GetProjectedStackMultiplier(perk);

            return key switch
            {
                "chitin_dr" => 0.15f * stackMultiplier,
                _ => float.NaN
            };
        }
    }
    
    [Serializable]
    public class ChitinHealingModule : PerkModule
    {
        /// <summary>
        /// The 0.5 default survives only if the player is missing or the first Initialize is not a
        /// first take.
        /// </summary>
        private float baseHealDelay = 0.5f;
        private ENT_Player player;

        public override void Initialize(Perk p, bool firstTime)
        {
            base.Initialize(p, firstTime);
            // AccessTools reads Perk's non-public player field; the as cast leaves null if it is
            // not an ENT_Player.
            player = AccessTools.Field(typeof(Perk), "player").GetValue(p) as ENT_Player;

            if (player != null && firstTime)
            {
                // Remembers the player's own delay on the first take, before Update zeroes it, so
                // OnDestroy can put it back.
                baseHealDelay = player.healDelay;
            }
        }

        /// <summary>
        /// Reasserts zero every frame, so anything else that raises healDelay is overwritten on the
        /// next Update.
        /// </summary>
        public override void Update()
        {
            if (player != null && player.healDelay != 0f)
            {
                player.healDelay = 0f;
            }
        }
        
        public override void OnDestroy(Perk p)
        {
            if (player != null)
            {
                player.healDelay = baseHealDelay;
            }
        }
    }
    
    // Damage Resistance + Retaliatory Damage
    
    [HarmonyPatch(typeof(ENT_Player), "Damage")]
    public static class ChitinDamagePatch
    {
        [HarmonyPrefix]
        public static void Prefix(ENT_Player __instance, out bool __state, Damageable.DamageInfo info)
        {
            Debug.Log("[MelvoTec] [MalChitin] __instance: " + (__instance == null ? null : __instance.name));
            
            // Harmony hands this value to the postfix for the same call; it starts false so the
            // postfix does nothing unless the checks below pass.
            __state = false;
            if (__instance == null || info == null) return;

            var perk = __instance.GetPerk("melvotec_maladaptivechitin_perk");
            Debug.Log($"[MelvoTec] [MalChitin] Perk found: {perk != null}, Damage: {info.amount}");
            if (perk == null) return;
            // A zero or negative amount leaves the postfix disarmed.
            __state = info.amount > 0;
            
            Debug.Log("[MelvoTec] [MalChitin] Detected damage");
        }
    
        [HarmonyPostfix]
        public static void Postfix(ENT_Player __instance, bool __state, Damageable.DamageInfo info)
        {
            Debug.Log("[MelvoTec] [MalChitin] POSTFIX CALLED! " 
                      + $"State: {__state}, " 
                      + "Instance: " + __instance?.name + ", " 
                      + $"Info: {info != null}, " 
                      + $"Amount: {info?.amount}");
            
            if (!__state) {Debug.Log("[MelvoTec] [MalChitin] Exited: __state is false"); return;}
            if (__instance == null) {Debug.Log("[MelvoTec] [MalChitin] Exited: instance is null"); return;}
            if (info == null) {Debug.Log("[MelvoTec] [MalChitin] Exited: info is null"); return;}
            
            foreach (var infoTag in info.tags)
            {
                Debug.Log(infoTag ?? "");
            }
            
            // Retaliation damage carries the chitin tag, so a chitin hit never triggers another
            // retaliation.
            if (info.HasTag("chitin")) {Debug.Log("[MelvoTec] [MalChitin] Exited: already has chitin tag"); return;}

            var source = info.sourceEntity;
            if (source == null) {Debug.Log("[MelvoTec] [MalChitin] Exited: sourceEntity is null"); return;}
            if (source == __instance) {Debug.Log("[MelvoTec] [MalChitin] Exited: source is self"); return;}
            
            Debug.Log("[MelvoTec] [MalChitin] Passed all checks!");

            // Only a source that is not dead and is damageable is struck, always for a flat 1
            // regardless of the incoming amount or stack count.
            if (source is { dead: false, damageable: true })
            {
                source.Damage(Damageable.DamageInfo.CreateDamageInfo(1f, "chitin"));
            }
        }
    }
}
