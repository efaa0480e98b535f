/*
 * Registers a perk definition under the standard pool, then moves its spawn pool to Unstable.
 */
namespace MelvoTec.Perks.Experimentals;

public class ExperimentalDefinition : PerkDefinition
{
    public ExperimentalDefinition(Perk perk) : base(perk, Perk.PerkPool.Standard)
    {
        this.Perk.spawnPool = Perk.PerkPool.Unstable;
    }
}
