/*
 * Drives one Voodoo enemy through frames of Host.Frame seconds. Each test first calls NewLevel,
 * because managers are shared statics, then adds players and spawns a Voodoo. Spawning a Voodoo
 * means building its inactive object, wiring its animation controller and private fields by
 * reflection, then activating it and calling OnSpawn. Run and RunUntil then step the engine while
 * the tests read states, animator triggers, sound play counts and the overrides the Voodoo writes
 * on the player controller, camera and post-processing. Dolls are inactive prefab objects with a
 * VoodooKiller; only a registered one gets placed in the level.
 */
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using ZenmeTia.AI;
using static ZenmeTia.Tests.Host;

namespace ZenmeTia.Tests;

public class VoodooTests
{
    private static readonly Vector3 Origin = new(0, 0, 0);

    /// <summary>The Voodoo's object as its prefab holds it, and one level point far off for its doll.</summary>
    private static Voodoo NewVoodoo(GameObject doll)
    {
        // The single far level point: the placement test expects the doll within 3.5 units of (60,
        // 0, 60) even when a nearer point exists.
        Point(60, 60);
        var enemy = Enemy("Voodoo", Origin);
        var anim = enemy.AddComponent<VoodooAnimationController>();
        anim.animator = enemy.AddComponent<Animator>();
        anim.animator2 = enemy.AddComponent<Animator>();
        anim.ambientAudio = enemy.AddComponent<AudioSource>();
        anim.rageAmbientAudio = enemy.AddComponent<AudioSource>();
        // Started silent so the despawn test can watch ambient volume rise to 1 after spawn and
        // fall back to 0.
        anim.ambientAudio.volume = anim.rageAmbientAudio.volume = 0;
        anim.deathParticles = new[] { enemy.AddComponent<ParticleSystem>() };
        var voodoo = enemy.AddComponent<Voodoo>();
        anim.Controller = voodoo;
        voodoo.VoodooAnim = anim;
        voodoo.EnemyRigidbody = enemy.GetComponent<EnemyRigidbody>();
        voodoo.headRage = enemy.AddComponent<ParticleSystem>();
        // The doll prefab is looked up at spawn; an unregistered one is logged as not found and no
        // copy is placed.
        voodoo.dollValuable = doll;
        var face = new GameObject("Face");
        face.transform.parent = enemy.transform;
        face.transform.position = new Vector3(0, 0.2f, 0);
        // These fields are non-public, so they are set by reflection; head and face share one
        // transform 0.2 above the feet.
        Set(voodoo, "headRotation", face.transform);
        Set(voodoo, "faceLookAt", face.transform);
        Set(voodoo, "_MeshRenderer", new[] { enemy.AddComponent<MeshRenderer>() });
        Set(voodoo, "_TeleportOut", new[] { enemy.AddComponent<ParticleSystem>() });
        return voodoo;
    }

    private static Voodoo SpawnVoodoo(GameObject doll = null)
    {
        // Without a doll argument the Voodoo gets an unregistered doll, so no doll copy enters the
        // scene.
        var voodoo = NewVoodoo(doll ?? Doll("UnregisteredDoll"));
        Spawn(voodoo.gameObject, voodoo.OnSpawn);
        return voodoo;
    }

    /// <summary>The doll's prefab: inactive, standing for an asset outside the scene.</summary>
    private static GameObject Doll(string name)
    {
        var doll = new GameObject(name);
        // Kept inactive like an asset, so the FindObjectsOfType checks count only the copy placed
        // in the level.
        doll.SetActive(false);
        var head = new GameObject("Head");
        head.transform.parent = doll.transform;
        var killer = doll.AddComponent<VoodooKiller>();
        killer.headContainer = head.transform;
        killer.PhysGrabObject = doll.AddComponent<PhysGrabObject>();
        killer.photonView = doll.AddComponent<PhotonView>();
        killer.headRenderer = head.AddComponent<MeshRenderer>();
        killer.bodyRenderer = doll.AddComponent<MeshRenderer>();
        // Both start hidden; the reveal RPC is expected to turn them on.
        killer.headRenderer.enabled = killer.bodyRenderer.enabled = false;
        // Kept so the placement test can check that the placed doll's head renderer uses headMat.
        killer.headMat = new Material();
        killer.bodyMat = new Material();
        killer.ambient = doll.AddComponent<AudioSource>();
        killer.revealParticles = new[] { doll.AddComponent<ParticleSystem>() };
        return doll;
    }

    private static GameObject RegisteredDoll()
    {
        var doll = Doll("VoodooDoll");
        // Registered in the Wizard pool, which is what lets OnSpawn find and place it.
        Valuables.RegisterValuable(doll, new() { "Valuables - Wizard" });
        return doll;
    }

    /// <summary>Runs until the Voodoo stands, then until its next step begins.</summary>
    private static void NextStep(Voodoo voodoo)
    {
        // Moving means an agent speed above 0.01; each RunUntil throws if its phase does not come
        // within 5 seconds.
        bool Moving() => voodoo.Enemy.NavMeshAgent.AgentVelocity.magnitude > 0.01f;
        RunUntil(() => !Moving(), 5);
        RunUntil(Moving, 5);
    }

    [Fact]
    public void FollowStepsTowardTheLocalPlayerThenStands()
    {
        NewLevel();
        // Three levels completed; the step-delay theory below covers how this count sets
        // stepDelay.
        RunManager.instance.levelsCompleted = 3;
        var player = Player("Local", new Vector3(10, 0, 0), local: true);
        var voodoo = SpawnVoodoo();

        // The timing is pinned from the start of a step: one second in, x lies between 1.2 and
        // 1.45 and the Voodoo already stands; it still stands at 1.85 s and moves again by 2.15 s.
        NextStep(voodoo);
        Run(1);
        Assert.Same(player, voodoo._playerTarget);
        Assert.Contains("Step", voodoo.VoodooAnim.animator.triggers);
        var x = voodoo.transform.position.x;
        Assert.InRange(x, 1.2f, 1.45f);
        Run(0.85f);
        Assert.Equal(x, voodoo.transform.position.x);
        Run(0.3f);
        Assert.True(voodoo.transform.position.x > x);

        // With a rage timer running, the Voodoo must still be moving between 0.6 and 0.75 seconds
        // into its next step.
        voodoo._rageTimer = 30;
        NextStep(voodoo);
        Run(0.6f);
        x = voodoo.transform.position.x;
        Run(0.15f);
        Assert.True(voodoo.transform.position.x > x);
    }

    /// <summary>
    /// Each row pairs levelsCompleted with the stepDelay expected as soon as SpawnVoodoo returns,
    /// so the delay is fixed at spawn.
    /// </summary>
    [Theory]
    [InlineData(0, 3f)]
    [InlineData(1, 2.5f)]
    [InlineData(5, 2f)]
    [InlineData(11, 1.5f)]
    [InlineData(12, 1f)]
    public void StepDelayShrinksWithLevelsCompleted(int levels, float delay)
    {
        NewLevel();
        RunManager.instance.levelsCompleted = levels;
        Player("Local", new Vector3(10, 0, 0), local: true);

        Assert.Equal(delay, SpawnVoodoo().stepDelay);
    }

    [Fact]
    public void MultiplayerTargetsALivingPlayerAndMovesOnWhenItDies()
    {
        NewLevel(multiplayer: true);
        var local = Player("Local", new Vector3(10, 0, 0), local: true);
        var other = Player("Other", new Vector3(-10, 0, 0));
        // The local player is dead from the start, so the first target must be the other player;
        // swapping deaths must move the target within 0.1 s.
        local.deadSet = true;
        var voodoo = SpawnVoodoo();

        Run(0.1f);
        Assert.Same(other, voodoo._playerTarget);

        local.deadSet = false;
        other.deadSet = true;
        Run(0.1f);
        Assert.Same(local, voodoo._playerTarget);
    }

    [Fact]
    public void AttackKillsTheTargetWithAJumpScareThenFollowsAgain()
    {
        NewLevel();
        // Half a unit away, close enough that the Attack state begins within one second.
        var player = Player("Local", new Vector3(0.5f, 0, 0), local: true);
        var voodoo = SpawnVoodoo();
        var anim = voodoo.VoodooAnim;

        RunUntil(() => voodoo.CurrentState == Voodoo.State.Attack, 1);
        Run(0.1f);
        Assert.Contains("Attack", anim.animator.triggers);
        Assert.Contains("Attack", anim.animator2.triggers);
        Assert.Equal(1, anim.attackCreakSound.plays);
        Assert.Equal(1, anim.voodooKillSound.plays);
        Assert.Equal(5f, player.pupilSizeOverride);
        Assert.Equal(0.5f, PlayerController.instance.overrideSpeedMultiplier);
        Assert.Equal(0.1f, PlayerController.instance.overrideTimeScale);
        Assert.Same(voodoo.gameObject, CameraAim.Instance.aimTargetObject);
        Assert.Equal(60f, CameraZoom.Instance.zoomOverride);
        Assert.Equal(0.6f, PostProcessing.Instance.vignetteOverrideIntensity);

        // Called directly, as an animation event would; the player dies at once, yet Follow only
        // returns 4.8 to 5 seconds later.
        anim.EliminateTarget();
        Assert.True(player.deadSet);
        Assert.Equal(Voodoo.State.Attack, voodoo.CurrentState);
        Assert.InRange(RunUntil(() => voodoo.CurrentState == Voodoo.State.Follow, 6), 4.8f, 5f);
    }

    [Fact]
    public void LookUnderACrawlingPlayerAttacksInFrontThenStopsAndFollows()
    {
        NewLevel();
        // A crawling player 1.5 units away leads to LookUnderIntro instead of an attack.
        var player = Player("Local", new Vector3(1.5f, 0, 0), local: true);
        player.isCrawling = true;
        var voodoo = SpawnVoodoo();
        var anim = voodoo.VoodooAnim;

        RunUntil(() => voodoo.CurrentState == Voodoo.State.LookUnderIntro, 4);
        Run(0.1f);
        Assert.Contains("LookUnder", anim.animator.triggers);
        Assert.True(anim.animator.GetBool("isLookingUnder"));
        RunUntil(() => voodoo.CurrentState == Voodoo.State.LookUnder, 2);
        Run(1.5f);
        Assert.Equal(Voodoo.State.LookUnder, voodoo.CurrentState);
        // A cleared target must be picked up again within a single frame while looking under.
        voodoo._playerTarget = null;
        Run(Frame);
        Assert.Same(player, voodoo._playerTarget);

        // One unit along the Voodoo's forward puts the crawler in front, which triggers the
        // look-under attack on animator2 only.
        player.transform.position = voodoo.transform.position + voodoo.transform.forward;
        RunUntil(() => voodoo.CurrentState == Voodoo.State.LookUnderAttack, 1);
        Run(0.1f);
        Assert.Contains("Attack", anim.animator2.triggers);
        Assert.DoesNotContain("Attack", anim.animator.triggers);

        // Standing up ends the look-under: LookUnderStop within 5 s clears isLookingUnder, then
        // Follow follows within 1 s.
        player.isCrawling = false;
        RunUntil(() => voodoo.CurrentState == Voodoo.State.LookUnderStop, 5);
        Run(0.1f);
        Assert.False(anim.animator.GetBool("isLookingUnder"));
        RunUntil(() => voodoo.CurrentState == Voodoo.State.Follow, 1);
    }

    [Fact]
    public void LookUnderWalksToACrawlerThatStoppedInFrontOfAStandingVoodoo()
    {
        NewLevel();
        var player = Player("Local", new Vector3(10, 0, 0), local: true);
        var voodoo = SpawnVoodoo();
        Run(1);

        player.isCrawling = true;
        // After a second of following a player at +x, the Voodoo faces +x, so 0.9 along x is in
        // front of it.
        player.transform.position = voodoo.transform.position + new Vector3(0.9f, 0, 0);
        RunUntil(() => voodoo.CurrentState == Voodoo.State.LookUnderIntro, 2);
    }

    [Fact]
    public void StunIsUndoneAndHurtKeepsHealthAt666()
    {
        NewLevel();
        Player("Local", new Vector3(10, 0, 0), local: true);
        var voodoo = SpawnVoodoo();
        var enemy = voodoo.Enemy;
        Run(0.5f);

        // OnStun undoes a fresh stun at once: the timer goes to zero and the state stays Follow.
        enemy.StateStunned.Set(3);
        voodoo.OnStun();
        Assert.False(enemy.Stunned);
        Assert.Equal(0f, enemy.StateStunned.stunTimer);
        Assert.Equal(Voodoo.State.Follow, voodoo.CurrentState);

        // Here OnStun is not called by the test, yet within 0.1 s of frames the stun is cleared
        // all the same.
        enemy.StateStunned.Set(3);
        Run(0.1f);
        Assert.False(enemy.IsStunned());
        Assert.False(enemy.StateStunned.active);
        Assert.Equal(Voodoo.State.Follow, voodoo.CurrentState);

        // Any damage is undone: OnHurt puts health back to 666.
        enemy.Health.healthCurrent = 10;
        voodoo.OnHurt();
        Assert.Equal(666, enemy.Health.healthCurrent);
    }

    [Fact]
    public void GrabMakesTheGrabberTheTargetShownOnlyOnItsClient()
    {
        NewLevel();
        var local = Player("Local", new Vector3(10, 0, 0), local: true);
        var other = Player("Other", new Vector3(-10, 0, 0));
        var voodoo = SpawnVoodoo();
        var renderer = Get<MeshRenderer[]>(voodoo, "_MeshRenderer")[0];
        var teleport = Get<ParticleSystem[]>(voodoo, "_TeleportOut")[0];
        Run(0.1f);

        // A grab by the non-local player makes it the target and hides the Voodoo with
        // teleport-out particles; the switch sound stays silent because that player is not the
        // local one.
        voodoo.EnemyRigidbody.onGrabbedPlayerAvatar = other;
        voodoo.OnGrab();
        Assert.Same(other, voodoo._playerTarget);
        Assert.False(renderer.enabled);
        Assert.True(teleport.isPlaying);
        Assert.Equal(0, voodoo.VoodooAnim.voodooSwitchSound.plays);

        voodoo.EnemyRigidbody.onGrabbedPlayerAvatar = local;
        // A second grab 5.5 s later is ignored, while one at 6.1 s switches the target, so the
        // switch cooldown ends between those two times.
        Run(5.5f);
        voodoo.OnGrab();
        Assert.Same(other, voodoo._playerTarget);
        Run(0.6f);
        voodoo.OnGrab();
        Assert.Same(local, voodoo._playerTarget);
        Assert.True(renderer.enabled);
        Assert.Equal(1, voodoo.VoodooAnim.voodooSwitchSound.plays);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SpawnPlacesTheMurderDollFarFromThePlayer(bool multiplayer)
    {
        NewLevel(multiplayer);
        Player("Local", new Vector3(3, 0, 0), local: true);
        // An extra point just two units from the player; the doll must still go to the far point,
        // in both single-player and multiplayer.
        Point(5, 0);
        SpawnVoodoo(RegisteredDoll());
        Run(0.1f);

        var doll = Assert.Single(UnityEngine.Object.FindObjectsOfType<VoodooKiller>());
        Assert.True(Vector3.Distance(doll.transform.position, new Vector3(60, 0, 60)) < 3.5f);
        Assert.True(doll.murderdoll);
        Assert.Same(doll.headMat, doll.headRenderer.material);
    }

    [Fact]
    public void AnUnregisteredDollIsNotPlaced()
    {
        NewLevel();
        Player("Local", new Vector3(10, 0, 0), local: true);
        // Logged wraps the spawn so the lookup's message can be read back.
        var log = Logged(() => SpawnVoodoo());

        Assert.Contains("doll valuable not found", log);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<VoodooKiller>());
    }

    [Fact]
    public void DespawnPlaysDeathAndKillEnemyDespawnsTheParent()
    {
        NewLevel();
        Player("Local", new Vector3(10, 0, 0), local: true);
        var voodoo = SpawnVoodoo();
        var anim = voodoo.VoodooAnim;
        // After 1.5 s the fade-in has brought ambient volume to full.
        Run(1.5f);
        Assert.True(anim.ambientAudio.volume >= 1f);

        voodoo.UpdateState(Voodoo.State.Despawn);
        Run(1.5f);
        Assert.Contains("Death", anim.animator.triggers);
        Assert.True(anim.ambientAudio.volume <= 0);

        // Called directly, as the death animation's event would; it plays the particles, sets
        // health to -666 and marks the parent as no longer spawned.
        anim.KillEnemy();
        Assert.True(anim.deathParticles[0].isPlaying);
        Assert.Equal(-666, voodoo.Enemy.Health.healthCurrent);
        Assert.False(voodoo.Enemy.EnemyParent.Spawned);
    }

    [Fact]
    public void RageShowsForTheTargetUntilTheTimerRunsOut()
    {
        NewLevel();
        Player("Local", new Vector3(10, 0, 0), local: true);
        var voodoo = SpawnVoodoo();
        var anim = voodoo.VoodooAnim;
        Run(0.1f);

        // A one-second rage: at 0.5 s the rage effects show without EndRage, and by 1.1 s EndRage
        // has fired and raging is over.
        voodoo._rageTimer = 1;
        voodoo.DoRageImpulse();
        Run(0.5f);
        Assert.Contains("StartRage", anim.animator2.triggers);
        Assert.True(anim.rageAmbientAudio.volume > 0.4f);
        Assert.Equal(Color.red, PostProcessing.Instance.vignetteOverrideColor);
        Assert.DoesNotContain("EndRage", anim.animator2.triggers);

        Run(0.6f);
        Assert.Contains("EndRage", anim.animator2.triggers);
        Assert.False(voodoo._isRaging);

        // A second raging Voodoo takes over the vignette, so the latest rage owns it.
        var second = SpawnVoodoo();
        second._rageTimer = 1;
        second.DoRageImpulse();
        Run(0.2f);
        Assert.Same(second.gameObject, PostProcessing.Instance.vignetteOverrideObject);
    }

    [Fact]
    public void MurderDollSendsARagingVoodooAfterItsFirstTargetAndCanKillIt()
    {
        NewLevel();
        var player = Player("Local", new Vector3(3, 0, 0), local: true);
        var voodoo = SpawnVoodoo(RegisteredDoll());
        Run(0.1f);
        var doll = UnityEngine.Object.FindObjectsOfType<VoodooKiller>().Single();
        // Saved so the test can see the doll's head turn once the doll is grabbed.
        var head = doll.headContainer.localRotation;

        doll.PhysGrabObject.grabbed = true;
        // Grabbed by the local player through its PhysGrabber, which makes that player the rage's
        // target.
        doll.PhysGrabObject.playerGrabbing.Add(player.GetComponent<PhysGrabber>());
        Run(0.1f);
        Assert.True(voodoo._isRaging);
        // Read 0.1 s after the grab, a value between 24.8 and 25 fits a 25 s rage counting down
        // from the grab.
        Assert.InRange(voodoo._rageTimer, 24.8f, 25f);
        Assert.True(voodoo.headRage.isPlaying);
        Assert.Equal(1, voodoo.VoodooAnim.voodooDistantAggro.plays);
        Assert.NotEqual(head, doll.headContainer.localRotation);

        // Holding the doll nine more seconds must not replay the distant aggro sound.
        Run(9);
        Assert.Equal(1, voodoo.VoodooAnim.voodooDistantAggro.plays);

        doll.KillRandomVoodoo();
        Assert.Equal(Voodoo.State.Despawn, voodoo.CurrentState);

        // The reveal shows both renderers and plays the particles and reveal sound while stopping
        // the ambient loop.
        doll.photonView.RPC("RevealDollRPC", RpcTarget.All);
        Assert.True(doll.headRenderer.enabled && doll.bodyRenderer.enabled);
        Assert.True(doll.revealParticles[0].isPlaying);
        Assert.False(doll.ambient.isPlaying);
        Assert.Equal(1, doll.revealSound.plays);
    }

    [Fact]
    public void KillRandomVoodooDoesNothingForADollThatIsNotAMurderDoll()
    {
        NewLevel();
        Player("Local", new Vector3(10, 0, 0), local: true);
        var voodoo = SpawnVoodoo();
        Run(0.1f);
        // An instantiated doll that was never placed at spawn is not a murder doll, so killing
        // through it must leave the Voodoo out of Despawn.
        var doll = UnityEngine.Object.Instantiate(Doll("PlainDoll"), Origin, Quaternion.identity).GetComponent<VoodooKiller>();

        doll.KillRandomVoodoo();
        Run(0.1f);
        Assert.NotEqual(Voodoo.State.Despawn, voodoo.CurrentState);
    }
}
