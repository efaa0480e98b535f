/*
 * Adds one extra perk card after App_PerkPage.GenerateCards, drawn from PerkDatabase using the
 * tags listed for the page type. The postfix clears PerkDatabase's hash set whenever the first
 * argument is false, before any other check. It then stops if the DedicatedPerkPage setting is
 * off, the page type is not in PageTags, the private cards list cannot be read, or no eligible
 * perk exists.
 */
using HarmonyLib;

using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

namespace MelvoTec.Patches;

public static class DedicatedPerkPagePatch
{
    /// <summary>
    /// Keys are page types, and values are the tags a perk needs to fill the extra card. Page
    /// types not listed here get no extra card.
    /// </summary>
    private static readonly Dictionary<App_PerkPage.PerkPageType, string[]> PageTags = new()
    {
        { App_PerkPage.PerkPageType.stable, new[] { "standard" } },
        { App_PerkPage.PerkPageType.unstable, new[] { "unstable" } }
    };

    [HarmonyPatch(typeof(App_PerkPage), nameof(App_PerkPage.GenerateCards))]
    public static class ExtraPerkCardPatch
    {
        /// <summary>
        /// Reads the page's private "cards" list by reflection; the lookup is done once, when the
        /// class is first used.
        /// </summary>
        private static readonly FieldInfo CardsField = AccessTools.Field(typeof(App_PerkPage), "cards");

        [HarmonyPostfix]
        public static void Postfix(App_PerkPage __instance, bool __0)
        {
            bool resetCards = __0;

            if (!resetCards)
                PerkDatabase.ClearHashSet();

            if (!NefariousPlugin.DedicatedPerkPage.Value)
                return;

            if (__instance == null)
                return;

            if (!PageTags.TryGetValue(__instance.perkPageType, out string[] allowedTags))
                return;

            Debug.Log(
                "[MelvoTec] GenerateCards called. " + $"PerkPageType: {(int)__instance.perkPageType}"
            );

            // A null value or a value of another type fails this pattern, so no card is added.
            if (CardsField.GetValue(__instance) is not List<App_PerkPage_Card> cards)
                return;

            var perk = PerkDatabase.GetRandomPerk(allowedTags);

            if (perk == null)
            {
                Debug.LogWarning(
                    "[MelvoTec] No eligible perks for page type " + $"{(int)__instance.perkPageType}"
                );

                return;
            }

            var card = UnityEngine.Object.Instantiate(
                __instance.cardAsset,
                __instance.cardParent.position,
                Quaternion.identity,
                __instance.cardParent
            );

            card.Initialize(__instance, perk);
            card.DeselectCard();

            // Adding the card to the page's own list keeps it with the cards the page generated.
            cards.Add(card);

            Debug.Log(
                "[MelvoTec] Added dedicated perk card: " + perk.title
            );
        }
    }
}
