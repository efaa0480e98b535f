/*
 * Restyles perk titles after Perk.GetTitle when colour is requested. The first tag found in Colors
 * replaces the result with a coloured prefix line above a styled title. The dictionaries all share
 * the same tag keys; a new style only needs an entry in Colors, and the others are optional.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace MelvoTec.Patches;

[HarmonyPatch(typeof(Perk), nameof(Perk.GetTitle))]
public static class PerkTitleColorsPatch
{
    private static readonly Dictionary<string, string> Colors = new()
    {
        { "combination", "#B56CFF" }
    };

    private static readonly Dictionary<string, string> Prefixes = new()
    {
        { "combination", "Combination" }
    };

    private static readonly Dictionary<string, string> PrefixColors = new()
    {
        { "combination", "#808080" }
    };

    private static readonly Dictionary<string, bool> Shimmers = new()
    {
        { "combination", true }
    };

    private static readonly Dictionary<string, bool> Shakes = new()
    {
        { "combination", true }
    };

    [HarmonyPostfix]
    public static void Postfix(Perk __instance, bool includeColor, ref string __result)
    {
        if (!includeColor || __instance?.tags == null)
            return;

        foreach (string tag in __instance.tags)
        {
            // Only tags with a colour apply, and the loop returns after the first one, so for tags
            // ["x", "combination"] the combination style is used and any later tags are ignored.
            if (!Colors.TryGetValue(tag, out string color))
                continue;

            Prefixes.TryGetValue(tag, out string prefix);
            PrefixColors.TryGetValue(tag, out string prefixColor);

            bool hasShimmer = Shimmers.TryGetValue(tag, out bool shimmer) && shimmer;
            bool hasShake = Shakes.TryGetValue(tag, out bool shake) && shake;

            // The result is rebuilt from the raw title, discarding what GetTitle returned; the
            // shake tag ends up nested inside the shimmer tag.
            string title = __instance.title;

            if (hasShake)
                title = $"<shake a=0.01>{title}</shake>";

            if (hasShimmer)
                title = $"<shimmer s=0.1>{title}</shimmer>";

            __result =
                $"<color={prefixColor}>{prefix}</color>\n" +
                $"<color={color}>{title}</color>";

            return;
        }
    }
}
