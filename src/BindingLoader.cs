/*
 * Builds one definition per binding and hands each to the framework registry, passing the perk's
 * fields, the definition's score bonuses and a factory that returns a list holding just that perk.
 */
using System.Collections.Generic;
using MelvoTec.Perks.Bindings;
using TrinketAndBindingFramework;

namespace MelvoTec;

public static class BindingLoader
{
    public static readonly List<BindingDefinition> Bindings = new()
    {
        Fragility.Create(),
        Comboed.Create(),
        Butterfingers.Create(),
        FragilityAwful.Create()
    };

    public static void RegisterBindings()
    {
        foreach (BindingDefinition binding in Bindings)
        {
            Perk perk = binding.Perk;

            // The lambda captures the perk declared inside the loop body, so each registered
            // binding's factory returns its own perk.
            TrinketRegistry.RegisterBinding(
                perk.id,
                perk.title,
                perk.description,
                perk.flavorText,
                perk.cost,
                binding.ScoreMultiplierBonus,
                binding.ScoreBonus,
                perk.icon,
                null,
                () => new List<Perk> { perk },
                0
            );
        }
    }
}
