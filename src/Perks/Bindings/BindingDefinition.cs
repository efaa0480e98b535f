using TrinketAndBindingFramework;

namespace MelvoTec.Perks.Bindings;

/// <summary>
/// Represents a definition of a binding perk, including its properties and how it interacts with the game.
/// </summary>
public class BindingDefinition: PerkDefinition
{
    /// <summary>
    /// The score multiplier gained for using this perk.
    /// </summary>
    public float ScoreMultiplierBonus { get; set; }
    /// <summary>
    /// The score bonus gained for using this perk.
    /// </summary>
    public float ScoreBonus { get; set; }

    /// <summary>
    /// Both bonuses default to 0 and are handed to TrinketRegistry when the binding is registered.
    /// </summary>
    public BindingDefinition(Perk perk, float scoreMultiplierBonus = 0, float scoreBonus = 0): base(perk)
    {
        ScoreMultiplierBonus = scoreMultiplierBonus;
        ScoreBonus = scoreBonus;
    }
}
