/*
 * Runs three perk diagnostics over one list and gathers them into a single report saved as
 * AssetDumps/PerkDiagnostics.txt. RunAllChecks writes a header, then calls validation, description
 * testing and the overview listing in that order, each appending to the same StringBuilder. Each
 * pass handles a null list by writing an error line and returning, so the later sections still
 * appear. Validation reports null entries with their index; the other two passes skip them
 * silently.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MelvoTec.Loggers;

public static class PerkLogger
{
    private const string Prefix = "[MelvoTec]";

    /// <summary>
    /// Each perk is checked independently. A missing id or spawn settings is an ERROR and a missing
    /// title or description is a WARNING, so one perk can produce several lines.
    /// </summary>
    public static void ValidatePerkDatabase(
        List<Perk> perks,
        StringBuilder output
    )
    {
        output.AppendLine("=== PERK DATABASE VALIDATION ===");

        if (perks == null)
        {
            output.AppendLine("ERROR: Perk database is NULL!");
            return;
        }

        for (int i = 0; i < perks.Count; i++)
        {
            Perk perk = perks[i];

            if (perk == null)
            {
                output.AppendLine(
                    $"ERROR: NULL PERK AT INDEX {i}"
                );
                continue;
            }

            // The message names the perk by title because its id is what is missing; the title and
            // description checks name it by id instead.
            if (string.IsNullOrEmpty(perk.id))
            {
                output.AppendLine(
                    $"ERROR: EMPTY ID: {perk.title}"
                );
            }

            if (perk.spawnSettings == null)
            {
                output.AppendLine(
                    $"ERROR: MISSING SPAWN SETTINGS: {perk.title}"
                );
            }

            if (string.IsNullOrEmpty(perk.title))
            {
                output.AppendLine(
                    $"WARNING: MISSING TITLE: {perk.id}"
                );
            }

            if (string.IsNullOrEmpty(perk.description))
            {
                output.AppendLine(
                    $"WARNING: EMPTY DESCRIPTION: {perk.id}"
                );
            }
        }

        output.AppendLine(
            "Database validation complete."
        );
        output.AppendLine();
    }

    /// <summary>
    /// Calls GetDescription with all four flags false and catches any exception, so a failing perk
    /// is logged with its exception text and the loop moves on to the next.
    /// </summary>
    public static void TestPerkDescriptions(
        List<Perk> perks,
        StringBuilder output
    )
    {
        output.AppendLine(
            "=== PERK DESCRIPTION TESTS ==="
        );

        if (perks == null)
        {
            output.AppendLine(
                "ERROR: Perk database is NULL!"
            );
            return;
        }

        foreach (var perk in perks)
        {
            if (perk == null)
                continue;

            output.AppendLine(
                $"Testing description: {perk.id}"
            );

            try
            {
                string description =
                    perk.GetDescription(
                        false,
                        false,
                        false,
                        false
                    );

                // A null description still counts as a success and is reported with length 0.
                output.AppendLine(
                    $"SUCCESS: {perk.id} "
                    + $"(Length: {(description?.Length ?? 0)})"
                );
            }
            catch (Exception e)
            {
                output.AppendLine(
                    $"DESCRIPTION FAILURE: "
                    + $"{perk.id} | "
                    + $"{perk.title}"
                );

                output.AppendLine(
                    e.ToString()
                );
            }

            output.AppendLine(
                "--------------------------------"
            );
        }

        output.AppendLine(
            "Description testing complete."
        );
        output.AppendLine();
    }

    public static void LogPerkDatabase(
        List<Perk> perks,
        StringBuilder output
    )
    {
        output.AppendLine(
            "=== REGISTERED PERK OVERVIEW ==="
        );

        if (perks == null)
        {
            output.AppendLine(
                "ERROR: Perk database is NULL!"
            );
            return;
        }

        foreach (var perk in perks)
        {
            if (perk == null)
            {
                continue;
            }

            // "SpawnSettings Null: True" here marks the same perks that validation reported as
            // missing spawn settings.
            output.AppendLine(
                $"ID: {perk.id} | "
                + $"Title: {perk.title} | "
                + $"Pool: {perk.spawnPool} | "
                + $"Type: {perk.perkType} | "
                + $"Cost: {perk.cost} | "
                + $"SpawnSettings Null: "
                + $"{(perk.spawnSettings == null)}"
            );
        }

        output.AppendLine();
    }

    public static void RunAllChecks(
        List<Perk> perks
    )
    {
        Debug.Log(
            $"{Prefix} Running all perk diagnostics..."
        );

        var output = new StringBuilder();

        output.AppendLine(
            "========================================"
        );

        output.AppendLine(
            " MELVOTEC - PERK DIAGNOSTICS"
        );

        output.AppendLine(
            $" Date: {DateTime.Now}"
        );

        output.AppendLine(
            "========================================"
        );

        output.AppendLine();

        ValidatePerkDatabase(
            perks,
            output
        );

        TestPerkDescriptions(
            perks,
            output
        );

        LogPerkDatabase(
            perks,
            output
        );

        AssetDumpUtility.Save(
            "PerkLogger",
            "AssetDumps",
            "PerkDiagnostics.txt",
            output.ToString()
        );

        // This logs even when the write failed, because Save catches and logs its own errors.
        Debug.Log(
            $"{Prefix} Perk diagnostics saved."
        );
    }
}
