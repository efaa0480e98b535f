/*
 * Registers the Fragility perk as a binding with TrinketRegistry, forwarding its id, text, cost
 * and icon.
 */
using TrinketAndBindingFramework;
using MelvoTec.Perks;

namespace MelvoTec.Bindings{
    public static class BindingLoader
    {
        public static void RegisterBindings()
        {
            // Create caches its perk, so the factory below always hands back this same instance.
            var fragility = Fragility.Create();
            TrinketRegistry.RegisterBinding(
                fragility.id,
                fragility.title,
                fragility.description,
                fragility.flavorText,
                fragility.cost,
                0.5f,
                0f,
                fragility.icon,
                null,
                () => new System.Collections.Generic.List<Perk>{ fragility },
                0
            );
        }
    }
}
