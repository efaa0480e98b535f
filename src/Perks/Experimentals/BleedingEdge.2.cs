/*
 * Defines a stackable experimental perk that raises speed and jump through a standing buff. In a
 * postfix on ENT_Player.Update, it also refills, every frame, any hand whose grip is below half
 * its maximum, and drains health to pay for it. Health loss builds up in one static accumulator
 * and is dealt in whole chunks, tagged so that it does not kill.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MelvoTec.Perks.Experimentals;

public static class BleedingEdge
{
    private static ExperimentalDefinition instance;

    public static ExperimentalDefinition Create()
    {
        if (instance != null) return instance;

        Perk perk = ScriptableObject.CreateInstance<Perk>();

        perk.title = "Bleeding Edge";
        perk.id = $"{NefariousPlugin.ModTag}_bleedingedge_experimental";

        perk.description = "+Increased walking and jumping speed.\r\n" +
                           "+Increased stamina regeneration below 50% health.\r\n" +
                           "-Drains health to restore your stamina.";
        perk.flavorText = "Progress, at any cost.";
        perk.perkType = Perk.PerkType.Experimental;

        perk.canStack = true;
        perk.stackMax = 5;
        perk.useBuff = true;
        perk.buffMultiplier = 1;
        perk.multiplierCurve = AnimationCurve.Linear(0, 1, 1, 1);
        perk.modules = new();

        WKAssetDatabase fullCombinedAssetDatabase = CL_AssetManager.GetFullCombinedAssetDatabase();
        if (fullCombinedAssetDatabase != null && fullCombinedAssetDatabase.perkAssets != null)
        {
            Perk source = fullCombinedAssetDatabase.perkAssets.FirstOrDefault(p =>
                p != null && p.id == "Perk_U_T1_EmployeeMotivator");
            if (source != null)
            {
                perk.icon = source.icon;
            }
        }

        // The buff does not decay, so the +0.1 speed and +0.1 jump stay for as long as the perk is
        // held.
        perk.buff = new BuffContainer
        {
            id = $"{NefariousPlugin.ModTag}_bleedingedge_experimental_buff",
            loseOverTime = false,
            loseRate = 0,
            buffTime = 1,
            multiplier = 1,
            loseRateEffectedByPerks = false,
            buffs = new()
            {
                new BuffContainer.Buff
                {
                    id = "addSpeed",
                    maxAmount = 0.1f,
                    amount = 0.1f
                },
                new BuffContainer.Buff
                {
                    id = "addJump",
                    maxAmount = 0.1f,
                    amount = 0.1f
                }
            }
        };

        instance = new ExperimentalDefinition(perk);
        return instance;
    }

    [HarmonyPatch(typeof(ENT_Player), "Update")]
    public static class BleedingEdgePatch
    {
        /// <summary>
        /// Static, so one value is shared by every player instance and keeps partial seconds from
        /// earlier low-grip frames. It is only reset after damage is dealt.
        /// </summary>
        private static float damage = 0f;
        [HarmonyPostfix]
        public static void Postfix(ENT_Player __instance)
        {
            if (!__instance.HasPerk($"{NefariousPlugin.ModTag}_bleedingedge_experimental")) return;

            float maxLeftGrip = __instance.GetCurrentGripStrengthTimer(0);
            float maxRightGrip = __instance.GetCurrentGripStrengthTimer(1);

            bool lowLeft = __instance.hands[0].gripStrength < maxLeftGrip * 0.5f;
            bool lowRight = __instance.hands[1].gripStrength < maxRightGrip * 0.5f;

            if (!lowLeft && !lowRight) return;

            // At 1 health or less, neither the drain nor the refill happens.
            if (__instance.health <= 1f) return;

            float dt = Time.deltaTime * 1f;

            damage += dt;
            // Damage is dealt once the accumulated time reaches 1, then the accumulator is
            // cleared. At 60 frames per second that is about every 60 low-grip frames, each hit
            // close to 1 health.
            if (damage >= 1)
            {
                __instance.Damage(Damageable.DamageInfo.CreateDamageInfo(
                    damage,
                    "bleeding_edge",
                    new System.Collections.Generic.List<string> { "dontkill" }));
                damage = 0f;
            }

            // Each low hand gains 1.5 grip per second, for example 0.025 per frame at a dt of
            // 1/60, including frames where no damage is dealt.
            if (lowLeft)
                __instance.hands[0].AddGripStrength(1.5f * dt);

            if (lowRight)
                __instance.hands[1].AddGripStrength(1.5f * dt);
        }
    }
}
