// Stand-in for the host game's own types (global namespace). The host game is not rebuilt: these are the parts the
// plug-in's code reaches, each doing its small real work (level points chosen by distance, the spring turning toward
// its target, health falling, a stun running out and holding the agent, the vignette override running out) or keeping
// its last values in fields where the host would only show an effect. The managers' instances are plain objects the host
// (a test) may replace; PostProcessing's is a scene object, so the frame step runs it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyState
{
    Roaming,
    Despawn
}

/// <summary>Finds its parts on its own object.</summary>
public class Enemy : MonoBehaviour
{
    public bool Stunned;
    public EnemyState CurrentState;

    public EnemyNavMeshAgent NavMeshAgent => GetComponent<EnemyNavMeshAgent>();
    public EnemyRigidbody Rigidbody => GetComponent<EnemyRigidbody>();
    public EnemyParent EnemyParent => GetComponent<EnemyParent>();
    public EnemyVision Vision => GetComponent<EnemyVision>();
    public EnemyHealth Health => GetComponent<EnemyHealth>();
    public EnemyStateStunned StateStunned => GetComponent<EnemyStateStunned>();
    public EnemyStateInvestigate StateInvestigate => GetComponent<EnemyStateInvestigate>();
    public Transform CenterTransform => transform;

    public bool IsStunned() => Stunned;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned;
    public GameObject EnableObject;
    public Enemy Enemy;

    public void Despawn()
    {
        Spawned = false;
        EnableObject.SetActive(false);
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent => GetComponent<NavMeshAgent>();
    public Vector3 AgentVelocity => Agent.velocity;

    public void SetDestination(Vector3 destination) => Agent.SetDestination(destination);

    public void Warp(Vector3 position) => Agent.Warp(position);

    public void ResetPath() => Agent.ResetPath();
}

public class EnemyRigidbody : MonoBehaviour
{
    public PlayerAvatar onGrabbedPlayerAvatar;
    public float notMovingTimer;
    private Vector3 lastPosition;

    public Rigidbody rb => GetComponent<Rigidbody>();

    /// <summary>Counts the time the body has stood still (moved slower than 0.1 per second).</summary>
    private void Update()
    {
        notMovingTimer = Vector3.Distance(transform.position, lastPosition) < 0.1f * Time.deltaTime ? notMovingTimer + Time.deltaTime : 0f;
        lastPosition = transform.position;
    }
}

public class EnemyVision : MonoBehaviour
{
    public PlayerAvatar onVisionTriggeredPlayer;
    public float standOverrideTimer;

    public void StandOverride(float time) => standOverrideTimer = time;
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent;
}

/// <summary>Set(time) stuns the enemy; the stun runs out after that time. While it is active, the agent stands.</summary>
public class EnemyStateStunned : MonoBehaviour
{
    public bool active;
    public float stunTimer;

    public Enemy enemy => GetComponent<Enemy>();

    public void Set(float time)
    {
        stunTimer = time;
        active = time > 0;
        enemy.Stunned = active;
    }

    private void Update()
    {
        if (stunTimer > 0 && (stunTimer -= Time.deltaTime) <= 0)
            Set(0);
        enemy.NavMeshAgent.Agent.isStopped = active;
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemyDirector
{
    public static EnemyDirector instance = new();
    public List<EnemyParent> enemiesSpawned = new();
    /// <summary>Set by the host while it holds newly spawned enemies idle.</summary>
    public bool spawnIdlePause;
    /// <summary>Set by the host when it sends the enemies away.</summary>
    public bool forceLeave;
}

public static class SemiFunc
{
    /// <summary>This client is the only one in its room, so it is the master.</summary>
    public static bool IsMasterClientOrSingleplayer() => true;

    /// <summary>True when the enemy's parent has spawned it.</summary>
    public static bool EnemySpawn(Enemy enemy) => enemy.EnemyParent.Spawned;

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance.spawnIdlePause;

    public static bool EnemyForceLeave(Enemy enemy) => EnemyDirector.instance.forceLeave;

    /// <summary>Carts are not simulated here, so there is nothing to jump out of.</summary>
    public static void EnemyCartJump(Enemy enemy)
    {
    }

    public static void EnemyCartJumpReset(Enemy enemy)
    {
    }

    /// <summary>A random level point between the two distances, or null.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = LevelGenerator.Instance.LevelPoints
            .Where(p => Vector3.Distance(p.transform.position, position) is var distance && distance >= minDistance && distance <= maxDistance)
            .ToList();
        return points.Count == 0 ? null : points[UnityEngine.Random.Range(0, points.Count)];
    }

    /// <summary>Of the level points at least minDistance away, the one farthest from its nearest player.</summary>
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        float FromPlayers(LevelPoint point) => GameDirector.instance.PlayerList
            .Select(p => Vector3.Distance(p.transform.position, point.transform.position)).DefaultIfEmpty(0).Min();

        return LevelGenerator.Instance.LevelPoints
            .Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(FromPlayers).FirstOrDefault();
    }

    /// <summary>Turns the spring's rotation toward the target at its speed, and returns it.</summary>
    public static Quaternion SpringQuaternionGet(SpringQuaternion attributes, Quaternion targetRotation)
    {
        attributes.lastRotation = Quaternion.Lerp(attributes.lastRotation, targetRotation, attributes.speed * Time.deltaTime);
        return attributes.lastRotation;
    }
}

[Serializable]
public class SpringQuaternion
{
    public float speed;
    public float damping;
    public Quaternion lastRotation = Quaternion.identity;
}

public class LevelGenerator
{
    public static LevelGenerator Instance = new();
    public bool Generated;
    public List<LevelPoint> LevelPoints = new();
}

public class LevelPoint : MonoBehaviour
{
}

public class RunManager
{
    public static RunManager instance = new();
    public int levelsCompleted;
}

public class AssetManager
{
    public static AssetManager instance = new();
    public AnimationCurve animationCurveImpact = new();
}

public class GameManager
{
    /// <summary>Set by the host: a multiplayer room rather than a single-player run.</summary>
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}

public class GameDirector
{
    public static GameDirector instance = new();
    public List<PlayerAvatar> PlayerList = new();
}

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player.</summary>
    public static PlayerAvatar instance;
    public string playerName;
    public bool deadSet;
    public bool isLocal;
    public bool isCrawling;
    public bool isTumbling;
    public bool isDisabled;
    public bool spectating;
    public Vector3 LastNavmeshPosition;
    public Camera localCamera;
    public float pupilSizeOverride;

    public PlayerHealth playerHealth => GetComponent<PlayerHealth>();

    public void OverridePupilSize(float multiplier, int prio, float springSpeedIn, float springDampIn, float springSpeedOut, float springDampOut, float time) =>
        pupilSizeOverride = multiplier;
}

/// <summary>Health falls with each hurt; at 0 the avatar is dead.</summary>
public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int damage, bool savingGrace, int enemyIndex)
    {
        health = Math.Max(0, health - damage);
        if (health == 0)
            GetComponent<PlayerAvatar>().deadSet = true;
    }
}

public class PlayerController
{
    public static PlayerController instance = new();
    public float overrideSpeedMultiplier = 1f;
    public float overrideSpeedTimer;
    public float overrideTimeScale = 1f;

    public void OverrideTimeScale(float timeScale, float time) => overrideTimeScale = timeScale;
}

public class CameraAim
{
    public static CameraAim Instance = new();
    public GameObject aimTargetObject;

    public void AimTargetSoftSet(Vector3 position, float time, float strength, float strengthNoAim, GameObject obj, int priority) =>
        aimTargetObject = obj;
}

public class CameraZoom
{
    public static CameraZoom Instance = new();
    public float zoomOverride;

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority) =>
        zoomOverride = zoom;
}

/// <summary>The frame counts the vignette override's timer down, and frees the override when it runs out.</summary>
public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public bool vignetteOverrideActive;
    public GameObject vignetteOverrideObject;
    public float vignetteOverrideTimer;
    public float vignetteOverrideSpeedIn;
    public float vignetteOverrideSpeedOut;
    public Color vignetteOverrideColor;
    public float vignetteOverrideIntensity;
    public float vignetteOverrideSmoothness;

    private void Update()
    {
        if (vignetteOverrideActive && (vignetteOverrideTimer -= Time.deltaTime) <= 0)
            vignetteOverrideActive = false;
    }
}

[Serializable]
public class Sound
{
    public int plays;

    public void Play(Vector3 position) => plays++;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new();
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar => GetComponent<PlayerAvatar>();
}
