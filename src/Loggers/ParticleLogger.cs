/*
 * Writes a short ParticleSystem summary to AssetDumps/ParticleDump.txt. Systems are grouped by
 * root transform and ordered by root name, with one line per system giving loop, duration and
 * active state, ordered by system name.
 */
using System.Linq;

using System.Text;

using UnityEngine;

namespace MelvoTec.Loggers;

public static class ParticleLogger
{
    public static void Dump()
    {
        var allSystems =
            Resources.FindObjectsOfTypeAll<ParticleSystem>()
                .Where(p => p != null)
                .ToArray();

        // This query is not materialized, so the grouping and sort run again for Count() below and
        // again for the loop.
        var groups =
            allSystems
                .GroupBy(p => p.transform.root)
                .OrderBy(g => g.Key.name);

        var output = new StringBuilder();

        output.AppendLine(
            "=== PARTICLE SYSTEM DUMP ==="
        );

        output.AppendLine(
            $"Total Systems: {allSystems.Length}"
        );

        output.AppendLine(
            $"Total Roots: {groups.Count()}"
        );

        output.AppendLine();

        foreach (var rootGroup in groups)
        {
            output.AppendLine(
                $"ROOT: {rootGroup.Key.name}"
            );

            output.AppendLine(
                $"Systems: {rootGroup.Count()}"
            );

            foreach (
                var system in
                rootGroup.OrderBy(p => p.name)
            )
            {
                var main = system.main;

                // Durations print with two decimals (5 becomes "5.00s"). Same-named systems under
                // one root cannot be told apart here, since no path is shown.
                output.AppendLine(
                    $"  - {system.name} | " +
                    $"Loop: {main.loop} | " +
                    $"Duration: {main.duration:F2}s | " +
                    $"Active: {system.gameObject.activeInHierarchy}"
                );
            }

            output.AppendLine(
                "--------------------------------"
            );
        }

        AssetDumpUtility.Save(
            "ParticleLogger",
            "AssetDumps",
            "ParticleDump.txt",
            output.ToString()
        );
    }
}
