/*
 * Logs the title, id and effective spawn chance of each perk in the list passed to
 * App_PerkPage.GetRandomPerk, for only the first four calls with a non-null list. The static
 * counter is never reset while the game runs.
 */
using HarmonyLib;

using System.Collections.Generic;

using UnityEngine;

namespace MelvoTec.Patches;

[HarmonyPatch(typeof(App_PerkPage), nameof(App_PerkPage.GetRandomPerk))]
public static class GetRandomPerkDebugPatch
{
    private static int calls;

    [HarmonyPrefix]
    public static void Prefix(List<Perk> perkList)
    {
        if (perkList == null || calls >= 4)
            return;

        calls++;

        Debug.Log(
            $"[MelvoTec] === PERK POOL #{calls} ==="
        );

        foreach (var perk in perkList)
        {
            if (perk == null)
                continue;

            Debug.Log(
                $"Title: '{perk.title}' | " +
                $"ID: '{perk.id}' | " +

                $"Weight: {perk.spawnSettings.GetEffectiveSpawnChance()}"
            );
        }
    }
}
