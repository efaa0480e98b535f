/*
 * Defines a stackable movement perk whose extra jumps apply a short-lived gravity reduction and an
 * overlay buff. Create caches the definition, attaches a DosingPerkModule that inherits one midair
 * jump from CustomDoubleJumpModule, and hands RegisterEvents to EventRegistry. That subscribes
 * HandleExtraJump to ExtraJumpEvents.OnExtraJump, which calls PDosingBuff only for players holding
 * the perk. A Harmony postfix multiplies the perk's spawn chance by five for players who own
 * Perk_U_T3_PeripheralBinding.
 */
using System;
using BepInEx;
using HarmonyLib;
using MelvoTec.Functions;
using MelvoTec.Perks.Modules;
using UnityEngine;

// ReSharper disable InconsistentNaming

// Peripheral Dosing
// Peripheral Binding upgrade.
// Slightly decreased fall duration while jumping.
// Grants an extra double jump on entry.

namespace MelvoTec.Perks.Standards;

public static class PeripheralDosing
{
    private static PerkDefinition instance;

    public static PerkDefinition Create()
    {
        if (instance != null) return instance;

        var perk = ScriptableObject.CreateInstance<Perk>();
        perk.title = "Peripheral Dosing";
        perk.id = "melvotec_peripheraldosing_perk";
        perk.description = "(+) Double jumps temporarily reduce gravity.\r\n" +
                           "(+) Grants a double jump when first taking this perk.";
        perk.flavorText = "Microdosing on Cognitivol is not recommended.";
        perk.perkType = Perk.PerkType.Movement;
        perk.canStack = true;
        perk.stackMax = 3;
        perk.useBuff = false;
        perk.buffMultiplier = 1f;
        perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 0f);

        perk.buff = new BuffContainer
        {
            id = "melvotec_peripheraldosing_jump_buff",
            loseOverTime = false,
            loseRate = 0.00f,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new System.Collections.Generic.List<BuffContainer.Buff>()
        };

        perk.modules = new System.Collections.Generic.List<PerkModule>()
        {
            new DosingPerkModule()
        };

        perk.cost = 15;

        PerkDefinition.FetchVanillaPerkAssets("Perk_U_T3_PeripheralBinding", perk);

        instance = new PerkDefinition(perk, Perk.PerkPool.Passives);
        // Subscription is handed to EventRegistry instead of being made here.
        EventRegistry.Add(RegisterEvents);
        return instance;
    }
    
    // Ext Jump Event

    public static void RegisterEvents()
    {
        // Removing before adding keeps one subscription however often this runs; removing a
        // handler that is not attached does nothing in C#.
        ExtraJumpEvents.OnExtraJump -= HandleExtraJump;
        ExtraJumpEvents.OnExtraJump += HandleExtraJump;
    }

    private static void HandleExtraJump(ENT_Player player)
    {
        // The event fires for any extra jump, so players without this perk are ignored.
        if (!player.HasPerk("melvotec_peripheraldosing_perk")) return;
        PDosingBuff(player);
        
    }
    
    // Buff

    public static void PDosingBuff(ENT_Player player)
    {
        // The player must also hold the perk, since its stack amount divides the lose rate below.
        if (player == null) return;
        var gravityBuff = new BuffContainer
        {
            id = "melvotec_peripheraldosing_gravity_buff",
            loseOverTime = true,
            loseRate = 0.4f / player.GetPerk("melvotec_peripheraldosing_perk").stackAmount,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new System.Collections.Generic.List<BuffContainer.Buff>()
            {
                new()
                {
                    id = "addGravity",
                    maxAmount = -0.60f,
                    amount = -0.60f
                }
            }
        };
        player.AddNewBuff(gravityBuff);
        // It shares the gravity buff's lose rate, so both fade together.
        var overlayBuff = new BuffContainer
        {
            id = "melvotec_peripheraldosing_overlay_buff",
            loseOverTime = true,
            loseRate = 0.4f / player.GetPerk("melvotec_peripheraldosing_perk").stackAmount,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new System.Collections.Generic.List<BuffContainer.Buff>()
            {
                new()
                {
                    // Holding melvotec_cachexicinstinct_perk halves the overlay
                    // strength, from 0.8 to 0.4.
                    id = "unbound",
                    maxAmount = player.HasPerk("melvotec_cachexicinstinct_perk") ? 0.4f : 0.8f,
                    amount = player.HasPerk("melvotec_cachexicinstinct_perk") ? 0.4f : 0.8f
                }
            }
        };
        player.AddNewBuff(overlayBuff);
    }
    
    // Midair Double Jump
    
    // Its jumps raise ExtraJumpEvents, whose handler above applies the buff.
    public class DosingPerkModule : CustomDoubleJumpModule
    {
    }
    
    // Spawn Chance
    
    [HarmonyPatch(typeof(SpawnTable.SpawnSettings), "GetEffectiveSpawnChance")]
    public static class PeripheralDosingSpawnChancePatch
    {
        [HarmonyPostfix]
        private static void Postfix(SpawnTable.SpawnSettings __instance, ref float __result)
        {
            // This postfix sees every spawn setting; only the one that belongs to this perk is
            // changed.
            if (instance == null || __instance == null) return;
            var player = CL_GameManager.gMan?.localPlayer;
            if (player == null) return;
            
            if (__instance != instance.Perk.spawnSettings) return;
            
            if (player.HasPerk("Perk_U_T3_PeripheralBinding"))
            {
                Debug.Log("[PeripheralDosing] Spawn rate boosted!");
                // A chance of 0.1 becomes 0.5 while the player owns the binding.
                __result *= 5f;
            }
        }
    }
}
