/*
 * Finds every PerkModule subclass that overrides AttemptDoubleJump(ref bool) with a bool return
 * and attaches a Harmony postfix to each override. PatchAll scans all loaded assemblies and keeps
 * only virtual methods declared on the subclass itself whose base definition is on PerkModule.
 * Patched methods are kept in a static set, so calling PatchAll again patches nothing twice; it
 * returns the count patched in that call. The postfix reports each successful double jump to
 * JumpDetectionFunction for the current player.
 */
using HarmonyLib;
using MelvoTec.Functions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MelvoTec.Patches;

public static class DoubleJumpOverridePatch
{
    private static readonly HashSet<MethodBase> PatchedMethods = new();

    public static int PatchAll(Harmony harmony)
    {
        int patchedCount = 0;

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception still holds the loadable ones, with
                // nulls for the rest, so the scan continues with those.
                types = ex.Types.Where(type => type != null).ToArray();
            }

            foreach (var type in types)
            {
                // PerkModule itself is skipped, so only subclasses are patched.
                if (type == null || type == typeof(PerkModule))
                {
                    continue;
                }

                if (!typeof(PerkModule).IsAssignableFrom(type))
                {
                    continue;
                }

                // Get only methods declared directly on this type.
                var method = type.GetMethod(
                    "AttemptDoubleJump",
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Instance |
                    BindingFlags.DeclaredOnly,
                    binder: null,
                    types: new[] { typeof(bool).MakeByRefType() },
                    modifiers: null
                );

                if (method == null)
                {
                    continue;
                }

                if (method.ReturnType != typeof(bool))
                {
                    continue;
                }

                if (!method.IsVirtual)
                {
                    continue;
                }

                var baseDefinition = method.GetBaseDefinition();

                // A method that is virtual but not an override of PerkModule's AttemptDoubleJump
                // has a different base definition and is skipped.
                if (baseDefinition.DeclaringType != typeof(PerkModule))
                {
                    continue;
                }

                if (!PatchedMethods.Add(method))
                {
                    continue;
                }

                harmony.Patch(
                    method,
                    postfix: new HarmonyMethod(
                        typeof(DoubleJumpOverridePatch)
                            .GetMethod(
                                nameof(Postfix),
                                BindingFlags.Static | BindingFlags.NonPublic
                            )
                    )
                );

                Debug.Log(
                    "[ProprioceptiveDrift] " +
                    $"Patched {type.FullName}.AttemptDoubleJump"
                );

                patchedCount++;
            }
        }

        Debug.Log(
            "[ProprioceptiveDrift] " +
            $"Patched {patchedCount} double-jump overrides."
        );

        return patchedCount;
    }

    /// <summary>
    /// __result holds the patched method's return value, so only a jump that returned true gets
    /// marked.
    /// </summary>
    private static void Postfix(bool __result)
    {
        if (!__result)
        {
            return;
        }

        var player = ENT_Player.GetPlayer();

        if (player != null)
        {
            JumpDetectionFunction.MarkPerkJump(player);
        }
    }
}
