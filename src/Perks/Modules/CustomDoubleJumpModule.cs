/*
 * Keeps a count of midair jumps for a perk module, refills it whenever the player is grounded, and
 * takes over the base PerkModule double-jump queries through Harmony prefixes.
 * CanProvideDoubleJump is answered by CanDoubleJump, and AttemptDoubleJump by ConsumeDoubleJump,
 * which spends one jump. A successful jump is also reported to JumpDetectionFunction. Modules of
 * any other type fall through to the original methods.
 */
using HarmonyLib;
using MelvoTec.Functions;

namespace MelvoTec.Perks.Modules;

public class CustomDoubleJumpModule : PerkModule
{
    private int jumpsRemaining;
    private ENT_Player player;

    /// <summary>
    /// Subclasses override this to grant more jumps; it seeds the count in Initialize and on every
    /// grounded Update.
    /// </summary>
    public virtual int MaximumJumps => 1;

    public override void Initialize(Perk p, bool firstTime)
    {
        base.Initialize(p, firstTime);
        player = ENT_Player.GetPlayer();
        jumpsRemaining = MaximumJumps;
    }

    public override void Update()
    {
        base.Update();
        if (player == null) return;
        if (player.HasPlayerStateFlag("isGrounded"))
        {
            jumpsRemaining = MaximumJumps;
        }
    }

    public override string GetCounterString()
    {
        return jumpsRemaining > 0 ? jumpsRemaining.ToString() : "";
    }

    public virtual bool CanDoubleJump()
    {
        return jumpsRemaining > 0;
    }

    public virtual bool ConsumeDoubleJump(out bool overrideForce)
    {
        // The base version never asks to override the jump force; subclasses may set it.
        overrideForce = false;

        if (!CanDoubleJump()) return false;

        jumpsRemaining--;
        return true;
    }
}

// Harmony Overrides

[HarmonyPatch(typeof(PerkModule), "CanProvideDoubleJump")]
public static class DoubleJumpAvailabilityPatch
{
    [HarmonyPrefix]
    public static bool Prefix(PerkModule __instance, ref bool __result)
    {
        if (__instance is not CustomDoubleJumpModule custom) return true;
        
        __result = custom.CanDoubleJump();
        // Returning false skips the original method, so only this module's count decides the
        // result.
        return false;
    }
}

[HarmonyPatch(typeof(PerkModule), "AttemptDoubleJump")]
public static class DoubleJumpConsumptionPatch
{
    [HarmonyPrefix]
    public static bool Prefix(PerkModule __instance, ref bool __0, ref bool __result)
    {
        if (__instance is not CustomDoubleJumpModule custom) return true;
        
        __result = custom.ConsumeDoubleJump(out __0);
        // Marked as an override's jump is, so the jump raises ExtraJumpEvents.
        if (__result) JumpDetectionFunction.MarkPerkJump(ENT_Player.GetPlayer());
        return false;
    }
}
