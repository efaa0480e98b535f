/*
 * Collects every loaded AudioClip and sorts clip names into case-insensitive buckets by search
 * term, then builds a report that AssetDumpUtility saves as AssetDumps/AudioDumps.txt. A clip
 * joins each bucket whose term appears anywhere in its name, so one clip can sit in several
 * buckets. Clips matching no term go to an Unsorted section, which is written first. WriteSection
 * formats each section into the shared StringBuilder.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MelvoTec.Loggers;

public static class AudioLogger
{
    public static void Dump(params string[] searchTerms)
    {
        // FindObjectsOfTypeAll also returns assets outside any scene; destroyed entries compare
        // equal to null and are skipped below, so TOTAL DISCOVERED can exceed TOTAL CLIPS.
        var clips = Resources.FindObjectsOfTypeAll<AudioClip>();

        var output = new StringBuilder();

        output.AppendLine(
            "========== LOADED AUDIO DATABASE =========="
        );

        output.AppendLine(
            $"TOTAL DISCOVERED: {clips.Length}"
        );

        output.AppendLine();

        int validClipCount = 0;

        // Matches into dictionary
        var matches = new Dictionary<string, List<AudioClip>>(
            System.StringComparer.OrdinalIgnoreCase
        );

        // Initialize buckets
        if (searchTerms != null)
        {
            foreach (var term in searchTerms)
            {
                if (string.IsNullOrWhiteSpace(term))
                {
                    continue;
                }

                // With the OrdinalIgnoreCase comparer, "Step" and "step" are one key, so the
                // second is dropped instead of making Add throw; null or blank terms were skipped
                // above.
                if (!matches.ContainsKey(term))
                {
                    matches.Add(
                        term,
                        new List<AudioClip>()
                    );
                }
            }
        }

        var unsortedClips = new List<AudioClip>();

        foreach (var clip in clips)
        {
            if (clip == null)
            {
                continue;
            }

            validClipCount++;

            bool matchedAnything = false;

            // There is no break here: a clip named "footstep_metal" with terms "step" and "metal"
            // goes into both buckets.
            foreach (var bucket in matches)
            {
                if (
                    clip.name.IndexOf(
                        bucket.Key,
                        System.StringComparison.OrdinalIgnoreCase
                    ) >= 0
                )
                {
                    bucket.Value.Add(clip);
                    matchedAnything = true;
                }
            }

            if (!matchedAnything)
            {
                unsortedClips.Add(clip);
            }
        }

        // Unsorted first
        WriteSection(
            "Unsorted",
            unsortedClips,
            output
        );

        int duplicateMatchCount = 0;

        // Then search terms
        foreach (var bucket in matches)
        {
            WriteSection(
                bucket.Key,
                bucket.Value,
                output
            );

            // This sums bucket sizes, so a clip counts once per matching term; the clip in that
            // example adds 2.
            duplicateMatchCount +=
                bucket.Value.Count;
        }

        output.AppendLine(
            "========== SUMMARY =========="
        );

        output.AppendLine(
            $"TOTAL CLIPS: {validClipCount}"
        );

        output.AppendLine(
            $"UNSORTED CLIPS: {unsortedClips.Count}"
        );

        output.AppendLine(
            $"MATCHES (including duplicates): "
            + duplicateMatchCount
        );

        AssetDumpUtility.Save(
            "AudioLogger",
            "AssetDumps",
            "AudioDumps.txt",
            output.ToString()
        );
    }

    static void WriteSection(
        string title,
        List<AudioClip> audioClips,
        StringBuilder output
    )
    {
        output.AppendLine(
            "========== " +
            title.ToUpper() +
            " =========="
        );

        foreach (var clip in audioClips)
        {
            // Length prints with two decimals, so a 1.5 second clip shows as "1.50s".
            output.AppendLine(
                $"{clip.name} | " +
                $"{clip.length:F2}s | " +
                $"{clip.frequency}Hz | " +
                $"{clip.channels} channels"
            );
        }

        output.AppendLine(
            $"TOTAL: {audioClips.Count}"
        );

        output.AppendLine();
    }
}
