using TrinketAndBindingFramework;
using UnityEngine;

namespace MelvoTec.Perks
{
    /// <summary>
    /// Base holder for one perk this mod defines; subclasses add data that only their registration
    /// path reads.
    /// </summary>
    public class PerkDefinition
    {
        /// <summary>
        /// The perk object that this definition applies to. This is where you set all the properties of the perk, such as title, description, cost, etc.
        /// </summary>
        public Perk Perk { get; set; }

        /// <summary>
        /// The perk is stored as given; a null perk is not rejected here.
        /// </summary>
        public PerkDefinition(Perk perk) {
            Perk = perk;
        }
    }
}
