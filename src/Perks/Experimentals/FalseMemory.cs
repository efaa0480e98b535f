/*
 * Defines an experimental perk that gives back a copy of certain items when the player uses them
 * up, then removes the perk. Three Harmony patches follow one pattern. A prefix records whether
 * the player holds the perk and clones the item before the game method runs. The postfix receives
 * that record through __state, adds the clone to the inventory screen and calls RemovePerk. The
 * patches cover eating food, buff items other than grubs, and the final crushing use of a blink
 * eye.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelvoTec.Perks.Experimentals;

public static class FalseMemory
{
    private static ExperimentalDefinition instance;

    public static ExperimentalDefinition Create()
    {
        if (instance != null) return instance;

        Perk perk = ScriptableObject.CreateInstance<Perk>();

        perk.title = "Déjà Vu";
        perk.id = $"{NefariousPlugin.ModTag}_falsememory_experimental";

        perk.description = "    When consuming some items, this perk will be consumed to add " +
                           "a copy into your inventory.\r\n" +
                           "    Does not work on Grubs. You monster.";
        perk.flavorText = "Overcome by memories that do not exist.";
        perk.perkType = Perk.PerkType.Experimental;

        perk.canStack = true;
        perk.stackMax = 99;
        // The perk has no buff effect; its stacks are spent only by the patches below.
        perk.useBuff = false;
        perk.buffMultiplier = 1;
        perk.multiplierCurve = AnimationCurve.Linear(0, 1, 1, 1);
        perk.modules = new();

        WKAssetDatabase fullCombinedAssetDatabase = CL_AssetManager.GetFullCombinedAssetDatabase();
        if (fullCombinedAssetDatabase != null && fullCombinedAssetDatabase.perkAssets != null)
        {
            Perk source = fullCombinedAssetDatabase.perkAssets.FirstOrDefault(p =>
                p != null && p.id == "Perk_U_T1_EmployeeRetention");
            if (source != null)
            {
                perk.icon = source.icon;
            }
        }

        perk.buff = new BuffContainer
        {
            id = $"{NefariousPlugin.ModTag}_bleedingedge_experimental_buff",
            loseOverTime = false,
            loseRate = 0,
            buffTime = 1,
            multiplier = 1,
            loseRateEffectedByPerks = false
        };

        instance = new ExperimentalDefinition(perk);
        return instance;
    }
    
    [HarmonyPatch(typeof(HandItem_Food), nameof(HandItem_Food.Eat))]
    public class FalseMemoryFoodPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HandItem_Food __instance, out (Item original, bool had) __state)
        {
            ENT_Player player = __instance.hand.GetPlayer();
            bool hadPerk = player.HasPerk($"{NefariousPlugin.ModTag}_falsememory_experimental");
            // Cloning in the prefix captures the item as it stood before Eat ran; without the
            // perk, no clone is made.
            __state = (hadPerk ? __instance.item.GetClone() : null, hadPerk);
        }

        [HarmonyPostfix]
        public static void Postfix(HandItem_Food __instance, (Item original, bool had) __state)
        {
            if (!__state.had) return;
            if (__state.original == null) return;

            ENT_Player player = __instance.hand.GetPlayer();
            
            Inventory.instance.AddItemToInventoryScreen(
                new Vector3(0f, 0f, 1f),
                __state.original
            );

            // The copy is added before RemovePerk is called, and both happen only when the prefix
            // saw the perk.
            player.RemovePerk($"{NefariousPlugin.ModTag}_falsememory_experimental", false);
        }
    }
    
    [HarmonyPatch(typeof(HandItem_Buff), nameof(HandItem_Buff.StartBuff))]
    public class FalseMemoryBuffPatch
    {
        [HarmonyPrefix]
        public static void Prefix(HandItem_Buff __instance, out (Item original, bool had) __state)
        {
            // Grub buff items, a subclass of HandItem_Buff, are excluded by handing the postfix a
            // state with no perk and no clone.
            if (__instance is HandItem_Buff_Grub)
            {
                __state = (null, false);
                return;
            }
            
            ENT_Player player = __instance.hand.GetPlayer();
            bool hadPerk = player.HasPerk($"{NefariousPlugin.ModTag}_falsememory_experimental");
            __state = (hadPerk ? __instance.item.GetClone() : null, hadPerk);
        }

        [HarmonyPostfix]
        public static void Postfix(HandItem_Buff __instance, (Item original, bool had) __state)
        {
            if (!__state.had) return;
            if (__state.original == null) return;

            ENT_Player player = __instance.hand.GetPlayer();
            
            Inventory.instance.AddItemToInventoryScreen(
                new Vector3(0f, 0f, 1f),
                __state.original
            );

            player.RemovePerk($"{NefariousPlugin.ModTag}_falsememory_experimental", false);
        }
    }
    
    [HarmonyPatch(typeof(HandItem_BlinkEye), nameof(HandItem_BlinkEye.StopUse))]
    public class FalseMemoryEyePatch
    {
        /// <summary>
        /// holdTime and quickTime are looked up once by reflection, because the patch reads them
        /// from every HandItem_BlinkEye it sees.
        /// </summary>
        private static readonly FieldInfo HoldTimeField =
            AccessTools.Field(typeof(HandItem_BlinkEye), "holdTime");

        private static readonly FieldInfo QuickTimeField =
            AccessTools.Field(typeof(HandItem_BlinkEye), "quickTime");

        [HarmonyPrefix]
        public static void Prefix(HandItem_BlinkEye __instance,
            out (Item original, int uses, bool had, bool used, float hold, float quick) __state)
        {
            ENT_Player player = __instance.hand.GetPlayer();
            bool hadPerk = player.HasPerk($"{NefariousPlugin.ModTag}_falsememory_experimental");

            // Uses are parsed from the item's "uses" data string. An unparsable value counts as 0,
            // which never triggers the restore.
            int usesBeforeCrush = int.TryParse(
                __instance.item.GetFirstDataStringByType("uses", false),
                out int usesParsed)
                ? usesParsed
                : 0;

            // These values are recorded before StopUse runs, so the postfix judges the use by the
            // state it had when use stopped, not by what StopUse left behind.
            __state = (
                hadPerk ? __instance.item.GetClone() : null,
                usesBeforeCrush,
                hadPerk,
                __instance.used,
                (float)HoldTimeField.GetValue(__instance),
                (float)QuickTimeField.GetValue(__instance)
            );
        }

        [HarmonyPostfix]
        public static void Postfix(HandItem_BlinkEye __instance,
            (Item original, int uses, bool had, bool used, float hold, float quick) __state)
        {
            if (!__state.had) return;
            if (!__state.used) return;
            // Skips uses that were not active, and uses held for less than 0.2 with no positive
            // quick time.
            if (__state.hold < 0.2f && __state.quick <= 0) return;

            ENT_Player player = __instance.hand.GetPlayer();

            // Restores only the use that would crush the eye: one use left, crushOnLastUse set,
            // and no infinite ammo. For example, uses "1" gives a copy with uses set to "3", while
            // uses "2" gives nothing and keeps the perk.
            if (__state.uses == 1 && __instance.crushOnLastUse && !player.HasInfiniteAmmo())
            {
                Item restored = __state.original;

                restored.SetFirstDataStringsofType("uses", "3");

                Inventory.instance.AddItemToInventoryScreen(
                    new Vector3(0f, 0f, 1f),
                    restored
                );

                player.RemovePerk($"{NefariousPlugin.ModTag}_falsememory_experimental", false);
            }
        }
    }
}
