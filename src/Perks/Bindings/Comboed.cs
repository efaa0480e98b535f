/*
 * Defines the stacking Comboed binding, which punishes each damaging hit with a short debuff and a
 * shove. Create builds and caches the perk once, with a multiplier curve that falls as its input
 * rises. A prefix on ENT_Player.Damage copies two things into Harmony state before the original
 * runs: whether the hit dealt a positive amount, and the hit direction. The postfix then uses them
 * to add the debuff buff and push the player opposite to the hit.
 */
using HarmonyLib;
using MelvoTec.Functions;
using MelvoTec.Perks.Modules;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoTec.Perks.Bindings
{
    public static class Comboed
    {
        /// <summary>
        /// Cached result of Create; null until the first call, then returned unchanged.
        /// </summary>
        private static BindingDefinition instance;

        // Stacking binding to intensify you
        public static BindingDefinition Create()
        {
            if (instance is not null)
                return instance;

            Perk perk = ScriptableObject.CreateInstance<Perk>();
            {
                perk.title = "Comboed";
                perk.id = "melvotec_tagteam_binding";
                perk.description = "Taking damage will ruin your day.";
                perk.flavorText = "Why'd you waste evasive on THAT?";
                perk.perkType = Perk.PerkType.binding;
                perk.cost = 1;
                perk.canStack = true;
                perk.stackMax = 10;
                perk.useBuff = true;
                perk.buffMultiplier = 1.0f;
                // The curve falls from 0.2235 at time 0 to 0.0149 at time 1, with most of the drop
                // happening before 0.4.
                perk.multiplierCurve = new AnimationCurve
                (
                    new Keyframe(0.0f, 0.2235f),
                    new Keyframe(0.1f, 0.1490f),
                    new Keyframe(0.2f, 0.0894f),
                    new Keyframe(0.3f, 0.0447f),
                    new Keyframe(0.4f, 0.0298f),
                    new Keyframe(1.0f, 0.0149f)
                );

                // Steal the smell and icon from PulseBladder
                PerkDefinition.FetchVanillaPerkAssets("Perk_U_T2_PulseBladder", perk);
            }
            // Gives the binding a 0.5 score multiplier bonus and no flat bonus, the same as
            // Butterfingers.
            instance = new BindingDefinition(perk, 0.5f, 0.0f);
            return instance;
        }

        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        public static class ComboDamagePatch
        {
            [HarmonyPrefix]
            public static void Prefix(ENT_Player __instance, out (bool positiveDamage, Vector3 direction) __state, Damageable.DamageInfo info)
            {
                // Null-conditional access lets a null info log empty values instead of throwing.
                Debug.Log($"[MelvoTec] [TagTeam] Player Damage called! Amount: {info?.amount}, Type: {info?.type}");

                // If there is no info, set to default (false, Vector3.zero)
                // Else, get the info
                if (info is null)
                {
                    __state = (false, Vector3.zero);
                }
                else
                {
                    // Zero-damage hits add no debuff or push.
                    __state = (info.amount > 0, info.direction);
                }
            }

            [HarmonyPostfix]
            public static void Postfix(ENT_Player __instance, (bool positiveDamage, Vector3 direction) __state)
            {
                // Both conditions must hold: a zero-damage or missing-info hit never debuffs, and
                // players without the perk are untouched even though the patch runs on every
                // player Damage call.
                if (__state.positiveDamage && __instance.HasPerk("melvotec_tagteam_binding"))
                {
                    // Apply a buff not shown to the user, to replicate the effect on the player.
                    __instance.AddNewBuff(new BuffContainer()
                    {
                        id = "melvotec_tagteam_binding_yeet_buff",
                        loseOverTime = true,
                        loseRate = 0.25f,
                        buffTime = 1.0f,
                        multiplier = 1.0f,
                        loseRateEffectedByPerks = false,
                        buffs = new List<BuffContainer.Buff>
                        {
                            new BuffContainer.Buff
                            {
                                // addSpeed, addReach, addAirControl and addGravity get negative
                                // amounts here, while bloodied and sway get positive ones.
                                id = "addSpeed",
                                maxAmount = -1.0f,
                                amount = -1.0f
                            },
                            new BuffContainer.Buff
                            {
                                id = "addReach",
                                maxAmount = -1.0f,
                                amount = -1.0f
                            },
                            new BuffContainer.Buff
                            {
                                id = "addAirControl",
                                maxAmount = -0.5f,
                                amount = -0.5f
                            },
                            new BuffContainer.Buff
                            {
                                id = "bloodied",
                                maxAmount = 1f,
                                amount = 1f
                            },
                            new BuffContainer.Buff
                            {
                                id = "addGravity",
                                maxAmount = -0.25f,
                                amount = -0.25f
                            },
                            new BuffContainer.Buff
                            {
                                id = "sway",
                                maxAmount = 2.5f,
                                amount = 2.5f
                            }
                        }
                    }
                    );

                    // Apply a force in the opposite direction to the damage
                    Vector3 force = -__state.direction;
                    // Normalizing gives unit length whatever the hit strength, and Unity leaves a
                    // near-zero vector as zero, so a hit with no direction adds no push. Example:
                    // a direction of (0, 0, 3) becomes a force of (0, 0, -1).
                    force.Normalize();
                    __instance.AddForce(force, "tagteam");

                }
            }
        }
    }
}
