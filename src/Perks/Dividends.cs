/*
 * Refunds part of the value of items lost when the player is revived from a disk save. A postfix
 * on SaveState.LoadSave acts only on a revival load of a disk save whose player data holds the
 * perk. It snapshots the saved items and the perk's live stack count, then wraps the load
 * coroutine. When that coroutine finishes, the current inventory is snapshotted, and each saved
 * item with no same-named survivor is paid back as roaches. Snapshots keep only a prefab name and
 * a worth, so items are compared by name alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelvoTec.Perks
{
    public static class Dividends
    {
        private static PerkDefinition instance;

        /// <summary>
        /// Copies an item's name and worth at snapshot time, so later changes to the Item object
        /// cannot alter the before-and-after comparison.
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

        public static PerkDefinition Create()
        {
            if (instance != null) return instance;

            Perk perk = ScriptableObject.CreateInstance<Perk>();
            perk.title = "Dividends";
            perk.id = $"{NefariousPlugin.ModTag}_dividends_perk";
            perk.description = "+Upon revival by disk, gain roaches equal to a proportion of the value of lost items.\r\n+Additional stacks increase the proportion of value refunded.";
            perk.flavorText = "Company insurance policies are pricey, but worth it.";
            perk.perkType = Perk.PerkType.Upgrade;
            perk.canStack = true;
            perk.stackMax = 5;
            // There is no buff; the perk acts only through the LoadSave patch below, which reads
            // its stack count.
            perk.useBuff = false;
            perk.modules = new();

            WKAssetDatabase fullCombinedAssetDatabase = CL_AssetManager.GetFullCombinedAssetDatabase();
            if (fullCombinedAssetDatabase != null && fullCombinedAssetDatabase.perkAssets != null)
            {
                Perk source = fullCombinedAssetDatabase.perkAssets.FirstOrDefault(p => p != null && p.id == "Perk_DeepPockets");
                if (source != null)
                {
                    perk.icon = source.icon;
                }
            }

            instance = new PerkDefinition(perk);
            return instance;
        }

        private static void AddSnapshot(List<ItemSnapshot> result, Item item)
        {
            if (item != null) result.Add(new ItemSnapshot(item));
        }

        /// <summary>
        /// Collects items from the saved inventory, hand inventory, pouches and pockets. A null
        /// save yields an empty list, which makes the comparison pay nothing.
        /// </summary>
        private static List<ItemSnapshot> SnapshotSaveData(ENT_Player.SaveData data)
        {
            var result = new List<ItemSnapshot>();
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

        /// <summary>
        /// Pouches with a null item array are skipped, and null items inside them are dropped by
        /// AddSnapshot.
        /// </summary>
        private static void AddPouchSnapshots(List<ItemSnapshot> result, Inventory.Pouch.PouchSaveData[] pouches)
        {
            if (pouches == null) return;

            foreach (Inventory.Pouch.PouchSaveData pouch in pouches)
            {
                if (pouch.items == null) continue;

                foreach (Item item in pouch.items)
                    AddSnapshot(result, item);
            }
        }

        private static List<ItemSnapshot> SnapshotCurrentInventory(ENT_Player player)
        {
            var result = new List<ItemSnapshot>();
            if (player == null || Inventory.instance == null) return result;

            Inventory inv = Inventory.instance;

            if (inv.bagItems != null)
            {
                foreach (Item item in inv.bagItems)
                {
                    if (item == null) continue;

                    // If the item is in a pouch, skip it here — it'll be caught by the pouch loop below
                    bool inPouch = false;
                    // Without this check, the after list would hold such items twice, and the
                    // extra copy could match, and so hide, a different lost item of the same
                    // prefab.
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

            // Snapshot held items
            foreach (Inventory.ItemHand hand in inv.itemHands)
            {
                if (hand != null)
                    AddSnapshot(result, hand.currentItem);
            }

            // Snapshot items in pouches via GetAllPouches
            foreach (Inventory.Pouch pouch in inv.GetAllPouches())
            {
                if (pouch.pouchItems == null) continue;

                foreach (Item item in pouch.pouchItems)
                    AddSnapshot(result, item);
            }

            return result;
        }

        private static int CalculateCompensation(List<ItemSnapshot> before, List<ItemSnapshot> after, int stacks)
        {
            // Each stack refunds 20% of worth, capped at five stacks. For example, 3 stacks give a
            // ratio of 0.6, so a lost item worth 25 pays floor(15.0) = 15.
            float ratio = Mathf.Clamp(stacks, 0, 5) * 0.2f;
            var matched = new bool[after.Count];
            int totalCompensation = 0;

            // Each before item claims at most one unmatched after item with the same prefab name.
            // With before [A, A, B] and after [A], the first A is matched, and the second A and B
            // are refunded.
            foreach (ItemSnapshot beforeItem in before)
            {
                bool found = false;
                for (int i = 0; i < after.Count; i++)
                {
                    if (matched[i]) continue;

                    ItemSnapshot afterItem = after[i];
                    if (afterItem.prefabName == beforeItem.prefabName)
                    {
                        matched[i] = true;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    int compensation = Mathf.FloorToInt(beforeItem.worth * ratio);
                    // An item with negative worth adds nothing to the total.
                    totalCompensation += Mathf.Max(0, compensation);
                }
            }

            return totalCompensation;
        }

        private static void AwardCompensation(List<ItemSnapshot> before, int stacks)
        {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null) return;

            var after = SnapshotCurrentInventory(player);
            int totalCompensation = CalculateCompensation(before, after, stacks);

            if (totalCompensation <= 0) return;

            CL_GameManager.AddRoaches(totalCompensation, false);
            Debug.Log($"[Dividends] Awarded {totalCompensation} compensation roaches.");
        }

        /// <summary>
        /// Passes every step of the load coroutine through unchanged and pays only once it has run
        /// to the end, so the inventory is read after loading is done. The inner enumerator is
        /// disposed even if the wrapper is stopped early. An exception from the inner enumerator
        /// skips the payment.
        /// </summary>
        private static IEnumerator AwardAfterLoad(IEnumerator original, List<ItemSnapshot> before, int stacks)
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

        [HarmonyPatch(typeof(CL_SaveManager.SaveState), nameof(CL_SaveManager.SaveState.LoadSave))]
        private static class LoadSavePatch
        {
            private static void Postfix(CL_SaveManager.SaveState __instance, object[] __args, ref IEnumerator __result)
            {
                if (__result == null) return;
                // Acts only while the game manager reports a revival, and only when LoadSave
                // received no first argument or a null one.
                if (CL_GameManager.gMan == null || !CL_GameManager.gMan.IsReviving()) return;
                if (__args.Length != 0 && __args[0] != null) return;

                // The save type and player data are read by reflection from SaveState fields. A
                // missing field, or a type other than "disk", leaves the load untouched.
                FieldInfo typeField = AccessTools.Field(typeof(CL_SaveManager.SaveState), "type");
                if (typeField == null) return;

                object typeValue = typeField.GetValue(__instance);
                if (typeValue == null || typeValue.ToString() != "disk") return;

                FieldInfo playerDataField = AccessTools.Field(typeof(CL_SaveManager.SaveState), "playerData");
                if (playerDataField == null) return;

                var data = playerDataField.GetValue(__instance) as ENT_Player.SaveData;
                if (data == null) return;
                if (!data.HasPerk($"{NefariousPlugin.ModTag}_dividends_perk")) return;

                // The before list comes from the saved data being loaded, but the stack count
                // comes from the live player. That player must therefore already hold the perk, or
                // no wrapper is added.
                var before = SnapshotSaveData(data);

                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null) return;

                Perk perk = player.GetPerk($"{NefariousPlugin.ModTag}_dividends_perk");
                if (perk == null) return;
                int stacks = perk.GetStackAmount();

                // Replacing __result makes the caller run the wrapper in place of the original
                // coroutine.
                __result = AwardAfterLoad(__result, before, stacks);
            }
        }
    }
}
