/*
 * Defines a harsher Osteoporosis variant with fixed description text and an empty module list.
 * Create caches one perk whose buff cuts max stamina and cuts stamina regen much harder. The perk
 * borrows its icon from the combined asset database. Its prefix on AddGripStrength and postfix on
 * HandStamina patch the same methods as Fragility. A player holding both perks therefore gets both
 * cuts applied one after the other.
 */
using HarmonyLib;
using MelvoTec.Perks.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static UnityEngine.Random;

namespace MelvoTec.Perks.Bindings
{
    public static class FragilityAwful
    {
        /// <summary>
        /// Cached result of Create; null until the first call.
        /// </summary>
        private static BindingDefinition instance;

        public static BindingDefinition Create()
        {
            if (instance is not null)
                return instance;

            Perk perk = ScriptableObject.CreateInstance<Perk>();
            {
                perk.title = "Osteoporosis (Unnerfed)";
                perk.id = "melvotec_fragilityawful_binding";
                // The text has no brace placeholders, and the perk is given no description module.
                perk.description = "Maximum stamina reduced. \r\nAll sources of stamina gain and regeneration are MASSIVELY reduced. \r\nSprinting consumes stamina.";
                perk.flavorText = "Truly awful.";
                perk.perkType = Perk.PerkType.binding;
                perk.cost = 1;
                perk.canStack = true;
                perk.stackMax = 10;
                perk.useBuff = true;
                perk.buffMultiplier = 1.0f;
                perk.multiplierCurve = new AnimationCurve
                (
                    new Keyframe(0.0f, 0.2235f),
                    new Keyframe(0.1f, 0.149f),
                    new Keyframe(0.2f, 0.0894f),
                    new Keyframe(0.3f, 0.0447f),
                    new Keyframe(0.4f, 0.0298f),
                    new Keyframe(1.0f, 0.0149f)
                );

                // Just no module

                perk.modules = [];

                // We'll steal the icon from Vulnerability, since it has an icon
                WKAssetDatabase combinedDatabase = CL_AssetManager.GetFullCombinedAssetDatabase();
                // If the database or its perk list is missing, the icon stays unset and the perk
                // is still built.
                if (combinedDatabase != null && combinedDatabase.perkAssets != null)
                {
                    // Picks the first non-null entry whose id is Perk_U_T3_Bulletproof and copies
                    // only its icon, unlike FetchVanillaPerkAssets used by the other bindings.
                    Perk reference = combinedDatabase.perkAssets.FirstOrDefault(p => p != null && p.id == "Perk_U_T3_Bulletproof");
                    if (reference != null)
                    {
                        perk.icon = reference.icon;
                    }
                    else
                    {
                        // if no reference found, just leave icon null (or assign default sprite)
                    }
                }

                // Same shape as Fragility's buff, but regen is cut by 0.75 instead of 0.30.
                perk.buff = new BuffContainer
                {
                    id = "melvotec_fragilityawful_binding_buff",
                    loseOverTime = false,
                    loseRate = 0.0f,
                    buffTime = 1.0f,
                    multiplier = 1.0f,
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
            };

            // Score multiplier bonus 1.5, the highest among these bindings.
            instance = new BindingDefinition(perk, 1.5f, 0.0f);
            return instance;
        }

        // Reduce stamina gained from other sources
        [HarmonyPatch(typeof(ENT_Player), "AddGripStrength")]
        public static class FragilityGripPatch
        {
            [HarmonyPrefix]
            public static void Prefix(ENT_Player __instance, ref float amount)
            {
                if (__instance == null) return;

                // With Fragility also held, both prefixes scale the same amount: 10 grip at
                // multiplier 1 becomes 10 × 0.5 × 0.25 = 1.25.
                if (__instance.HasPerk("melvotec_fragilityawful_binding"))
                {
                    // Gains are scaled by 0.25 / multiplier. Example: 10 grip at multiplier 1
                    // becomes 2.5.
                    amount = amount * (0.25f * (1.0f / __instance.GetPerk("melvotec_fragilityawful_binding").GetStackEvaluationMultiplier()));
                }
            }
        }

        // Add stamina drain on sprint
        [HarmonyPatch(typeof(ENT_Player), "HandStamina")]
        public static class FragilityAwfulSprintPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ENT_Player __instance, int hand)
            {
                // This drain ignores the stack multiplier. If HandStamina runs once per frame per
                // hand, each hand loses 1 grip per second of sprinting at any stack count.
                if (!__instance.HasPerk("melvotec_fragilityawful_binding")) return;
                if (!__instance.IsSprinting()) return;

                // Drain a small but noticable amount per second
                __instance.hands[hand].DamageGripStrength(Time.deltaTime * 1.0f);
            }
        }
    }
}
