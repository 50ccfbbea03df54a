/*
 * Checks the Gusher's cycle of Wander, StartListen, Listen and EndListen, plus hearing counts,
 * attacks, flight, hurt flashes, stun, death and its animation controller. GusherPrefab builds an
 * enemy with the controller and the Gusher wired to each other. It adds stub particle systems and
 * a renderer with two materials, and writes the private fields through the host's Set. Spawned
 * instantiates copies and spawns them at the origin. Until returns the seconds RunUntil reports,
 * with a 60 s default limit. Hear clears the animator's recorded triggers before each noise, so an
 * assertion sees only the triggers from that noise.
 */
using UnityEngine;
using Xunit;
using ZenmeTia.AI;
using static ZenmeTia.Tests.Host;

namespace ZenmeTia.Tests;

public class GusherTests
{
    /// <summary>
    /// Property ID of the overlay float that the hurt flash sets on each material.
    /// </summary>
    private static readonly int Overlay = Shader.PropertyToID("_ColorOverlayAmount");

    private static Gusher SpawnGusher(bool terminator = false) => Spawned(GusherPrefab(terminator));

    /// <summary>The host spawns a copy of the prefab at the origin.</summary>
    private static Gusher Spawned(GameObject prefab)
    {
        var gusher = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Gusher>();
        Spawn(gusher.gameObject, gusher.OnSpawn);
        return gusher;
    }

    /// <summary>
    /// A Gusher's prefab, with level points 15 m (to wander to) and 60 m away (to flee to) from the origin. It holds
    /// the Gusher in Despawn, as a pooled enemy waits before the host spawns it.
    /// </summary>
    private static GameObject GusherPrefab(bool terminator = false)
    {
        // The terminator variant's wander point is 10 m away; the 60 m flee point is the same for
        // both.
        Point(terminator ? 10 : 15, 0);
        Point(60, 0);
        var enemy = Enemy("Gusher", Vector3.zero);
        var anim = enemy.AddComponent<GusherAnimationController>();
        anim.animator = enemy.AddComponent<Animator>();
        anim.pukeParticles = new[] { enemy.AddComponent<ParticleSystem>() };
        anim.pukeSplashParticles = new[] { enemy.AddComponent<ParticleSystem>() };
        anim.pukeEndParticles = new[] { enemy.AddComponent<ParticleSystem>() };
        anim.Deathparticles = new[] { enemy.AddComponent<ParticleSystem>() };
        var gusher = enemy.AddComponent<Gusher>();
        // The controller and the Gusher each hold the other, so states turn into animator triggers
        // and animation calls reach the Gusher.
        anim.Controller = gusher;
        gusher.GusherAnim = anim;
        gusher.Terminator = terminator;
        gusher.feetTransform = enemy.transform;
        gusher.CurrentState = Gusher.State.Despawn;
        var listenPoint = new GameObject("ListenPoint");
        listenPoint.transform.parent = enemy.transform;
        // A child transform written into the private listen point field.
        Set(gusher, "_listenPoint", listenPoint.transform);
        var renderer = enemy.AddComponent<MeshRenderer>();
        // Two materials, so the tests can check that the flash resets on each of them.
        renderer.materials = new[] { new Material(), new Material() };
        Set(gusher, "_MeshRenderer", new[] { renderer });
        return enemy;
    }

    private static float Speed(Gusher gusher) => gusher.Enemy.NavMeshAgent.Agent.speed;

    private static float Until(Gusher gusher, Gusher.State state, float maxSeconds = 60) =>
        RunUntil(() => gusher.CurrentState == state, maxSeconds);

    private static void Hear(Gusher gusher, float distance)
    {
        gusher.GusherAnim.animator.triggers.Clear();
        // The noise is placed the given number of metres along +x from the Gusher's current
        // position.
        gusher.Enemy.StateInvestigate.onInvestigateTriggeredPosition = gusher.transform.position + new Vector3(distance, 0, 0);
        gusher.OnInvestigate();
        // One frame lets the Gusher react before the caller checks the triggers.
        Run(Frame);
    }

    [Fact]
    public void CycleSpawnsWandersListensAndWandersAgain()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher();
        var animator = gusher.GusherAnim.animator;

        // Wandering begins about 2 s after spawn, with the agent at 0.05 to 0.1 speed just after
        // it starts.
        Assert.InRange(Until(gusher, Gusher.State.Wander, 3), 1.95f, 2.05f);
        Run(0.1f);
        Assert.Contains("roam", animator.triggers);
        Assert.InRange(Speed(gusher), 0.05f, 0.1f);
        Until(gusher, Gusher.State.StartListen, 15);
        // By arrival the speed is above 2.5, and the Gusher stops within 3.1 m of the 15 m point.
        Assert.True(Speed(gusher) > 2.5f);
        Assert.InRange(Vector3.Distance(gusher.transform.position, new Vector3(15, 0, 0)), 0, 3.1f);
        Run(0.1f);
        Assert.True(animator.GetBool("isListening"));
        // StartListen lasts just under 1 s before Listen.
        Assert.InRange(Until(gusher, Gusher.State.Listen, 2), 0.85f, 1f);
        // Listening lasts between 19.9 and 33.05 s, and EndListen lasts about 1 s before the next
        // wander.
        Assert.InRange(Until(gusher, Gusher.State.EndListen), 19.9f, 33.05f);
        Assert.InRange(Until(gusher, Gusher.State.Wander, 2), 0.95f, 1.05f);
    }

    [Fact]
    public void ForcedLeaveSendsEndListenToFlee()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher();
        Until(gusher, Gusher.State.EndListen);

        // Raising forceLeave on the director turns EndListen into Flee within 2 s.
        EnemyDirector.instance.forceLeave = true;
        Until(gusher, Gusher.State.Flee, 2);
    }

    [Fact]
    public void HearingCountsNearNoisesThenAttacksAndFlees()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher();
        var animator = gusher.GusherAnim.animator;
        Until(gusher, Gusher.State.Listen);

        // A noise at 14.01 m is not heard, while one at 13 m is, so the hearing range ends between
        // the two.
        Hear(gusher, 14.01f);
        Assert.DoesNotContain("hear", animator.triggers);
        for (var noise = 0; noise < 4; noise++)
        {
            Hear(gusher, 13);
            Assert.Contains("hear", animator.triggers);
            // An immediate second noise triggers no "hear". After the 2 s pause the next one does,
            // so each loop pass counts one noise.
            Hear(gusher, 1);
            Assert.DoesNotContain("hear", animator.triggers);
            Run(2);
        }
        Assert.Equal(Gusher.State.Listen, gusher.CurrentState);

        // Four counted noises leave it listening; the fifth sends it to Attack with an "attack"
        // trigger.
        Hear(gusher, 1);
        Run(0.1f);
        Assert.Equal(Gusher.State.Attack, gusher.CurrentState);
        Assert.Contains("attack", animator.triggers);
        // The attack lasts about 4.8 to 5 s before Flee. Flight runs at speed 24 and ends at the
        // 60 m point in StartListen.
        Assert.InRange(Until(gusher, Gusher.State.Flee, 6), 4.8f, 5f);
        Run(0.1f);
        Assert.Equal(24f, Speed(gusher));
        Until(gusher, Gusher.State.StartListen, 6);
        Assert.True(Vector3.Distance(gusher.transform.position, new Vector3(60, 0, 0)) < 0.1f);
    }

    [Fact]
    public void TerminatorWandersFastListensShortAndAttacksOnTheThirdNoise()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher(terminator: true);

        Until(gusher, Gusher.State.Wander, 3);
        Run(0.1f);
        // The terminator wanders at speed 12, with the animator at speed 6.
        Assert.Equal(12f, Speed(gusher));
        Assert.Equal(6f, gusher.GusherAnim.animator.speed);
        Until(gusher, Gusher.State.Listen, 5);
        Assert.InRange(Vector3.Distance(gusher.transform.position, new Vector3(10, 0, 0)), 0, 3.1f);
        // Two noises 1 s apart are both heard. The third sends it straight to Attack, without time
        // being advanced.
        for (var noise = 0; noise < 2; noise++)
        {
            Hear(gusher, 1);
            Assert.Contains("hear", gusher.GusherAnim.animator.triggers);
            Run(1);
        }
        Hear(gusher, 1);
        Assert.Equal(Gusher.State.Attack, gusher.CurrentState);

        Until(gusher, Gusher.State.Listen, 20);
        // The terminator listens for 6.9 to 12.05 s, shorter than the normal Gusher's window.
        Assert.InRange(Until(gusher, Gusher.State.EndListen, 13), 6.9f, 12.05f);
    }

    [Fact]
    public void GrabWhileListeningAttacks()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher();
        Until(gusher, Gusher.State.Listen);

        // A grab while listening starts an attack, just as counted noises do.
        gusher.OnGrab();
        Run(0.1f);
        Assert.Equal(Gusher.State.Attack, gusher.CurrentState);
        Assert.Contains("attack", gusher.GusherAnim.animator.triggers);
    }

    [Fact]
    public void EveryHitFlashesAndTheThirdCountedHitAttacksANearPlayer()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var prefab = GusherPrefab();
        // Two copies of one prefab, so the test can check that one copy's flash leaves the other's
        // material alone.
        var gusher = Spawned(prefab);
        var other = Spawned(prefab);
        var materials = Get<MeshRenderer[]>(gusher, "_MeshRenderer")[0].materials;
        var material = materials[0];

        gusher.OnHurt();
        Run(Frame);
        // One frame after a hit the overlay is above 0.9; within 0.5 s both materials are back to
        // 0.
        Assert.True(material.GetFloat(Overlay) > 0.9f);
        Assert.Equal(0f, Get<MeshRenderer[]>(other, "_MeshRenderer")[0].materials[0].GetFloat(Overlay));
        Run(0.5f);
        Assert.Equal(0f, material.GetFloat(Overlay));
        Assert.Equal(0f, materials[1].GetFloat(Overlay));

        Until(gusher, Gusher.State.Listen);
        // While listening with a player 7 m away, the first two hits change nothing and the third
        // starts an attack.
        gusher.OnHurt();
        gusher.OnHurt();
        Assert.Equal(Gusher.State.Listen, gusher.CurrentState);
        gusher.OnHurt();
        Assert.Equal(Gusher.State.Attack, gusher.CurrentState);
    }

    [Fact]
    public void HitsWithNoPlayerNearSendItWanderingAndHitsInTheSpawnGraceDoNotCount()
    {
        NewLevel();
        // The player is 40 m away, so no player counts as near.
        Player("Local", new Vector3(-40, 0, 0), local: true);
        var gusher = SpawnGusher(terminator: true);

        var listening = Until(gusher, Gusher.State.Listen, 8);
        Assert.True(listening < 6);
        // The Gusher is listening within 6 s of spawn, and three hits there are ignored because
        // they fall inside the spawn grace.
        for (var hit = 0; hit < 3; hit++)
            gusher.OnHurt();
        Assert.Equal(Gusher.State.Listen, gusher.CurrentState);

        // Brings the total time since spawn to 8.1 s, past the grace. Three hits with no player
        // near now send it to Wander.
        Run(8.1f - listening);
        gusher.OnHurt();
        gusher.OnHurt();
        Assert.Equal(Gusher.State.Listen, gusher.CurrentState);
        gusher.OnHurt();
        Assert.Equal(Gusher.State.Wander, gusher.CurrentState);
    }

    [Fact]
    public void StunEndsThePukeThenAttacksANearPlayerOnceTheGraceIsOver()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher();
        var anim = gusher.GusherAnim;
        // A puke is started so the test can check that the stun ends it. The stun stops the puke
        // particles, plays the end particles and sets a "stun" trigger.
        anim.StartPukePart();

        gusher.Enemy.StateStunned.Set(1);
        Run(0.1f);
        Assert.Equal(Gusher.State.Stun, gusher.CurrentState);
        Assert.Contains("stun", anim.animator.triggers);
        Assert.True(anim.pukeEndParticles[0].isPlaying);
        Assert.False(anim.pukeParticles[0].isPlaying);
        Until(gusher, Gusher.State.Wander, 1.5f);

        // After 8 s more the grace is over, so a stun with a player near leads to Attack.
        Run(8);
        gusher.Enemy.StateStunned.Set(1);
        Until(gusher, Gusher.State.Attack, 1.5f);

        Until(gusher, Gusher.State.Flee, 6);
        Run(0.1f);
        var position = gusher.transform.position;
        // A 0.5 s stun during flight leaves the position unchanged for 0.4 s.
        gusher.Enemy.StateStunned.Set(0.5f);
        Run(0.4f);
        Assert.Equal(position, gusher.transform.position);
    }

    [Fact]
    public void DeathDespawnsTheParentAndTheParentsDespawnStateDespawnsIt()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher();
        var anim = gusher.GusherAnim;
        Run(0.1f);

        // Despawning the parent enemy's state puts the Gusher in Despawn, with a "despawn"
        // trigger.
        gusher.Enemy.CurrentState = EnemyState.Despawn;
        Run(0.1f);
        Assert.Equal(Gusher.State.Despawn, gusher.CurrentState);
        Assert.Contains("despawn", anim.animator.triggers);

        // Death plays the death particles and the death sound once, and despawns the parent.
        gusher.OnDeath();
        Assert.True(anim.Deathparticles[0].isPlaying);
        Assert.Equal(1, Get<Sound>(anim, "deathSounds").plays);
        Assert.False(gusher.Enemy.EnemyParent.Spawned);
    }

    [Fact]
    public void AnimationControllerTurnsFlagsIntoTriggersAndClipsIntoSoundsAndParticles()
    {
        NewLevel();
        Player("Local", new Vector3(5, 0, 5), local: true);
        var gusher = SpawnGusher();
        var anim = gusher.GusherAnim;
        // The animator starts in "New State". While wandering, its speed follows the Gusher's
        // _animSpeed and is above 1.
        Assert.Equal("New State", anim.animator.playing);
        Until(gusher, Gusher.State.Wander, 3);
        Run(2);
        Assert.Equal(gusher._animSpeed, anim.animator.speed);
        Assert.True(anim.animator.speed > 1);

        // The controller consumes the impulse flags within one frame. It sets the matching
        // triggers, clears the flags and copies _isListening into the animator bool.
        gusher._deathImpulse = gusher._hearImpulse = gusher._isListening = true;
        Run(Frame);
        Assert.Contains("death", anim.animator.triggers);
        Assert.Contains("hear", anim.animator.triggers);
        Assert.False(gusher._deathImpulse || gusher._hearImpulse);
        Assert.True(anim.animator.GetBool("isListening"));

        anim.PlayRoamSound();
        anim.PlayHearSound();
        anim.PlayAttackSound();
        anim.PlayHurtSound();
        anim.StartRandomPukePart();
        // The attack call plays both the attack and the global attack sounds; every sound is
        // played exactly once.
        foreach (var sound in new[] { "roamSounds", "hearSounds", "attackSounds", "attackGlobalSounds", "hurtSounds" })
            Assert.Equal(1, Get<Sound>(anim, sound).plays);
        // A random puke part plays both the puke and the splash particles.
        Assert.True(anim.pukeParticles[0].isPlaying && anim.pukeSplashParticles[0].isPlaying);

        // SetDespawn despawns the parent directly.
        anim.SetDespawn();
        Assert.False(gusher.Enemy.EnemyParent.Spawned);
    }
}
