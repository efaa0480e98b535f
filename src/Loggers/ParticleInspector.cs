/*
 * Builds a detailed report of every loaded ParticleSystem and saves it as
 * AssetDumps/ParticleInspector.txt. Systems are grouped by the root transform of their hierarchy.
 * Groups are ordered by root name, and systems within a group by the slash-separated path that
 * GetPath builds by walking up the parents. Each entry records main-module, emission and renderer
 * settings, the materials, and every ParticleSystem beneath it, including inactive ones.
 */
using System.Linq;

using System.Text;

using UnityEngine;

namespace MelvoTec.Loggers;

public static class ParticleInspector
{
    public static void Dump()
    {
        // The null filter drops destroyed objects that FindObjectsOfTypeAll can still return.
        var allSystems =
            Resources.FindObjectsOfTypeAll<ParticleSystem>()
                .Where(p => p != null)
                .ToArray();

        // A system with no parent is its own root. ToArray fixes the groups once, so the count
        // printed below and the loop see the same set. Distinct roots that share a name stay
        // separate groups but sort next to each other.
        var groups =
            allSystems
                .GroupBy(p => p.transform.root)
                .OrderBy(g => g.Key.name)
                .ToArray();

        var output = new StringBuilder();

        output.AppendLine(
            "========================================"
        );

        output.AppendLine(
            "       DALLAVO PARTICLE INSPECTOR"
        );

        output.AppendLine(
            "========================================"
        );

        output.AppendLine(
            $"Total Systems: {allSystems.Length}"
        );

        output.AppendLine(
            $"Total Roots: {groups.Length}"
        );

        output.AppendLine();

        foreach (var rootGroup in groups)
        {
            output.AppendLine(
                "########################################"
            );

            output.AppendLine(
                $"ROOT: {rootGroup.Key.name}"
            );

            output.AppendLine(
                $"SYSTEM COUNT: {rootGroup.Count()}"
            );

            output.AppendLine(
                $"ROOT PATH: {GetPath(rootGroup.Key)}"
            );

            output.AppendLine(
                "########################################"
            );

            // A parent's path is a prefix of its children's paths, so it sorts first: "FX/Smoke"
            // comes before "FX/Smoke/Sparks".
            var systems =
                rootGroup
                    .OrderBy(p => GetPath(p.transform))
                    .ToArray();

            foreach (var system in systems)
            {
                var main = system.main;
                var emission = system.emission;

                var renderer =
                    system
                        .GetComponent<ParticleSystemRenderer>();

                output.AppendLine();

                output.AppendLine(
                    "----------------------------------------"
                );

                output.AppendLine(
                    $"NAME: {system.name}"
                );

                output.AppendLine(
                    $"PATH: {GetPath(system.transform)}"
                );

                output.AppendLine(
                    $"ACTIVE: {system.gameObject.activeInHierarchy}"
                );

                output.AppendLine(
                    $"LOOP: {main.loop}"
                );

                output.AppendLine(
                    $"DURATION: {main.duration}"
                );

                output.AppendLine(
                    $"PLAYING: {system.isPlaying}"
                );

                output.AppendLine(
                    $"CHILDREN: {system.transform.childCount}"
                );

                output.AppendLine(
                    $"LIFETIME: {main.startLifetime.constantMin} - {main.startLifetime.constantMax}"
                );

                output.AppendLine(
                    $"SPEED: {main.startSpeed.constantMin} - {main.startSpeed.constantMax}"
                );

                output.AppendLine(
                    $"SIZE: {main.startSize.constantMin} - {main.startSize.constantMax}"
                );

                output.AppendLine(
                    $"START COLOR: {main.startColor.color}"
                );

                output.AppendLine(
                    $"EMISSION RATE: {emission.rateOverTime.constantMax}"
                );

                output.AppendLine(
                    $"EMISSION BURSTS: {emission.burstCount}"
                );

                output.AppendLine(
                    $"SUB EMITTERS: {system.subEmitters.enabled}"
                );

                // Without a renderer component, the render mode and material lines are left out
                // and the entry continues with its children.
                if (renderer != null)
                {
                    output.AppendLine(
                        $"RENDER MODE: {renderer.renderMode}"
                    );

                    output.AppendLine(
                        $"MATERIAL COUNT: {renderer.sharedMaterials.Length}"
                    );

                    foreach (
                        var material
                        in renderer.sharedMaterials
                    )
                    {
                        // Empty material slots still count in MATERIAL COUNT above but get no
                        // MATERIAL line.
                        if (material == null)
                            continue;

                        output.AppendLine(
                            $"MATERIAL: {material.name}"
                        );

                        output.AppendLine(
                            "SHADER: " + (material.shader != null ? material.shader.name : "None")
                        );

                        if (material.mainTexture != null)
                        {
                            output.AppendLine(
                                $"TEXTURE: {material.mainTexture.name}"
                            );
                        }
                    }
                }

                output.AppendLine(
                    "CHILD PARTICLE SYSTEMS:"
                );

                // Passing true includes inactive children. A nested system appears as its own
                // entry and again under each ancestor's list.
                var childSystems =
                    system
                        .GetComponentsInChildren<
                            ParticleSystem
                        >(true);

                foreach (var child in childSystems)
                {
                    // GetComponentsInChildren also returns the component on the object itself, so
                    // that one is excluded.
                    if (child == system)
                        continue;

                    output.AppendLine(
                        $"  {child.name} | {GetPath(child.transform)}"
                    );
                }
            }

            output.AppendLine();
        }

        AssetDumpUtility.Save(
            "ParticleInspector",
            "AssetDumps",
            "ParticleInspector.txt",
            output.ToString()
        );

        // This logs even when the save failed, because Save catches and logs its own errors.
        Debug.Log(
            $"[MelvoTec] Particle inspection complete. Found {allSystems.Length} systems."
        );
    }

    /// <summary>
    /// Prepends each ancestor's name in turn: Sparks under Smoke under FX gives "FX/Smoke/Sparks".
    /// A root transform returns just its own name.
    /// </summary>
    internal static string GetPath(Transform t)
    {
        string path = t.name;

        while (t.parent != null)
        {
            t = t.parent;
            path = $"{t.name}/{path}";
        }

        return path;
    }
}
