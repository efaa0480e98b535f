/*
 * Defines a stackable passive perk whose buff raises air control, speed and jump, together with a
 * description module that supplies the numbers for its two description placeholders. Create builds
 * and caches the definition once. StreamliningDescriptionModule scales fixed bases by the perk's
 * stack multiplier, so the shown numbers follow the stack count.
 */
using System;
using UnityEngine;

// ReSharper disable InconsistentNaming

// Streamlining
// Improved air control and increased walk speed.

namespace MelvoTec.Perks.Standards;

public static class Streamlining
{
    private static PerkDefinition instance;

    public static PerkDefinition Create()
    {
        if (instance != null) return instance;

        var perk = ScriptableObject.CreateInstance<Perk>();
        perk.title = "Streamlining";
        perk.id = "melvotec_streamlining_perk";
        perk.description = "(+) Improves air control by {streamlining_aircontrol%}%.\r\n" +
                           "(+) {streamlining_speed%}% increased walk speed and jump height.";
        perk.flavorText = "The sky seems so far away, but you are confident you can reach it.";
        perk.perkType = Perk.PerkType.Passive;
        perk.canStack = true;
        perk.stackMax = 3;
        perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 0.3f);
        perk.useBuff = true;

        perk.modules = new System.Collections.Generic.List<PerkModule>
        {
            new StreamliningDescriptionModule()
        };

        perk.buff = new BuffContainer
        {
            id = "melvotec_streamlining_buff",
            loseOverTime = false,
            loseRate = 0.00f,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new System.Collections.Generic.List<BuffContainer.Buff>()
            {
                new()
                {
                    // The 0.4 and 0.1 amounts match the bases in GetStatBuff, so the description
                    // shows the buff's own values; change both together.
                    id = "addAirControl",
                    maxAmount = 0.4f,
                    amount = 0.4f
                },
                new()
                {
                    id = "addSpeed",
                    maxAmount = 0.1f,
                    amount = 0.1f
                },
                new()
                {
                    id = "addJump",
                    maxAmount = 0.1f,
                    amount = 0.1f
                }
            }
        };

        perk.cost = 0;
        PerkDefinition.FetchVanillaPerkAssets("Perk_U_T3_UnstoppableConviction", perk);
        instance = new PerkDefinition(perk, Perk.PerkPool.Passives);

        return instance;
    }

    // Custom Perk Modules

    [Serializable]
    public class StreamliningDescriptionModule : PerkModule
    {
        public override float GetStatBuff(string key, bool total = false)
        {
            // Other keys return NaN before the player is looked up.
            if (key != "streamlining_speed" && key != "streamlining_aircontrol") return float.NaN;

            var player = ENT_Player.GetPlayer();
            var perk = player?.GetPerk("melvotec_streamlining_perk");

            // Without the perk the multiplier is 1; total selects the current stack evaluation,
            // otherwise the projected multiplier is used.
            var stackMultiplier = perk == null
                ? 1f
                : total
                    ? perk.GetStackEvaluationMultiplier()
                    : PerkDefinition.GetProjectedStackMultiplier(perk);

            // At a multiplier of 1 this gives 0.1 and 0.4; at 2, 0.2 and 0.8. The speed key also
            // stands for jump height, whose buff amount is the same 0.1.
            return key switch
            {
                "streamlining_speed" => 0.1f * stackMultiplier,
                "streamlining_aircontrol" => 0.4f * stackMultiplier,
                _ => float.NaN
            };
        }
    }
}
