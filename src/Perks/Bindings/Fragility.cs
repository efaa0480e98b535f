/*
 * Defines the stacking Osteoporosis binding, which weakens stamina in four ways. Create caches one
 * perk holding a buff that lowers max stamina and regen, an item module that grants pill bottles,
 * and a description module that computes the numbers in the text. Two Harmony patches supply the
 * rest, both scaled by the perk's current stack multiplier. A prefix shrinks every AddGripStrength
 * gain, and a postfix on HandStamina drains grip while sprinting. At multiplier 1 the description
 * figures equal the buff amounts and patch factors.
 */
using HarmonyLib;
using MelvoTec.Perks.Modules;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoTec.Perks.Bindings
{
    public static class Fragility
    {
        [Serializable]
        private class FragilityDescriptionModule : PerkModule
        {
            /// <summary>
            /// Serves the four osteo keys used in the description; other keys give NaN. osteo_gain
            /// is the fraction removed, 1 − 0.5/m, mirroring the 0.5/m share kept by the grip
            /// prefix. Example: m = 2 keeps 0.25 of each gain, so the text shows 0.75, and
            /// osteo_max reads 0.5.
            /// </summary>
            public override float GetStatBuff(string key, bool total = false)
            {
                if (key != "osteo_max" && key != "osteo_regen" && key != "osteo_gain" && key != "osteo_sprint")
                    return float.NaN;

                var player = ENT_Player.GetPlayer();
                var perk = player?.GetPerk("melvotec_fragility_binding");

                float projectedMultiplier =
                        perk == null ? 1.0f :
                        total ? perk.GetStackEvaluationMultiplier() :
                        PerkDefinition.GetProjectedStackMultiplier(perk);

                return key switch
                {
                    "osteo_max" => 0.25f * projectedMultiplier,
                    "osteo_regen" => 0.30f * projectedMultiplier,
                    "osteo_gain" => 1.0f - 0.50f / projectedMultiplier,
                    "osteo_sprint" => 1.5f * projectedMultiplier,
                    _ => float.NaN
                };
            }
        }

        private static BindingDefinition instance;

        public static BindingDefinition Create()
        {
            if (instance is not null)
                return instance;

            Perk perk = ScriptableObject.CreateInstance<Perk>();
            {
                perk.title = "Osteoporosis";
                perk.id = "melvotec_fragility_binding";
                perk.description = "(-) Reduces maximum stamina by <color=#ED4040>{osteo_max%}%</color>.\r\n(-) Reduces stamina regeneration by <color=#ED4040>{osteo_regen%}%</color>.\r\n(-) Reduces stamina gained from other sources by <color=#ED4040>{osteo_gain%}%</color>.\r\n(-) Sprinting drains <color=#ED4040>{osteo_sprint}</color> stamina per second.";
                perk.flavorText = "Get a grip.";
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

                // If the lookup below fails, this list stays empty and the module adds no items.
                PerkModule_ItemAdder module = new PerkModule_ItemAdder()
                {
                    itemsToAdd = new List<Item_Object>()
                };

                // Try to find PillBottle
                Debug.Log("[MelvoTec] Searching for item_pillbottle");
                // Looked up when Create runs, so the asset manager must already be loaded by then
                // for the bottles to be included.
                Item_Object item = CL_AssetManager.GetItemObjectPrefab("item_pillbottle", "");
                Debug.Log($"[MelvoTec] Result: {(item == null ? "NULL" : item.name)}");

                if (item != null)
                {
                    Debug.Log("[MelvoTec] Found PillBottle!");

                    // The same prefab is added twice, so the module's list holds two pill bottles.
                    module.itemsToAdd.Add(item);
                    module.itemsToAdd.Add(item);
                }
                else
                {
                    Debug.LogError("[MelvoTec] PillBottle not found! Asset manager may not be initialized.");
                }

                perk.modules = new List<PerkModule>
                {
                    module,
                    new FragilityDescriptionModule(),
                };

                // More gun stuff :3
                PerkDefinition.FetchVanillaPerkAssets("Perk_U_T3_Bulletproof", perk);

                // The amounts, -0.25 max stamina and -0.30 regen, match osteo_max and osteo_regen
                // at multiplier 1.
                perk.buff = new BuffContainer
                {
                    id = "melvotec_fragility_binding_buff",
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
                            maxAmount = -0.30f,
                            amount = -0.30f
                        }
                    }
                };
            };

            // A score multiplier bonus of 1, twice that of Butterfingers and Comboed.
            instance = new BindingDefinition(perk, 1f, 0.0f);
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

                if (__instance.HasPerk("melvotec_fragility_binding"))
                {
                    // Keeps 0.5 divided by the stack multiplier of each gain: 4 grip at multiplier
                    // 1 becomes 2, and at multiplier 2 becomes 1. If FragilityAwful is also held,
                    // its prefix scales the same amount again.
                    amount = amount * (0.50f * (1.0f / __instance.GetPerk("melvotec_fragility_binding").GetStackEvaluationMultiplier()));
                }
            }
        }

        // Add stamina drain on sprint
        [HarmonyPatch(typeof(ENT_Player), "HandStamina")]
        public static class FragilitySprintPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ENT_Player __instance, int hand)
            {
                // The patch runs for every HandStamina call, so the perk is checked first and
                // sprinting second.
                if (!__instance.HasPerk("melvotec_fragility_binding")) return;
                if (!__instance.IsSprinting()) return;

                Perk perk = __instance.GetPerk("melvotec_fragility_binding");
                // The drain is scaled by frame time, so if HandStamina runs once per frame for a
                // hand, that hand loses 1.5 × multiplier grip per second, matching osteo_sprint.
                float multiplier = perk.GetStackEvaluationMultiplier();

                // Drain a small but noticable amount per second
                __instance.hands[hand].DamageGripStrength(Time.deltaTime * 1.5f * multiplier);
            }
        }
    }
}
