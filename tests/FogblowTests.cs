/*
 * Checks the Fogblow's ceiling cycle (roam to a point under a Ceiling-tagged surface, rise, hang
 * without gravity, drop), its roam timeout, its vision responses by player distance, the notice
 * cooldown, stun and death. CeilingLevel and SpawnFogblow build the level and a spawned Fogblow at
 * the origin. Roaming also adds a local player and waits for Roam. It then stores that player as
 * the vision target, because the tests call OnVision and OnGrab directly. Until returns the
 * seconds RunUntil reports, which most tests check against a timing window.
 */
using System;
using UnityEngine;
using Xunit;
using ZenmeTia.AI;
using static ZenmeTia.Tests.Host;

namespace ZenmeTia.Tests;

public class FogblowTests
{
    /// <summary>
    /// The level point under the ceiling box, where the Fogblow is expected to rise from and drop
    /// back to.
    /// </summary>
    private static readonly Vector3 HangPoint = new(30, 0, 0);

    /// <summary>A level with a Ceiling-tagged box whose underside is 5 m above a level point 30 m off.</summary>
    private static void CeilingLevel()
    {
        NewLevel();
        Box("Ceiling", new Vector3(30, 5.5f, 0), new Vector3(4, 1, 4)).tag = "Ceiling";
        Point(30, 0);
    }

    /// <summary>A Fogblow at the origin; its prefab holds it in Despawn until the host spawns it.</summary>
    private static Fogblow SpawnFogblow(float agentSpeed = 3.5f)
    {
        var enemy = Enemy("Fogblow", Vector3.zero);
        // Lower speeds let a test stop the Fogblow from reaching the 30 m point before its roam
        // times out.
        enemy.GetComponent<UnityEngine.AI.NavMeshAgent>().speed = agentSpeed;
        var fogblow = enemy.AddComponent<Fogblow>();
        fogblow.CurrentState = Fogblow.State.Despawn;
        // A linear curve from (0, 0) to (1, 1), written into the private UpCurve field through the
        // host's Set.
        Set(fogblow, "UpCurve", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)));
        Spawn(enemy, fogblow.OnSpawn);
        return fogblow;
    }

    private static float Until(Fogblow fogblow, Fogblow.State state, float maxSeconds) =>
        RunUntil(() => fogblow.CurrentState == state, maxSeconds);

    /// <summary>
    /// Off while hanging from the ceiling, on again after a drop or a stun.
    /// </summary>
    private static bool Gravity(Fogblow fogblow) => fogblow.Enemy.Rigidbody.rb.useGravity;

    private static Fogblow Roaming(Vector3 player)
    {
        CeilingLevel();
        var avatar = Player("Local", player, local: true);
        var fogblow = SpawnFogblow();
        Until(fogblow, Fogblow.State.Roam, 5);
        // Stored here because OnVision reads the player from this field.
        fogblow.Enemy.Vision.onVisionTriggeredPlayer = avatar;
        return fogblow;
    }

    [Fact]
    public void RoamsUnderTheCeilingRisesHangsAndDropsBack()
    {
        CeilingLevel();
        // A second point under an untagged Shelf box; only the point under the Ceiling-tagged box
        // should be chosen.
        Point(-30, 0);
        Box("Shelf", new Vector3(-30, 5.5f, 0), new Vector3(4, 1, 4));
        var fogblow = SpawnFogblow();

        Assert.InRange(Until(fogblow, Fogblow.State.Roam, 5), 3.95f, 4.1f);
        Until(fogblow, Fogblow.State.GoToCeiling, 20);
        Assert.True(Vector3.Distance(fogblow.transform.position, HangPoint) < 0.1f);
        // Rising takes about 1.5 s and ends at y = 5, the underside of the ceiling box.
        Assert.InRange(Until(fogblow, Fogblow.State.OnCeiling, 2), 1.45f, 1.6f);
        Assert.False(Gravity(fogblow));
        Assert.Equal(5f, fogblow.transform.position.y, 0.01f);
        // It hangs for about 8 s, then drops straight back onto the hang point and roams again
        // about 3 s later.
        Assert.InRange(Until(fogblow, Fogblow.State.DropFromCeiling, 9), 7.95f, 8.1f);
        Run(0.1f);
        Assert.True(Gravity(fogblow));
        Assert.True(Vector3.Distance(fogblow.transform.position, HangPoint) < 0.1f);
        Assert.InRange(Until(fogblow, Fogblow.State.Roam, 4), 2.85f, 3.1f);
    }

    [Fact]
    public void APointWithNoCeilingTaggedSurfaceAboveIsNotTaken()
    {
        NewLevel();
        Point(30, 0);
        Box("Shelf", new Vector3(30, 5.5f, 0), new Vector3(4, 1, 4));
        var fogblow = SpawnFogblow();

        // With only an untagged shelf above the one point, the Fogblow keeps roaming and never
        // leaves the origin.
        Run(10);
        Assert.Equal(Fogblow.State.Roam, fogblow.CurrentState);
        Assert.Equal(Vector3.zero, fogblow.transform.position);
    }

    [Fact]
    public void ARoamThatTimesOutIdlesThenRoamsAgain()
    {
        CeilingLevel();
        // At 1 m/s it can cover only 20 m of the 30 m to the point in 20 s, so the roam times out
        // first.
        var fogblow = SpawnFogblow(agentSpeed: 1);

        Until(fogblow, Fogblow.State.Roam, 5);
        Assert.InRange(Until(fogblow, Fogblow.State.Idle, 21), 19.9f, 20.1f);
        // Idling lasts about 1.8 s before roaming resumes.
        Assert.InRange(Until(fogblow, Fogblow.State.Roam, 2), 1.75f, 1.9f);
    }

    [Fact]
    public void VisionNoticesThenFollowsAtSpeedThreeAndAttacks()
    {
        // The player stands 5 m away along +z.
        var fogblow = Roaming(new Vector3(0, 0, 5));

        fogblow.OnVision();
        Assert.Equal(Fogblow.State.Notice, fogblow.CurrentState);
        Assert.InRange(Until(fogblow, Fogblow.State.Follow, 1), 0.75f, 0.9f);
        Run(0.1f);
        Assert.Equal(3f, fogblow.Enemy.NavMeshAgent.Agent.speed);
        Until(fogblow, Fogblow.State.Attack, 3);
        // Following runs at speed 3 and attacking at speed 2.
        Assert.Equal(2f, fogblow.Enemy.NavMeshAgent.Agent.speed);
    }

    [Fact]
    public void AStunDuringFollowLeavesItRoamingAtSpeedTwo()
    {
        var fogblow = Roaming(new Vector3(0, 0, 5));
        fogblow.OnVision();
        Until(fogblow, Fogblow.State.Follow, 1);

        // A 0.6 s stun during Follow sends it back to Roam at speed 2.
        fogblow.Enemy.StateStunned.Set(0.6f);
        Until(fogblow, Fogblow.State.Roam, 1);
        Assert.Equal(2f, fogblow.Enemy.NavMeshAgent.Agent.speed);
    }

    [Theory]
    [InlineData(0.2f, "Attack")]
    [InlineData(7.5f, "Follow")]
    [InlineData(8.5f, "Roam")]
    public void NoticePicksByDistance(float distance, string next)
    {
        // The player starts far away and is moved to the given distance one frame into Notice.
        // Notice then picks Attack at 0.2 m, Follow at 7.5 m and Roam at 8.5 m.
        var fogblow = Roaming(new Vector3(40, 0, 40));
        var player = fogblow.Enemy.Vision.onVisionTriggeredPlayer;

        fogblow.OnVision();
        Run(Frame);
        player.transform.position = fogblow.transform.position + new Vector3(0, 0, distance);
        Until(fogblow, Enum.Parse<Fogblow.State>(next), 1);
    }

    [Fact]
    public void TheNoticeCooldownKeepsAnIdleFogblowIdle()
    {
        // At 0.2 m the notice goes to Attack, and the Fogblow is idle within 4 s.
        var fogblow = Roaming(new Vector3(0, 0, 0.2f));

        fogblow.OnVision();
        Until(fogblow, Fogblow.State.Idle, 4);
        // Inside the cooldown, neither a second sighting nor a grab moves it out of Idle.
        fogblow.OnVision();
        // OnGrab reads the grabbing player from this field.
        fogblow.Enemy.Rigidbody.onGrabbedPlayerAvatar = fogblow.Enemy.Vision.onVisionTriggeredPlayer;
        fogblow.OnGrab();
        Assert.Equal(Fogblow.State.Idle, fogblow.CurrentState);
    }

    [Fact]
    public void StunTurnsGravityBackOnAndDeathDespawns()
    {
        CeilingLevel();
        var fogblow = SpawnFogblow();
        Until(fogblow, Fogblow.State.OnCeiling, 20);

        // A stun while hanging restores gravity, and roaming resumes within 1.5 s.
        fogblow.Enemy.StateStunned.Set(1);
        Run(0.1f);
        Assert.Equal(Fogblow.State.Stun, fogblow.CurrentState);
        Assert.True(Gravity(fogblow));
        Until(fogblow, Fogblow.State.Roam, 1.5f);

        // OnDeath despawns the parent at once, with no time advanced.
        fogblow.OnDeath();
        Assert.False(fogblow.Enemy.EnemyParent.Spawned);
    }
}
