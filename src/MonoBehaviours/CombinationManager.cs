/*
 * Twice a second, checks the current player against each loaded combination and swaps the
 * ingredient perks for the combination perk once a combination is met. Update adds up frame time,
 * so CheckCombinations runs at most once per 0.5 s and only while ENT_Player.GetPlayer returns a
 * player. A triggered combination removes every listed slot perk the player owns, except preserved
 * ones, then adds the result, plays a sound and shows a notice.
 */
using MelvoTec.Functions;
using MelvoTec.Loaders;
using System.Linq;
using UnityEngine;

namespace MelvoTec.MonoBehaviours;

public class CombinationManager : MonoBehaviour
{
    private float checkTimer;
    private ENT_Player player;

    private void Update()
    {
        checkTimer += Time.deltaTime;

        if (checkTimer < 0.5f)
            return;

        // Resetting to zero instead of subtracting drops the leftover time, so a 0.52 s total
        // starts the next interval from 0.
        checkTimer = 0f;

        player = ENT_Player.GetPlayer();

        if (player == null)
            return;

        CheckCombinations();
    }

    private void CheckCombinations()
    {
        // A combination needs one owned perk from FirstSlotPerks and a different owned perk from
        // SecondSlotPerks. In each list, the first owned id wins; the second list skips the perk
        // that fills the first slot.
        foreach (var combination in ComboPerkLoader.comboPerks)
        {
            if (combination == null || combination.Perk == null)
            {
                continue;
            }

            if (player == null)
            {
                continue;
            }

            // Already has final combination
            if (player.HasPerk(combination.Perk.id))
            {
                continue;
            }

            // Find first valid slot perk
            var firstPerk =
                combination.FirstSlotPerks
                .Select(id => player.GetPerk(id))
                .FirstOrDefault(perk => perk != null);

            if (firstPerk == null)
            {
                continue;
            }

            // Find second valid slot perk
            var secondPerk =
                combination.SecondSlotPerks
                .Select(id => player.GetPerk(id))
                .FirstOrDefault(perk => perk != null && perk != firstPerk);

            if (secondPerk == null)
            {
                continue;
            }

            Debug.Log(
                "[MelvoTec] " +
                $"[Combinations] Triggered: {combination.Perk.title}"
            );

            // Remove used perks, except preserved ones
            var removableIds = combination.FirstSlotPerks
                .Concat(combination.SecondSlotPerks)
                .Distinct();

            // Every owned id from both lists is removed, not only the two perks that met the
            // combination: a player owning three first-slot perks loses all three unless they are
            // preserved.
            foreach (var id in removableIds)
            {
                if (combination.PreservedPerks.Contains(id))
                {
                    continue;
                }

                var perk = player.GetPerk(id);

                if (perk != null)
                {
                    player.RemovePerk(perk, true);
                }
            }

            // Add final perk
            player.AddPerk(combination.Perk, 1, true);

            var perkLossClip =
                UtilFunctions.FindAudioClip("perk_loss");

            // If no clip named "perk_loss" is found, the sound is skipped and the notice still
            // shows.
            if (perkLossClip != null)
            {
                AudioManager.PlaySound(
                    perkLossClip,
                    player.transform.position
                );
            }

            NoticeFunction.ShowNotice(
                "<shake a=0.01>Something within you has changed.</shake>",
                24f,
                "#808080",
                "Ticketing SDF GreyGlow",
                280f
            );

            Debug.Log(
                "[MelvoTec] " +
                $"[Combinations] Awarded {combination.Perk.title}!"
            );
        }
    }
}
