using System;
using System.Collections.Generic;

namespace MelvoTec.Functions;

/// <summary>
/// Event registrations queued while perks are created. PrimaryLoader runs them once every perk is
/// built.
/// </summary>
public static class EventRegistry
{
    private static readonly List<Action> registrations = new();

    public static void Add(Action registration)
    {
        registrations.Add(registration);
    }

    public static void RunAll()
    {
        foreach (Action registration in registrations)
            registration();
    }
}
