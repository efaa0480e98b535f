using TrinketAndBindingFramework;

namespace MelvoTec.Perks.Experimentals;

/// <summary>
/// Represents a definition of an experimental perk, including its properties and how it interacts with the game.
/// </summary>
public class ExperimentalDefinition: PerkDefinition
{
    /// <summary>
    /// Marks a perk as experimental; it adds no data beyond the base definition.
    /// </summary>
    public ExperimentalDefinition(Perk perk) : base(perk)
    {
    }
}
