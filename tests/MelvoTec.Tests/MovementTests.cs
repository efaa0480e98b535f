/*
 * Tests for jump-related perks, watching the player's private velocity through GetPrivate. The
 * mod's extra-jump event is checked for vanilla and custom midair jumps, and Peripheral Dosing's
 * one-jump counter and low-gravity buff are traced through a flight. Polarity Shift must flip
 * gravity on a jump, block vanilla jumps while charge remains and start a cooldown when drained.
 * Proprioceptive Drift must turn its midair jump into a dash along the camera's view.
 */
using System.Collections.Generic;
using System.Linq;
using MelvoTec.Functions;
using MelvoTec.Perks.Experimentals;
using UnityEngine;
using Xunit;

namespace MelvoTec.Tests;

public class MovementTests : GameTest
{
    /// <summary>
    /// Reads the player's private vel field.
    /// </summary>
    private static Vector3 Velocity => GetPrivate<Vector3>(Player, "vel");

    /// <summary>A ground jump, then a few frames in the air.</summary>
    private static void JumpOffTheGround()
    {
        Tap("Jump");
        Engine.Run(0.1f);
    }

    [Fact]
    public void ExtraJumpsRaiseTheEventsWithTheVelocityFromBefore()
    {
        var raised = new List<Vector3?>();
        void Handler(ENT_Player player, Vector3? velocity) => raised.Add(velocity);
        // The event is static and shared by the run, so the handler is removed in finally.
        ExtraJumpEvents.OnExtraJumpWithVelocity += Handler;
        try
        {
            Player.extraJumps = 1;
            Engine.Step();
            JumpOffTheGround();
            // A ground jump must not raise the event even with an extra jump available.
            Assert.Empty(raised);

            Vector3 before = Velocity;
            Tap("Jump");
            // The event must carry the vertical velocity from just before the extra jump.
            Assert.Equal(before.y, Assert.Single(raised).Value.y, 3);

            Take("Perk_RabbitDNA");
            // Clearing the plain extra jumps leaves only Rabbit DNA's jump, and two seconds pass
            // to land first.
            Player.extraJumps = 0;
            Engine.Run(2f);
            JumpOffTheGround();
            Tap("Jump");
            Assert.Equal(2, raised.Count);

            Tap("Jump");
            // A second midair tap must raise nothing, since the perk gives only one jump.
            Assert.Equal(2, raised.Count);

            // A custom double jump raises them once too.
            Take("melvotec_peripheraldosing_perk");
            Engine.Run(2f);
            JumpOffTheGround();
            Tap("Jump");
            before = Velocity;
            Tap("Jump");
            Assert.Equal(4, raised.Count);
            // After Rabbit DNA's jump, the fourth event is the custom jump's, carrying the
            // velocity from before it.
            Assert.Equal(before.y, raised[3].Value.y, 3);
        }
        finally
        {
            ExtraJumpEvents.OnExtraJumpWithVelocity -= Handler;
        }
    }

    [Fact]
    public void CustomDoubleJumpGivesOneMidairJumpRefilledOnTheGround()
    {
        PerkModule module = Take("melvotec_peripheraldosing_perk").modules.Single();
        Engine.Step();
        // The counter shows the remaining midair jump as "1" and goes blank once it is used.
        Assert.Equal("1", module.GetCounterString());
        JumpOffTheGround();
        Tap("Jump");
        Assert.True(Velocity.y > 7f);
        Assert.Equal("", module.GetCounterString());

        Engine.Run(0.1f);
        float falling = Velocity.y;
        Tap("Jump");
        // A third tap must not jump, so the fall continues and velocity keeps dropping.
        Assert.True(Velocity.y < falling);

        Engine.Run(2f);
        // Two seconds is enough to land, and landing refills the jump.
        Assert.Equal("1", module.GetCounterString());
    }

    [Fact]
    public void PeripheralDosingJumpsLowerGravityForAWhile()
    {
        Take("melvotec_peripheraldosing_perk");
        Engine.Step();
        JumpOffTheGround();
        Tap("Jump");
        // The midair jump must give -0.6 gravity and 0.8 unbound, and three seconds later the
        // gravity buff must be gone.
        Assert.Equal(-0.6f, Player.curBuffs.GetBuff("addGravity"), 2);
        Assert.Equal(0.8f, Player.curBuffs.GetBuff("unbound"), 2);
        Engine.Run(3f);
        Assert.Equal(0f, Player.curBuffs.GetBuff("addGravity"), 2);

        Take("melvotec_cachexicinstinct_perk");
        JumpOffTheGround();
        Tap("Jump");
        // With Cachexic Instinct, unbound from the jump must drop to 0.4.
        Assert.Equal(0.4f, Player.curBuffs.GetBuff("unbound"), 2);
    }

    [Fact]
    public void PeripheralDosingIsOfferedFiveTimesAsOftenWithPeripheralBinding()
    {
        SpawnTable.SpawnSettings settings = Asset("melvotec_peripheraldosing_perk").spawnSettings;
        Assert.Equal(3f, settings.GetEffectiveSpawnChance());
        Take("Perk_U_T3_PeripheralBinding");
        // Peripheral Binding must raise the spawn chance from 3 to 15, five times as much.
        Assert.Equal(15f, settings.GetEffectiveSpawnChance());
    }

    [Fact]
    public void PolarityShiftInvertsGravityUntilJumpAgainOrTheChargeRunsOut()
    {
        Perk shift = Take("melvotec_polarityshift_experimental");
        PerkModule module = shift.modules[0];
        Engine.Step();
        Assert.Contains(">100%<", module.GetCounterString());

        Tap("Jump");
        Assert.True(PolarityShift.GravityState.IsActive(Player));
        Engine.Run(2f);
        // Two seconds of inverted gravity must lift the player above y = 10 while draining health
        // and grip.
        Assert.True(Player.transform.position.y > 10f);
        Assert.True(Player.health < Player.maxHealth);
        Assert.True(Player.hands[0].gripStrength < Player.baseGripStrength);

        // The jump that ends it is not a vanilla jump, and none happens while charge remains.
        float rising = Velocity.y;
        Tap("Jump");
        Assert.False(PolarityShift.GravityState.IsActive(Player));
        // Ending the shift must not drop vertical velocity by 1 or more.
        Assert.True(Velocity.y > rising - 1f);
        Engine.Run(5f);
        Assert.Equal(0f, Player.transform.position.y);
        Tap("Jump");
        Assert.True(PolarityShift.GravityState.IsActive(Player));
        // With charge left, a grounded jump restarts the shift instead of a vanilla jump, so
        // vertical velocity stays under 1.
        Assert.True(Velocity.y < 1f);

        // Running the charge out starts the cooldown; the counter is blank and vanilla jumps work.
        Player.maxFallDistance = 10000f;
        Engine.Run(30f, 0.25f);
        Assert.False(PolarityShift.GravityState.IsActive(Player));
        Assert.Equal("", module.GetCounterString());
        Engine.Run(5f);
        Tap("Jump");
        // After the cooldown wait, a vanilla jump must give upward velocity again.
        Assert.True(Velocity.y > 0f);
    }

    [Fact]
    public void PolarityShiftIsNotOfferedWithFractalImplant()
    {
        Perk shift = Asset("melvotec_polarityshift_experimental");
        // Fractal Implant held must stop the shift from being offered.
        Assert.True(shift.CanSpawn());
        Take("Perk_FractalImplant");
        Assert.False(shift.CanSpawn());
    }

    [Fact]
    public void ProprioceptiveDriftTurnsItsOwnDoubleJumpIntoADashAlongTheView()
    {
        Take("melvotec_proprioceptivedrift_perk");
        // The view points along +z, the direction the dash must follow.
        Player.cam.transform.forward = new Vector3(0f, 0f, 1f);
        Engine.Step();
        JumpOffTheGround();
        Assert.Equal(0f, Velocity.z);
        Assert.Null(Player.curBuffs.GetBuffContainer("melvotec_proprioceptivedrift_pillsbuff"));
        // A sideways push of 3 along x is added first so the test shows the dash replaces it.
        SetPrivate(Player, "vel", Velocity + new Vector3(3f, 0f, 0f));
        Vector3 before = Velocity;
        Tap("Jump");
        // Speed along z must exceed the total speed before the jump, with x brought to zero.
        Assert.True(Velocity.z > before.magnitude);
        Assert.Equal(0f, Velocity.x, 3);
        Assert.NotNull(Player.curBuffs.GetBuffContainer("melvotec_proprioceptivedrift_pillsbuff"));
        // The dash must also play the rebar-throw sound.
        Assert.Contains(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.clip?.name == "item_rebar_thrown" && s.isPlaying);
    }
}
