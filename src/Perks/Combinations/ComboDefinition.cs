/*
 * Stores a combination perk with its first-slot, second-slot and preserved perk-id lists,
 * registering it with a Null base pool and then the Debuff spawn pool.
 */
using System;

namespace MelvoTec.Perks.Combinations
{
    public class ComboDefinition : PerkDefinition
    {
        public ComboDefinition(Perk perk, string[] firstSlotPerks, string[] secondSlotPerks, string[] preservedPerks = null)
            : base(perk, Perk.PerkPool.Null)
        {
            FirstSlotPerks  = firstSlotPerks;
            SecondSlotPerks = secondSlotPerks;
            // A null preserved list becomes an empty array, so PreservedPerks is never null.
            PreservedPerks  = preservedPerks ?? Array.Empty<string>();
            Perk.spawnPool = Perk.PerkPool.Debuff;
        }

        public string[] FirstSlotPerks { get; }
        public string[] SecondSlotPerks { get; }
        public string[] PreservedPerks { get; }
    }
}
