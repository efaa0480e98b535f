/*
 * Defines a stackable binding that weakens the player's grip stamina. Create builds and caches the
 * Perk, whose standing buff lowers stamina and stamina regeneration. A Harmony prefix scales every
 * grip gain passed to AddGripStrength, and a postfix on HandStamina drains a hand's grip while the
 * player sprints. Both patches look the perk up by the id set here, so the id and the patches must
 * stay in step.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MelvoTec.Perks.Bindings;

public static class Fragility
{
    private static BindingDefinition instance;

    public static BindingDefinition Create()
    {
        if (instance != null) return instance;

        Perk perk = ScriptableObject.CreateInstance<Perk>();

        perk.title = "Osteoporosis";
        perk.id = $"{NefariousPlugin.ModTag}_fragility_binding";
        perk.description = $"Maximum stamina reduced. " +
                           $"All sources of stamina gain and regeneration are heavily reduced. " +
                           $"Sprinting consumes stamina.";
        perk.flavorText = "Get a grip.";
        perk.perkType = Perk.PerkType.Binding;
        perk.cost = 1;
        perk.canStack = true;
        perk.stackMax = 10;
        perk.useBuff = true;
        perk.buffMultiplier = 1;
        perk.multiplierCurve = new AnimationCurve(
            new Keyframe(0.00f, 0.2235f),
            new Keyframe(0.10f, 0.1490f),
            new Keyframe(0.20f, 0.0894f),
            new Keyframe(0.30f, 0.0447f),
            new Keyframe(0.40f, 0.0298f),
            new Keyframe(1.00f, 0.0149f)
        );
        perk.modules = new();

        WKAssetDatabase fullCombinedAssetDatabase = CL_AssetManager.GetFullCombinedAssetDatabase();
        if (fullCombinedAssetDatabase != null && fullCombinedAssetDatabase.perkAssets != null)
        {
            Perk perk2 = fullCombinedAssetDatabase.perkAssets.FirstOrDefault(p => p != null && p.id == "Perk_U_T3_Bulletproof");
            if (perk2 != null)
            {
                perk.icon = perk2.icon;
            }
        }

        // The buff does not decay (loseOverTime is false), so the -0.25 stamina and -0.75
        // regeneration stay for as long as the perk is held.
        perk.buff = new BuffContainer
        {
            id = $"{NefariousPlugin.ModTag}_fragility_binding_buff",
            loseOverTime = false,
            loseRate = 0,
            buffTime = 1,
            multiplier = 1,
            loseRateEffectedByPerks = false,
            buffs = new List<BuffContainer.Buff>
            {
                new BuffContainer.Buff
                {
                    id = "addStamina",
                    maxAmount = -0.25f,
                    amount = -0.25f
                },
                new BuffContainer.Buff
                {
                    id = "addStaminaRegen",
                    maxAmount = -0.75f,
                    amount = -0.75f
                }
            }
        };

        // The binding grants a 0.5 score multiplier bonus and no flat score bonus.
        instance = new BindingDefinition(perk, 0.5f, 0);
        return instance;
    }
    
    [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.AddGripStrength))]
    public static class FragilityGripPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ENT_Player __instance, ref float amount)
        {
            if (__instance == null) return;

            if (__instance.HasPerk($"{NefariousPlugin.ModTag}_fragility_binding"))
            {
                // The gain becomes amount × 0.25 ÷ the stack evaluation multiplier. With a
                // multiplier of 1, a gain of 2 becomes 0.5; with a multiplier of 2 it becomes
                // 0.25. Because the prefix rewrites the ref argument, the original method adds
                // only the reduced amount.
                amount = amount * (.25f * (1 / __instance.GetPerk($"{NefariousPlugin.ModTag}_fragility_binding")
                    .GetStackEvaluationMultiplier()));
            }
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "HandStamina")]
    public static class FragilitySprintPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ENT_Player __instance, int hand)
        {
            if (!__instance.HasPerk($"{NefariousPlugin.ModTag}_fragility_binding")) return;
            if (!__instance.IsSprinting()) return;

            // Runs after HandStamina for the same hand index and removes Time.deltaTime of grip on
            // each call. If it is called once per frame, that comes to about 1 grip per second of
            // sprinting.
            __instance.hands[hand].DamageGripStrength(Time.deltaTime * 1f);
        }
    }
}
