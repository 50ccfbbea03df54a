/*
 * Spawns Centipede and Widow enemies in the host's level, advances simulated time and checks their
 * states, facing and stun response. The Centipede test builds two instances and a body segment
 * tied to an attach point, then reads phase timings from RunUntil and headings from the
 * transforms. The Widow test drives its agent toward a target and checks that it turns to face
 * that way.
 */
using UnityEngine;
using Xunit;
using ZenmeTia.AI;
using static ZenmeTia.Tests.Host;

namespace ZenmeTia.Tests;

public class CentipedeWidowTests
{
    /// <summary>
    /// Unity reports euler angles from 0 to 360, so facing +x reads about 90 and facing -x about
    /// 270.
    /// </summary>
    private static float Yaw(Component enemy) => enemy.transform.rotation.eulerAngles.y;

    [Fact]
    public void CentipedeRoamsAndIdlesFacingItsWayWithItsBodyFollowing()
    {
        NewLevel();
        Point(40, 0);
        Point(-140, 0);
        var enemy = Enemy("Centipede", Vector3.zero);
        var centipede = enemy.AddComponent<Centipede>();
        // Held in Despawn so its state machine starts only when Spawn calls OnSpawn.
        centipede.CurrentState = Centipede.State.Despawn;
        var attachPoint = new GameObject("AttachPoint");
        attachPoint.transform.parent = enemy.transform;
        attachPoint.transform.position = new Vector3(0, 0, -1);
        var segment = new GameObject("Segment").AddComponent<CentipedeBodypart>();
        segment.bodyAttachedPoint = attachPoint.transform;
        segment.bodyPartPoint = segment.transform;
        segment.rotationSpeed = 5;
        // A copy of the configured enemy placed at x = -100; its yaw is checked against the
        // opposite heading to the first.
        var other = UnityEngine.Object.Instantiate(enemy, new Vector3(-100, 0, 0), Quaternion.identity).GetComponent<Centipede>();
        Spawn(other.gameObject, other.OnSpawn);
        Spawn(enemy, centipede.OnSpawn);

        // Roaming begins about 4 s after spawn.
        Assert.InRange(RunUntil(() => centipede.CurrentState == Centipede.State.Roam, 5), 3.95f, 4.1f);
        Run(3);
        Assert.InRange(Yaw(centipede), 80, 100);
        Assert.InRange(Yaw(other), 260, 280);
        Assert.True(Vector3.Distance(segment.transform.position, attachPoint.transform.position) < 0.15f);
        // The segment's yaw may trail the head's but must lie between 70 and the head's yaw.
        Assert.InRange(Yaw(segment), 70, Yaw(centipede));
        RunUntil(() => centipede.CurrentState == Centipede.State.Idle, 15);
        Assert.True(Vector3.Distance(centipede.transform.position, new Vector3(40, 0, 0)) < 4.1f);
        // After idling within 4.1 m of the x = 40 point, roaming resumes about 2 s later.
        Assert.InRange(RunUntil(() => centipede.CurrentState == Centipede.State.Roam, 3), 1.95f, 2.1f);

        // A 1 s stun is picked up within one frame, and roaming resumes within 1.5 s.
        centipede.Enemy.StateStunned.Set(1);
        Run(Frame);
        Assert.Equal(Centipede.State.Stun, centipede.CurrentState);
        RunUntil(() => centipede.CurrentState == Centipede.State.Roam, 1.5f);
    }

    [Fact]
    public void WidowFacesItsWayAndIsStunned()
    {
        NewLevel();
        var enemy = Enemy("Widow", Vector3.zero);
        var widow = enemy.AddComponent<Widow>();
        Spawn(enemy, () => { });

        // Sent toward -z, so after 2 s its yaw should be near 180.
        widow.Enemy.NavMeshAgent.SetDestination(new Vector3(0, 0, -20));
        Run(2);
        Assert.InRange(Yaw(widow), 175, 185);

        widow.Enemy.StateStunned.Set(1);
        Run(Frame);
        Assert.Equal(Widow.State.Stun, widow.CurrentState);
    }
}
