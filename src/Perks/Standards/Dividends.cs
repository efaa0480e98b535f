/*
 * Defines a stacking Dividends perk that pays roaches back in two situations. When a disk save is
 * loaded during a revival, it snapshots the saved inventory, lets the game's load coroutine
 * finish, snapshots the live inventory, and pays a share of the worth of each saved item left
 * without a match by prefab name. When a paid vending machine purchase lowers the roach count, it
 * refunds a share of the amount spent. The share is the configured base value times the perk's
 * stack evaluation multiplier, and a description module exposes the same figure to the perk text.
 * A CanSpawn patch keeps the perk out of gamemodes with the unlimited setting.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using HarmonyLib;
using UnityEngine;

namespace MelvoTec.Perks.Standards
{
    public static class Dividends
    {
        /// <summary>
        /// Read once, when the class is first used, so the Dividends setting must already be bound,
        /// and later edits to the setting do not reach this field.
        /// </summary>
        static readonly float baseChance = NefariousPlugin.DividendsBaseChance.Value;
        static PerkDefinition instance;
        public static PerkDefinition Create()
        {
            if (instance != null) return instance;
            Perk perk = ScriptableObject.CreateInstance<Perk>();
            perk.title = "Dividends";
            perk.id = "melvotec_dividends_perk";
            perk.description = "(+) Upon revival by disk, gain roaches equal to {dividends_percent%}% of the value of lost items.\r\n" +
                "(+) Refunds {dividends_percent%}% of roaches spent when purchasing items from vending machines.\r\n" +
                "(+) Additional stacks increase the proportion of value refunded.";
            perk.flavorText = "Company insurance policies are pricey, but worth it.";
            perk.perkType = Perk.PerkType.Standard;
            perk.canStack = true;
            perk.stackMax = 3;
            // With a constant 0.3 curve, each stack past the first adds 0.3 to the projected
            // multiplier used by the description.
            perk.multiplierCurve = AnimationCurve.Constant(0, 1, 0.3f);
            perk.useBuff = false;
            perk.modules = new List<PerkModule>() { new DividendsDescriptionModule() };
            perk.cost = 10;
            PerkDefinition.FetchVanillaPerkAssets("Perk_DeepPockets", perk);
            instance = new PerkDefinition(perk, Perk.PerkPool.Upgrade);
            return instance;
        }
        [HarmonyPatch(typeof(CL_SaveManager.SaveState), "LoadSave")]
        private static class LoadSavePatch
        {
            /// <summary>
            /// LoadSave returns a coroutine, so this postfix swaps in a wrapper rather than acting
            /// at once; the comparison then happens only after the original enumeration completes.
            /// </summary>
            private static void Postfix(
                CL_SaveManager.SaveState __instance,
                object[] __args,
                ref System.Collections.IEnumerator __result)
            {
                if (__result == null)
                    return;

                if (CL_GameManager.gMan == null || !CL_GameManager.gMan.IsReviving())
                    return;

                // Continues only when the first argument is absent or null; any non-null first
                // argument leaves the load untouched.
                if (__args.Length > 0 && __args[0] != null)
                    return;

                // type and playerData are read by reflection by field name; if either field is
                // missing, or type doesn't print as "disk", the load is left unwrapped.
                var typeField = AccessTools.Field(typeof(CL_SaveManager.SaveState), "type");
                if (typeField == null)
                    return;

                var type = typeField.GetValue(__instance);
                if (type == null || type.ToString() != "disk")
                    return;

                var playerDataField = AccessTools.Field(typeof(CL_SaveManager.SaveState), "playerData");
                if (playerDataField == null)
                    return;

                ENT_Player.SaveData saveData = playerDataField.GetValue(__instance) as ENT_Player.SaveData;
                if (saveData == null)
                    return;
                if (!saveData.HasPerk("melvotec_dividends_perk")) return;
                // Taken here, before the wrapped coroutine runs, and compared with the live
                // inventory after it ends.
                var before = SnapshotSaveData(saveData);
                ENT_Player currentPlayer = ENT_Player.GetPlayer();
                if (currentPlayer == null)
                    return;

                // Stacks are read from the live player, not from the save data.
                Perk dividendsPerk = currentPlayer.GetPerk("melvotec_dividends_perk");
                if (dividendsPerk == null)
                    return;

                int stacks = dividendsPerk.GetStackAmount();
                __result = AwardAfterLoad(__result, before, stacks);
            }
        }
        /// <summary>
        /// For example, a base of 0.40 with a stack multiplier of 1.3 gives 0.52, which is 52% of
        /// the value.
        /// </summary>
        private static float GetDividendPercent(Perk perk)
        {
            return baseChance * perk.GetStackEvaluationMultiplier();
        }
        /// <summary>
        /// Flattens every item in the saved bag, hands, pouches and pockets into one list. Copies
        /// of the same prefab stay as separate entries, so each can be matched only once.
        /// </summary>
        private static List<ItemSnapshot> SnapshotSaveData(ENT_Player.SaveData data)
        {
            List<ItemSnapshot> result = new List<ItemSnapshot>();
            if (data == null) return result;

            if (data.inventory != null)
            {
                foreach (Item item in data.inventory)
                    AddSnapshot(result, item);
            }

            if (data.handInventory != null)
            {
                foreach (Item item in data.handInventory)
                    AddSnapshot(result, item);
            }

            AddPouchSnapshots(result, data.pouchInventory);
            AddPouchSnapshots(result, data.pocketInventory);

            return result;
        }
        private static void AddPouchSnapshots(List<ItemSnapshot> result, Inventory.Pouch.PouchSaveData[] pouches)
        {
            if (pouches == null)
                return;

            foreach (var pouch in pouches)
            {
                // Pouch entries without an item array are skipped.
                if (pouch.items == null)
                {
                    continue;
                }
                foreach (Item item in pouch.items)
                    AddSnapshot(result, item);
            }
        }

        private static void AddSnapshot(List<ItemSnapshot> result, Item item)
        {
            if (item != null)
                result.Add(new ItemSnapshot(item));
        }
        /// <summary>
        /// Builds the same flat list from the live Inventory singleton. Bag items that also sit in
        /// a pouch are skipped here and added in the pouch pass, so each item is counted once.
        /// </summary>
        private static List<ItemSnapshot> SnapshotCurrentInventory(ENT_Player player)
        {
            List<ItemSnapshot> result = new List<ItemSnapshot>();
            if (player == null || Inventory.instance == null)
                return result;

            Inventory inv = Inventory.instance;

            if (inv.bagItems != null)
            {
                foreach (Item item in inv.bagItems)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    bool inPouch = false;

                    foreach (Inventory.Pouch pouch in inv.GetAllPouches())
                    {
                        if (pouch.pouchItems.Contains(item))
                        {
                            inPouch = true;
                            break;
                        }
                    }

                    if (!inPouch)
                        AddSnapshot(result, item);
                }
            }

            // Empty hands still reach AddSnapshot, which drops a null currentItem.
            foreach (Inventory.ItemHand hand in inv.itemHands)
            {
                if (hand != null)
                    AddSnapshot(result, hand.currentItem);
            }

            foreach (Inventory.Pouch pouch in inv.GetAllPouches())
            {
                if (pouch.pouchItems == null)
                {
                    continue;
                }
                foreach (Item item in pouch.pouchItems)
                    AddSnapshot(result, item);
            }

            return result;
        }
        /// <summary>
        /// Greedy match by prefab name: each saved item claims the first unclaimed live item with
        /// the same name, and each unmatched saved item is refunded. Example: the save holds two of
        /// prefab A worth 10 and one B worth 25, and the live inventory holds one A; at 0.4 the
        /// second A pays floor(4) = 4 and B pays floor(10) = 10, for a total of 14.
        /// </summary>
        private static int CalculateCompensation(List<ItemSnapshot> before, List<ItemSnapshot> after, int stacks)
        {
            // The percent is taken from the live player's perk at award time.
            float percent = GetDividendPercent(ENT_Player.GetPlayer().GetPerk("melvotec_dividends_perk"));

            bool[] used = new bool[after.Count];
            int total = 0;

            foreach (ItemSnapshot item in before)
            {
                bool matched = false;

                for (int i = 0; i < after.Count; i++)
                {
                    if (used[i])
                        continue;

                    if (after[i].prefabName == item.prefabName)
                    {
                        used[i] = true;
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                {
                    // Rounds down per item, and Max keeps a negative worth from subtracting from
                    // the total.
                    int refund = Mathf.FloorToInt(item.worth * percent);
                    total += Mathf.Max(0, refund);
                }
            }
            return total;
        }
        private static void AwardCompensation(List<ItemSnapshot> before, int stacks)
        {
            ENT_Player newPlayer = ENT_Player.GetPlayer();
            if (newPlayer == null)
                return;

            List<ItemSnapshot> after = SnapshotCurrentInventory(newPlayer);
            int total = CalculateCompensation(before, after, stacks);

            if (total <= 0)
                return;

            CL_GameManager.AddRoaches(total, false);
            Debug.Log($"[MelvoTec] [Dividends] Awarded {total} compensation roaches.");
        }
        /// <summary>
        /// Re-yields each step of the original coroutine, so the caller sees the same sequence, and
        /// disposes it whether or not enumeration finishes. Compensation is awarded only after the
        /// original completes normally; if it throws or the wrapper is disposed early, nothing is
        /// paid.
        /// </summary>
        private static System.Collections.IEnumerator AwardAfterLoad(
            System.Collections.IEnumerator original,
            List<ItemSnapshot> before,
            int stacks)
        {
            try
            {
                while (original.MoveNext())
                    yield return original.Current;
            }
            finally
            {
                (original as IDisposable)?.Dispose();
            }
            AwardCompensation(before, stacks);
        }
        /// <summary>
        /// Acts only on this perk's id; the CanSpawn result for every other perk passes through.
        /// </summary>
        [HarmonyPatch(typeof(Perk), "CanSpawn")]
            public static class DividendsGenPatch
            {
                [HarmonyPostfix]
                static void Postfix(Perk __instance, ref bool __result)
                {
                    if (instance == null || __instance == null) return;

                    if (__instance.id != instance.Perk.id) return;

                    ENT_Player player = CL_GameManager.gMan?.localPlayer;
                    if (player == null)
                    {
                        Debug.Log("[MelvoTec] Can't find player");
                        return;
                    }

                    var gamemode = CL_GameManager.GetBaseGamemode();

                    // In gamemodes with the unlimited setting the perk never spawns.
                    if (gamemode.HasActiveSetting("unlimited"))
                    {
                        Debug.Log("[MelvoTec] [Dividends] Endless roaches enabled. Preventing spawn.");
                        __result = false;
                        return;
                    }
                }
            }
        [HarmonyPatch(typeof(ENV_VendingMachine), "Buy", new Type[] { typeof(int), typeof(bool), typeof(bool) })]
        static class VendingMachineBuyPatch
        {
            // Records the roach count before the purchase in __state, which Harmony passes to the
            // matching Postfix.
            static void Prefix(int i, bool force, bool free, out int __state)
            {
                __state = CL_GameManager.GetRoaches(false);
            }
            static void Postfix(int i, bool force, bool free, int __state)
            {
                Debug.Log("[MelvoTec] Starting refund check...");
                // Forced or free purchases are never refunded.
                if (force | free)
                    return;

                int after = CL_GameManager.GetRoaches(false);
                // The cost is inferred from the change in the roach balance, so a difference of
                // zero or less (nothing spent, or roaches gained) pays nothing.
                int cost = __state - after;
                if (cost <= 0)
                    return;

                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null)
                    return;

                Perk dividends = player.GetPerk("melvotec_dividends_perk");
                if (dividends == null)
                    return;

                int stacks = dividends.GetStackAmount();
                if (stacks <= 0)
                    return;

                float percent = GetDividendPercent(dividends);
                // Example: spending 25 at a 0.52 share refunds floor(13) = 13, while a 1-roach
                // purchase at 0.4 floors to 0 and pays nothing.
                int refund = Mathf.FloorToInt(cost * percent);

                if (refund <= 0)
                    return;

                CL_GameManager.AddRoaches(refund, false);
                Debug.Log($"[MelvoTec] [Dividends] Refunded {refund} roaches from vending machine purchase ({stacks} stacks).");
            }
        }
        /// <summary>
        /// Captures the prefab name and worth at snapshot time, which is all that the matching and
        /// the refund use.
        /// </summary>
        private class ItemSnapshot
        {
            public string prefabName;
            public int worth;

            public ItemSnapshot(Item item)
            {
                prefabName = item.prefabName;
                worth = item.worth;
            }
        }
        [System.Serializable]
        private class DividendsDescriptionModule : PerkModule
        {
            private Perk parentPerk;
            public override void Initialize(Perk p, bool firstTime)
            {
                base.Initialize(p, firstTime);
                parentPerk = p;
            }
            /// <summary>
            /// Answers only the "dividends_percent" key used in the description text and returns
            /// NaN for any other key. With total set it uses the current stacks' multiplier;
            /// otherwise it uses the projected value after one more stack.
            /// </summary>
            public override float GetStatBuff(string key, bool total = false)
            {
                if (key != "dividends_percent")
                    return float.NaN;

                // Before Initialize has run, it falls back to the unscaled base value.
                if (parentPerk == null)
                    return baseChance;

                float multiplier = total
                    ? parentPerk.GetStackEvaluationMultiplier()
                    : PerkDefinition.GetProjectedStackMultiplier(parentPerk); 

                return baseChance * multiplier;
            }

        }
    }
}
