/*
 * Wraps a Perk and fills in defaults for any field a perk class left null, so perks built in code
 * always end up with a buff container, spawn settings, a multiplier curve and a name. It also
 * holds two helpers the perk classes use: copying icon and card art from a vanilla perk by id, and
 * projecting the stack multiplier the perk would have after one more stack.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

namespace MelvoTec.Perks
{
    public class PerkDefinition
    {
        public Perk Perk { get; set; }

        /// <summary>
        /// Pass null as defaultPool to keep the perk's existing spawnPool, since any other value
        /// overwrites it; fields that are already set are left alone because each default goes
        /// through ??.
        /// </summary>
        public PerkDefinition(Perk perk, Perk.PerkPool? defaultPool = Perk.PerkPool.Upgrade)
        {
            Perk = perk;
            if (perk == null) throw new ArgumentNullException(nameof(perk));
            perk.buff = perk.buff ?? new BuffContainer
            {
                id = perk.id + "_buff",
                loseOverTime = false,
                loseRate = 0,
                buffTime = 1f,
                multiplier = 1f,
                loseRateEffectedByPerks = false,
                buffs = new List<BuffContainer.Buff> { }
            };
            if (defaultPool.HasValue) Perk.spawnPool = defaultPool.Value;
            // spawnChance comes from the Base Perk Weight setting, so NefariousPlugin.Awake must
            // already have bound it before any definition is constructed.
            perk.spawnSettings = perk.spawnSettings ?? new SpawnTable.SpawnSettings
            {
                spawnChance = NefariousPlugin.BasePerkChance.Value,
                chanceMultiplier = 1f,
                useProgressionUnlock = false,
                unlockName = "",
                useXP = false,
                useDifficulty = false,
                useAscent = false,
                useFlags = false,
                useStats = false,
                checkStatList = false, 
                useHardMode = false
            };
            // A constant 1 across 0..1 means each stack past the first adds a full 1 to the
            // projected multiplier.
            perk.multiplierCurve = perk.multiplierCurve ?? AnimationCurve.Constant(0f, 1f, 1f);
            perk.unlockProgressionID = perk.unlockProgressionID ?? "";
            if (string.IsNullOrEmpty(Perk.name)) Perk.name = Perk.title;
        }
        public static void FetchVanillaPerkAssets(string perkID, Perk perk)
        {
            var assetDB = CL_AssetManager.GetFullCombinedAssetDatabase();
            if (assetDB != null && assetDB.perkAssets != null)
            {
                // If the database or the vanilla id is missing, the perk's art is left as it was.
                Perk vanilla = assetDB.perkAssets.FirstOrDefault(p => p != null && p.id == perkID);
                if (vanilla == null) return;

                perk.icon = vanilla.icon;
                perk.perkCard = vanilla.perkCard;
                perk.perkFrame = vanilla.perkFrame;
            }
        }
        /// <summary>
        /// Counts the stacks held plus one, clamps that to 1..stackMax, and adds the curve at
        /// i/stackMax to a starting value of 1 for each stack past the first. With Dividends
        /// (stackMax 3, curve constant 0.3), holding 1 stack gives 2, so the result is 1 + 0.3 =
        /// 1.3; holding 2 or more gives 3, so 1.6.
        /// </summary>
        public static float GetProjectedStackMultiplier(Perk perk)
        {
            int stacks = Mathf.Clamp(perk.GetStackAmount() + 1, 1, perk.stackMax);
            float result = 1f;

            for (int i = 1; i < stacks; i++)
            {
                result += perk.multiplierCurve.Evaluate((float)i / perk.stackMax);
            }

            return result;
        }

    }
}
