using System.Collections.Generic;
using MelvoTec.Perks.Combinations;

namespace MelvoTec.Loaders;

/// <summary>
/// Combination definitions are created in the static initializer, so Create runs on first use of
/// this class. CombinationManager reads them.
/// </summary>
public static class ComboPerkLoader
{
    public static readonly List<ComboDefinition> comboPerks = new()
    {
        AugmentedArmory.Create(),
        ProprioceptiveDrift.Create()
    };
}
