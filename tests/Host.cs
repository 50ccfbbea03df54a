using System;
using System.IO;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// The scene, the managers and the console are shared, as in the engine, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeTia.Tests;

/// <summary>The host game's part in the tests: a new level, its players, an enemy's object as its prefab holds it, frames.</summary>
internal static class Host
{
    public const float Frame = 0.02f;

    /// <summary>A generated level with a floor whose top is at y = 0, and no players yet.</summary>
    public static void NewLevel(bool multiplayer = false)
    {
        Engine.Clear();
        GameManager.multiplayer = multiplayer;
        LevelGenerator.Instance = new LevelGenerator { Generated = true };
        RunManager.instance = new RunManager();
        AssetManager.instance = new AssetManager { animationCurveImpact = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0)) };
        GameDirector.instance = new GameDirector();
        EnemyDirector.instance = new EnemyDirector();
        PlayerController.instance = new PlayerController();
        CameraAim.Instance = new CameraAim();
        CameraZoom.Instance = new CameraZoom();
        PostProcessing.Instance = new GameObject("PostProcessing").AddComponent<PostProcessing>();
        Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));
    }

    public static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.transform.position = center;
        box.size = size;
        return box.gameObject;
    }

    public static LevelPoint Point(float x, float z)
    {
        var point = new GameObject("LevelPoint").AddComponent<LevelPoint>();
        point.transform.position = new Vector3(x, 0, z);
        LevelGenerator.Instance.LevelPoints.Add(point);
        return point;
    }

    public static PlayerAvatar Player(string name, Vector3 position, bool local = false)
    {
        var avatar = new GameObject(name).AddComponent<PlayerAvatar>();
        avatar.transform.position = position;
        avatar.gameObject.AddComponent<PlayerHealth>();
        avatar.gameObject.AddComponent<PhysGrabber>();
        avatar.playerName = name;
        avatar.localCamera = avatar.gameObject.AddComponent<Camera>();
        avatar.isLocal = local;
        if (local)
            PlayerAvatar.instance = avatar;
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    /// <summary>An enemy's object, inactive like a prefab, with Enemy and its parts; the test adds its AI.</summary>
    public static GameObject Enemy(string enemyName, Vector3 position)
    {
        var enemy = new GameObject(enemyName);
        enemy.SetActive(false);
        enemy.transform.position = position;
        enemy.AddComponent<NavMeshAgent>();
        enemy.AddComponent<Rigidbody>();
        enemy.AddComponent<EnemyNavMeshAgent>();
        enemy.AddComponent<EnemyRigidbody>();
        enemy.AddComponent<EnemyVision>();
        enemy.AddComponent<EnemyHealth>();
        enemy.AddComponent<EnemyStateStunned>();
        enemy.AddComponent<EnemyStateInvestigate>();
        enemy.AddComponent<PhotonView>();
        var parent = enemy.AddComponent<EnemyParent>();
        parent.enemyName = enemyName;
        parent.EnableObject = enemy;
        parent.Enemy = enemy.AddComponent<Enemy>();
        return enemy;
    }

    /// <summary>The host spawns the enemy: its object wakes, the parent is spawned and listed, then OnSpawn.</summary>
    public static void Spawn(GameObject enemy, Action onSpawn)
    {
        enemy.SetActive(true);
        var parent = enemy.GetComponent<EnemyParent>();
        parent.Spawned = true;
        EnemyDirector.instance.enemiesSpawned.Add(parent);
        onSpawn();
    }

    public static void Run(float seconds)
    {
        for (var t = 0f; t < seconds - 1e-4f; t += Frame)
            Engine.Step(Frame);
    }

    /// <summary>Steps frames until the condition holds; returns the seconds it took, or fails after maxSeconds.</summary>
    public static float RunUntil(Func<bool> condition, float maxSeconds)
    {
        for (var t = 0f; t <= maxSeconds; t += Frame)
        {
            if (condition())
                return t;
            Engine.Step(Frame);
        }
        throw new Xunit.Sdk.XunitException($"not reached in {maxSeconds} s");
    }

    /// <summary>Runs the action and returns what it logged to the console.</summary>
    public static string Logged(Action action)
    {
        var (output, error) = (Console.Out, Console.Error);
        var log = new StringWriter();
        Console.SetOut(log);
        Console.SetError(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
        return log.ToString();
    }

    /// <summary>Sets a serialized field, as the prefab's data does.</summary>
    public static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.SetValue(target, value);

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(target)!;
}
