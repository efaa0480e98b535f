using System;
using UnityEngine;

namespace MelvoTec.Functions;

/// <summary>
/// Raised once for each jump that spent an extra jump or that a perk module's double-jump
/// override provided. A ground jump raises nothing.
/// </summary>
public static class ExtraJumpEvents
{
    public static event Action<ENT_Player> OnExtraJump;

    /// <summary>
    /// Also carries the velocity from before the jump.
    /// </summary>
    public static event Action<ENT_Player, Vector3?> OnExtraJumpWithVelocity;

    internal static void Raise(ENT_Player player, Vector3 velocity)
    {
        OnExtraJump?.Invoke(player);
        OnExtraJumpWithVelocity?.Invoke(player, velocity);
    }
}

/// <summary>
/// Follows one jump: BeginJump records the velocity before it, MarkPerkJump notes a double jump
/// made by a perk module, and FinishJump raises ExtraJumpEvents when the jump was an extra one.
/// </summary>
public static class JumpDetectionFunction
{
    private static ENT_Player jumpingPlayer;
    private static Vector3 velocityBeforeJump;
    private static bool perkJump;

    public static void BeginJump(ENT_Player player, Vector3 velocity)
    {
        jumpingPlayer = player;
        velocityBeforeJump = velocity;
        perkJump = false;
    }

    public static void MarkPerkJump(ENT_Player player)
    {
        if (player == jumpingPlayer)
            perkJump = true;
    }

    public static void FinishJump(ENT_Player player, bool usedExtraJump)
    {
        if (player != jumpingPlayer)
            return;

        bool extraJump = usedExtraJump || perkJump;
        jumpingPlayer = null;
        perkJump = false;

        if (extraJump)
            ExtraJumpEvents.Raise(player, velocityBeforeJump);
    }
}
