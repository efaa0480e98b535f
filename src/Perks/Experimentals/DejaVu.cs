/*
 * Defines the Deja Vu perk, which lowers inventory capacity by 2 and gives a stack-scaled chance
 * to put a copy of a consumed item back into the inventory. Three Harmony patches hook food
 * eating, buff item use and blink eye release. Each prefix rolls the chance and clones the item
 * before the original method runs, then hands both to its postfix through Harmony's __state. The
 * chance is the configured base value times the perk's stack evaluation multiplier, clamped to
 * 0..1, and the description module reports the same figure.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;

namespace MelvoTec.Perks.Experimentals;

public static class DejaVu
{
    private const string PerkId = "melvotec_dejavu_experimental";
    /// <summary>
    /// Read from the plugin's config once, when this class is first initialized; later config
    /// changes are not seen here.
    /// </summary>
    private static readonly float baseChance = NefariousPlugin.DejaVuBaseChance.Value;
    private static ExperimentalDefinition instance;

    public static ExperimentalDefinition Create()
    {
        // Cached definition; ShouldDuplicate reads its perk id, so nothing duplicates until Create
        // has run.
        if (instance != null) return instance;

        Perk perk = ScriptableObject.CreateInstance<Perk>();
        perk.title = "Deja Vu";
        perk.id = PerkId;
        perk.description = "(+) When consuming some items, there is a {dejavu_chance%}% chance for a duplicate to be added to your inventory.\r\n" +
                           "<color=#ED4040>(-) Inventory capacity is slightly reduced.</color>\r\n" +
                           "<color=#ED4040>(-) Does not work on Grubs. You monster.</color>";
        perk.flavorText = "Side effects of ";
        perk.perkType = Perk.PerkType.Negative;
        perk.canStack = true;
        perk.stackMax = 3;
        perk.useBuff = true;
        perk.buffMultiplier = 1f;
        perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 0.5f);
        perk.modules = new List<PerkModule>()
        {
            // Required for a working description.
            new DejaVuDescriptionModule()
        };

        // Purely visual id of an actual perk.
        PerkDefinition.FetchVanillaPerkAssets("Perk_U_T1_EmployeeRetention", perk);

        // Capacity buff of -2, the inventory reduction named in the description.
        perk.buff = new BuffContainer()
        {
            id = "melvotec_dejavu_capacity_buff",
            loseOverTime = false,
            loseRate = 0f,
            buffTime = 1f,
            multiplier = 1f,
            loseRateEffectedByPerks = false,
            buffs = new List<BuffContainer.Buff>()
            {
                new BuffContainer.Buff() { id = "addCapacity", maxAmount = -2f, amount = -2f }
            }
        };
        perk.tags.Add("unstable-mixed");

        instance = new ExperimentalDefinition(perk);

        return instance;
    }

    // Calculate chance for duplication based on stack evaluation multiplier.
    private static float GetChance(Perk perk)
    {
        // Example: a base of 0.2 with a multiplier of 1.5 gives 0.3. A product above 1 is capped
        // at 1, and a negative one at 0.
        return Mathf.Clamp01(baseChance * perk.GetStackEvaluationMultiplier());
    }

    // Function specifically for checking if player should duplicate.
    private static bool ShouldDuplicate(ENT_Player player)
    {
        if (instance == null) return false;
        Perk perk = player.GetPerk(instance.Perk.id);
        // Players without the perk never duplicate. Otherwise the roll succeeds when Random.value,
        // in 0..1, falls under the chance, so a chance of 0 never succeeds.
        if (perk == null) return false;

        // Calculate chance based on stacks
        return Random.value < GetChance(perk);
    }

    [HarmonyPatch(typeof(HandItem_Food), "Eat")]
    public class DejaVuFoodPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HandItem_Food __instance, out (Item clone, bool shouldDuplicate) __state)
        {
            ENT_Player player = __instance.hand.GetPlayer();
            bool shouldDuplicate = ShouldDuplicate(player);
            // The clone is taken before Eat runs, so it copies the item as held before
            // consumption; the postfix adds it only if the roll passed.
            __state = (shouldDuplicate ? __instance.item.GetClone() : null, shouldDuplicate);
        }

        [HarmonyPostfix]
        public static void Postfix(HandItem_Food __instance, (Item clone, bool shouldDuplicate) __state)
        {
            if (!__state.shouldDuplicate) return;
            if (__state.clone == null) return;

            // Nothing is added unless both a passed roll and a clone exist.
            Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), __state.clone);
        }
    }

    [HarmonyPatch(typeof(HandItem_Buff), "StartBuff")]
    public class DejaVuBuffPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HandItem_Buff __instance, out (Item clone, bool shouldDuplicate) __state)
        {
            // Grub buffs are excluded, but __state must still be assigned because it is an out
            // parameter.
            if (__instance is HandItem_Buff_Grub)
            {
                __state = (null, false);
                return;
            }

            ENT_Player player = __instance.hand.GetPlayer();
            bool shouldDuplicate = ShouldDuplicate(player);
            __state = (shouldDuplicate ? __instance.item.GetClone() : null, shouldDuplicate);
        }

        [HarmonyPostfix]
        public static void Postfix(HandItem_Buff __instance, (Item clone, bool shouldDuplicate) __state)
        {
            if (!__state.shouldDuplicate) return;
            if (__state.clone == null) return;

            Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), __state.clone);
        }
    }

    [HarmonyPatch(typeof(HandItem_BlinkEye), "StopUse")]
    public class DejaVuEyePatch
    {
        /// <summary>
        /// Private fields read by reflection so the prefix can record their values before StopUse
        /// runs.
        /// </summary>
        private static readonly FieldInfo HoldTimeField = AccessTools.Field(typeof(HandItem_BlinkEye), "holdTime");
        private static readonly FieldInfo QuickTimeField = AccessTools.Field(typeof(HandItem_BlinkEye), "quickTime");

        [HarmonyPrefix]
        public static void Prefix(HandItem_BlinkEye __instance, out (Item clone, int usesLeft, bool shouldDuplicate, bool wasUsed, float holdTime, float quickTime) __state)
        {
            ENT_Player player = __instance.hand.GetPlayer();
            bool shouldDuplicate = ShouldDuplicate(player);

            // A missing or non-numeric uses string leaves usesLeft at 0, which later blocks
            // duplication.
            int.TryParse(__instance.item.GetFirstDataStringByType("uses", false), out int usesLeft);
            __state = (
                shouldDuplicate ? __instance.item.GetClone() : null,
                usesLeft,
                shouldDuplicate,
                __instance.used,
                (float)HoldTimeField.GetValue(__instance),
                (float)QuickTimeField.GetValue(__instance)
            );
        }

        [HarmonyPostfix]
        public static void Postfix(HandItem_BlinkEye __instance, (Item clone, int usesLeft, bool shouldDuplicate, bool wasUsed, float holdTime, float quickTime) __state)
        {
            // wasUsed is the used flag as it was before StopUse. For the timing gate below,
            // holdTime 0.1 with quickTime 0 returns, while holdTime 0.1 with quickTime 0.05
            // continues.
            if (!__state.shouldDuplicate || !__state.wasUsed) return;

            // Sadly, due to the state of the eyes, it seems that we need to confine this to be dependent on effect time, because let's say they all got stolen.
            if (__state.holdTime < 0.2f && __state.quickTime <= 0f) return;

            ENT_Player player = __instance.hand.GetPlayer();
            // Only a release that would crush the eye duplicates: one use left with crushOnLastUse
            // set, and never with infinite ammo. Every other release returns here.
            if (!(__state.usesLeft == 1 && __instance.crushOnLastUse) || player.HasInfiniteAmmo()) return;

            Item item = __state.clone;
            // The copy gets its uses set to 3 before being added, instead of the 1 recorded at
            // capture.
            item.SetFirstDataStringsofType("uses", "3");
            Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), item);
        }
    }

    // Required for a working description.
    [System.Serializable]
    public class DejaVuDescriptionModule : PerkModule
    {
        public override float GetStatBuff(string key, bool total = false)
        {
            if (key != "dejavu_chance") return float.NaN;

            ENT_Player player = ENT_Player.GetPlayer();
            Perk perk = player?.GetPerk(PerkId);
            // Without the player or the perk, the unclamped base chance is shown.
            if (perk == null) return baseChance;

            // Total is current, non-projected.
            float multiplier = total ? perk.GetStackEvaluationMultiplier() : PerkDefinition.GetProjectedStackMultiplier(perk);
            // Same clamped product as GetChance, but with the projected multiplier unless total is
            // set.
            return Mathf.Clamp01(baseChance * multiplier);
        }
    }
}
