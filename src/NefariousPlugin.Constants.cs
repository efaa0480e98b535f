using BepInEx;

namespace MelvoTec;

/// <summary>
/// Plugin for the MelvoTec, providing perks and utilities specifically for DallaVo.
/// </summary>
public partial class NefariousPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The prefix used for the ids and tags of the mod's perks.
    /// </summary>
    public const string ModTag = "melvotec";
    
    /// <summary>
    /// The unique identifier of the plugin, also used as the Harmony id.
    /// </summary>
    public const string Id = "com.MelvoTec";
    
    /// <summary>
    /// The display name of the mod.
    /// </summary>
    public const string Name = "MelvoTec";
    
    /// <summary>
    /// The version of the plugin.
    /// </summary>
    public const string Version = "1.0.1";
}
