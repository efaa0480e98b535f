using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelvoTec;

/// <summary>
/// Plugin for the MelvoTec, providing perks and utilities specifically for DallaVo.
/// </summary>
[BepInPlugin(NefariousPlugin.Id, NefariousPlugin.Name, NefariousPlugin.Version)]
[BepInDependency("com.cicismods.trinketandbindingframework")]
public class NefariousPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The prefix used for the ids and tags of the mod's perks.
    /// </summary>
    public const string ModTag = "melvotec";
    
    /// <summary>
    /// The unique identifier of the plugin, also used as the Harmony id.
    /// </summary>
    public const string Id = $"com.MelvoTec";
    
    /// <summary>
    /// The display name of the mod.
    /// </summary>
    public const string Name = "MelvoTec";
    
    /// <summary>
    /// The version of the plugin.
    /// </summary>
    public const string Version = "1.0.1";
    
    private void Awake()
    {
        // Applies every HarmonyPatch in the assembly under the plugin id.
        Harmony harmony = new Harmony(Id);
        harmony.PatchAll();

        var method = AccessTools.Method(
            typeof(ENT_Player.Hand),
            "DamageGripStrength"
        );

        // GetPatchInfo returns null when the method has no patches.
        var patches = HarmonyLib.Harmony.GetPatchInfo(method);
        if (patches == null)
        {
            Logger.LogInfo("DamageGripStrength: NO PATCHES");
        }
        else
        {
            Logger.LogInfo($"DamageGripStrength: {patches.Prefixes.Count} PREFIXES");
        }

        Logger.LogInfo($"Bleeding Edge patches: {(patches != null ? patches.Prefixes.Count : 0)}");

        Logger.LogInfo("engaging dallavo deeds");

        Loader.Initialize();
    }
    
    /// <summary>
    /// Flags the session as cheated only in the Game-Main scene. This handler is not subscribed
    /// anywhere in the code shown.
    /// </summary>
    private void OnSceneLoad(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "Game-Main") return;
        
        CommandConsole.hasCheated = true;
    }
}
