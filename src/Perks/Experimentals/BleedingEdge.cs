/*
 * Builds the Bleeding Edge perk, a stackable negative perk with a fixed walk and jump speed buff.
 * A Harmony postfix on the player's Update refills grip strength and drains health while either
 * hand is below half its maximum grip. A description module reports the same constants, scaled by
 * the stack multiplier, so the text placeholders match what the postfix applies. Create must run
 * before the perk can be granted. The postfix only checks whether the player holds a perk with
 * this id.
 */
using System.Collections.Generic;
using HarmonyLib;
using MelvoTec.Perks.Modules;
using UnityEngine;

namespace MelvoTec.Perks.Experimentals;

public static class BleedingEdge
{
    private const string PerkId = "melvotec_bleedingedge_experimental";
    private static ExperimentalDefinition instance;

    public static ExperimentalDefinition Create()
    {
        // Cached: later calls return the same definition, so the perk asset is built only once.
        if (instance != null) return instance;

        Perk perk = ScriptableObject.CreateInstance<Perk>();
        perk.title = "Bleeding Edge";
        perk.id = PerkId;
        perk.description = "(+) {be_speed%}% increased walking and jumping speed.\r\n" +
                           "(+) Below half stamina, regenerates an additional {be_regen} stamina per second.\r\n" +
                           "<color=#ED4040>(-) Drains {be_health_cost} health per second.</color>";
        perk.flavorText = "Progress, especially at a cost.";
        perk.perkType = Perk.PerkType.Negative;
        perk.canStack = true;
        perk.stackMax = 3;
        perk.useBuff = true;
        perk.buffMultiplier = 1f;
        perk.multiplierCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.5f);
        perk.modules = new List<PerkModule>()
        {
            // Required for a working description.
            new BleedingEdgeDescriptionModule()
        };

        // Purely visual id of an actual perk.
        PerkDefinition.FetchVanillaPerkAssets("Perk_U_T1_MetabolicOverdrive", perk);

        // The buff amounts are fixed at 0.1 each, while the description's be_speed is computed
        // separately as 0.1 times the stack multiplier.
        perk.buff = new BuffContainer()
        {
            id = PerkId + "_buff",
            loseOverTime = false,
            loseRate = 0f,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new List<BuffContainer.Buff>()
            {
                new BuffContainer.Buff() { id = "addSpeed", maxAmount = 0.1f, amount = 0.1f },
                new BuffContainer.Buff() { id = "addJump", maxAmount = 0.1f, amount = 0.1f }
            }
        };
        perk.tags.Add("unstable-mixed");

        instance = new ExperimentalDefinition(perk);

        return instance;
    }

    [HarmonyPatch(typeof(ENT_Player), "Update")]
    public static class BleedingEdgeStaminaRegenPatch
    {
        /// <summary>
        /// Health cost accumulated across frames; it is static, so it carries over between Update
        /// calls and is shared by every player this postfix runs for.
        /// </summary>
        private static float damage;

        [HarmonyPostfix]
        public static void Postfix(ENT_Player __instance)
        {
            if (!__instance.HasPerk(PerkId)) return;
            float leftMax = __instance.GetCurrentGripStrengthTimer(0);
            float rightMax = __instance.GetCurrentGripStrengthTimer(1);

            bool leftLow = __instance.hands[0].gripStrength < leftMax * 0.5f;
            bool rightLow = __instance.hands[1].gripStrength < rightMax * 0.5f;
            if (!leftLow && !rightLow) return;

            // At 1 health or less the whole effect stops, the grip regen included.
            if (__instance.health <= 1f) return;

            Perk perk = __instance.GetPerk(PerkId);
            float multiplier = perk.GetStackEvaluationMultiplier();
            // Per-frame amount: at a multiplier of 1 and 60 frames per second, delta is about
            // 0.0167.
            float delta = multiplier * Time.deltaTime;

            damage += delta;
            // Damage is dealt in batches once the total reaches 1, and the batch carries the
            // dontkill tag. With the numbers above this fires about once a second and deals the
            // accumulated value.
            if (damage >= 1f)
            {
                __instance.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, "bleeding_edge", new List<string>() { "dontkill" }));
                damage = 0f;
            }

            // Each low hand regains twice the drain, matching be_regen's 2 times the multiplier.
            // In the example that is about 0.033 per frame.
            if (leftLow) __instance.hands[0].AddGripStrength(2f * delta);
            if (rightLow) __instance.hands[1].AddGripStrength(2f * delta);
        }
    }

    // Required for a working description.
    [System.Serializable]
    private class BleedingEdgeDescriptionModule : PerkModule
    {
        public override float GetStatBuff(string key, bool total = false)
        {
            // Unrecognised keys yield NaN, which is also the fallback after the switch.
            if (key != "be_speed" && key != "be_jump" && key != "be_regen" && key != "be_health_cost") return float.NaN;

            ENT_Player player = ENT_Player.GetPlayer();
            Perk perk = player?.GetPerk(PerkId);
            // total selects the current stack multiplier, and otherwise the projected one is used.
            // Without a player or the perk the multiplier is 1, giving the base values 0.1, 2 and
            // 1.
            float multiplier = perk == null ? 1f : total ? perk.GetStackEvaluationMultiplier() : PerkDefinition.GetProjectedStackMultiplier(perk);

            switch (key)
            {
                case "be_speed":
                case "be_jump":
                    return 0.1f * multiplier;
                case "be_regen":
                    return 2f * multiplier;
                case "be_health_cost":
                    return 1f * multiplier;
            }

            return float.NaN;
        }
    }
}
