/*
 * Wraps a perk as a definition with a Null base pool, then sets its spawn pool to Debuff.
 */
namespace MelvoTec.Perks.Debuffs
{
    public class DebuffDefinition : PerkDefinition
    {
        public DebuffDefinition(Perk perk) : base(perk, Perk.PerkPool.Null)
        {
            Perk.spawnPool = Perk.PerkPool.Debuff;
        }
    }
}
