// Stand-in for the trinket and binding framework mod: its plugin, and a registry of bindings that
// keeps what each registration hands in and can be read back.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    [BepInPlugin(GUID, "Trinket and Binding Framework", "1.0.0")]
    public class TrinketAndBindingFrameworkPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.cicismods.trinketandbindingframework";
    }

    public class BindingEntry
    {
        public string Id, Title, Description, FlavorText;
        public int Cost;
        public float ScoreMultiplierBonus, ScoreBonus;
        public Sprite Icon;
        public Func<List<Perk>> PerkFactory;
    }

    public static class TrinketRegistry
    {
        public static readonly Dictionary<string, BindingEntry> Bindings = new();

        public static void RegisterBinding(string id, string title, string description, string flavorText, int cost,
            float scoreMultiplierBonus, float scoreBonus, Sprite icon, Sprite cardArt, Func<List<Perk>> perkFactory, int unlockCost)
        {
            Bindings[id] = new BindingEntry
            {
                Id = id, Title = title, Description = description, FlavorText = flavorText, Cost = cost,
                ScoreMultiplierBonus = scoreMultiplierBonus, ScoreBonus = scoreBonus, Icon = icon, PerkFactory = perkFactory
            };
            Debug.Log($"[TrinketRegistry] Registered binding {id}");
        }
    }
}
