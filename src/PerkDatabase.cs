/*
 * Keeps a registry of modded perks and hands out random ones that carry all the requested tags,
 * never returning the same perk twice until the seen set is cleared. Add registers each perk once;
 * GetRandomPerk filters the list, picks uniformly, and records the pick in SeenPerks, which Clear
 * or ClearHashSet reset.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using MelvoTec.MonoBehaviours;

namespace MelvoTec
{
    public static class PerkDatabase
    {
        public static readonly List<Perk> Perks = new();
        private static readonly HashSet<Perk> SeenPerks = new();

        public static void Clear()
        {
            Perks.Clear();
            SeenPerks.Clear();
        }

        public static void ClearHashSet()
        {
            SeenPerks.Clear();
        }

        public static void Add(Perk perk)
        {
            // Null and already-registered perks leave the list unchanged.
            if (perk != null && !Perks.Contains(perk))
                Perks.Add(perk);
        }

        /// <summary>
        /// With no tags, All is true for every perk, so any spawnable, unseen, non-combination perk
        /// qualifies; the method returns null when nothing matches.
        /// </summary>
        public static Perk GetRandomPerk(params string[] requiredTags)
        {
            var filtered = Perks
                .Where(perk =>
                    perk != null &&
                    perk.tags != null &&
                    requiredTags.All(tag => perk.tags.Contains(tag)) &&
                    perk.CanSpawn() &&
                    !SeenPerks.Contains(perk)
                    // Indicates that the perk is a combination, used for patching.
                    && !perk.tags.Contains("combination")
                )
                .ToList();

            if (filtered.Count == 0)
                return null;

            // The int overload of Random.Range excludes the max, so the index falls in 0..Count-1.
            Perk selected = filtered[UnityEngine.Random.Range(0, filtered.Count)];
            SeenPerks.Add(selected);
            return selected;
        }
    }
}
