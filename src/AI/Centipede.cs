/*
 * Drives one centipede enemy from Update. Only the master client or a single player runs the state
 * switch, the hurt overlay and the spring rotation, and only after the level is generated. Each
 * state method treats _stateImpulse as a first-frame flag: UpdateState sets it and zeroes
 * stateTimer, the state's first call does its setup and clears it, and later calls count
 * stateTimer down and pick the next state. In multiplayer, UpdateState passes each new state to
 * every client through UpdateStateRPC, so other clients only mirror CurrentState.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace ZenmeTia.AI;

/// <summary>
/// Master-side state machine for the centipede: Spawn waits 4 s, then it alternates Roam and Idle,
/// and a stun ends back in Roam. The other states exist but have no behaviour here.
/// </summary>
internal class Centipede : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. The nav agent, rigidbody, parent and vision properties below all read through
    /// it, so none of them can be used before Awake has run.
    /// </summary>
    internal Enemy _enemy;
    /// <summary>
    /// Filled once in Awake from both renderer arrays; HurtEffect writes the overlay amount into
    /// every entry.
    /// </summary>
    private List<Material> _hurtMaterial = new();
    private PhotonView _photonView;
    public CentipedeAnimationController VoodooAnim;
    public EnemyRigidbody EnemyRigidbody;

    [Header("State")] [SerializeField] public State CurrentState;
    /// <summary>
    /// Seconds left in the current state. UpdateState zeroes it, and each state's first frame then
    /// sets its own length.
    /// </summary>
    [SerializeField] public float stateTimer;
    [SerializeField] public float stateHaltTimer;
    private bool _hurtImpulse;
    private float hurtLerp;
    private int _hurtAmount;
    /// <summary>
    /// True means the current state has not yet run its setup frame. It starts true so that
    /// whichever state comes first still gets its setup.
    /// </summary>
    internal bool _stateImpulse = true;


    [Header("Animation")] [SerializeField] private AnimationCurve hurtCurve;
    [SerializeField] private SkinnedMeshRenderer[] _skinnedMeshRenderer;
    [SerializeField] private MeshRenderer[] _MeshRenderer;

    [Header("Rotation")] public SpringQuaternion horizontalRotationSpring;

    private Quaternion _horizontalRotationTarget = Quaternion.identity;
    /// <summary>
    /// These properties are not cached; each use reads the matching member of _enemy again.
    /// </summary>
    private EnemyNavMeshAgent _navMeshAgent => _enemy.NavMeshAgent;
    private EnemyRigidbody _rigidbody => _enemy.Rigidbody;
    private EnemyParent _enemyParent => _enemy.EnemyParent;
    private EnemyVision _Vision => _enemy.Vision;
    private Vector3 _agentDestination;
    public Enemy Enemy => _enemy;

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
        // The shader property id is resolved once here, so later SetFloat calls do not look the
        // name up again.
        _hurtAmount = Shader.PropertyToID("_ColorOverlayAmount");

        // Hurt effect
        foreach (var smr in _skinnedMeshRenderer)
            if (smr != null)
                _hurtMaterial.AddRange(smr.materials);

        // Null entries in either array are skipped. Renderer.materials gives this renderer its own
        // material instances, so the overlay changes only this enemy.
        foreach (var mr in _MeshRenderer)
            if (mr != null)
                _hurtMaterial.AddRange(mr.materials);

        // Replaces any curve set in the inspector with the shared impact curve.
        hurtCurve = AssetManager.instance.animationCurveImpact;

        var _ = RunManager.instance.levelsCompleted;
    }

    private void Update()
    {
        // Other clients never run this block; they only receive CurrentState through
        // UpdateStateRPC.
        if (SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance.Generated)
        {
            if (!_enemy.Stunned)
            {
                switch (CurrentState)
                {
                    case State.Spawn:
                        StateSpawn();
                        break;
                    case State.Stun:
                        UpdateState(State.Roam);
                        break;
                    case State.Roam:
                        StateRoam();
                        break;
                    case State.Notice:
                        break;
                    case State.Idle:
                        StateIdle();
                        break;
                    case State.Charge:
                        break;
                    case State.GrabPlayer:
                        break;
                    case State.Attack:
                        break;
                    case State.Flee:
                        break;
                    case State.Scare:
                        break;
                    case State.Despawn:
                        break;
                    default:
                        // Only reachable with a value that is not one of the declared enum
                        // members.
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                // While stunned, the state switch is skipped and the state is held at Stun. Once
                // the stun ends, Stun goes back to Roam.
                UpdateState(State.Stun);
            }

            // Both run every master frame, whether or not the enemy is stunned.
            HurtEffect();
            RotationLogic();
        }
    }

    /// <summary>
    /// The first call only sets the timer, and each later call subtracts deltaTime. The wait is
    /// therefore 4 s plus one frame: at 60 fps, about 241 calls before Roam.
    /// </summary>
    private void StateSpawn()
    {
        if (_stateImpulse)
        {
            stateTimer = 4f;
            _stateImpulse = false;
        }
        else
        {
            if (stateTimer > 0)
                stateTimer -= Time.deltaTime;
            else
                UpdateState(State.Roam);
        }
    }

    /// <summary>
    /// Setup asks for a level point with bounds 20 and 60, then falls back to 0 and 999. It offsets
    /// that point randomly by up to 4 units, snaps it to the NavMesh within 5, and requires
    /// Default-layer ground within 5 below it.
    /// </summary>
    private void StateRoam()
    {
        if (_stateImpulse)
        {
            // Set before the search. A failed search retries on the next frame and sets this
            // again, so the 15 s only start counting once a destination is found.
            stateTimer = 15f;
            var found = false;
            var levelPoint = SemiFunc.LevelPointGet(transform.position, 20f, 60f);
            if (!levelPoint)
                levelPoint = SemiFunc.LevelPointGet(transform.position, 0f, 999f);

            if (levelPoint &&
                NavMesh.SamplePosition(levelPoint.transform.position + Random.insideUnitSphere * 4f, out var hit, 5f,
                    -1) &&
                Physics.Raycast(hit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
            {
                _agentDestination = hit.position;
                found = true;
            }

            if (!found)
            {
                // Returning here leaves _stateImpulse true, so the whole setup retries next frame
                // with a new random offset.
                Debug.Log("FAILED");
                return;
            }

            _navMeshAgent.SetDestination(_agentDestination);

            _stateImpulse = false;
        }
        else
        {
            // The destination is reissued every frame. Roam ends in Idle either on arrival or when
            // the 15 s run out, whichever comes first.
            _navMeshAgent.SetDestination(_agentDestination);
            if (CheckPathCompletion())
                UpdateState(State.Idle);
            else
            {
                if (stateTimer > 0)
                    stateTimer -= Time.deltaTime;
                else
                    UpdateState(State.Idle);
            }
        }
    }

    /// <summary>
    /// A pause of 2 s plus one setup frame, then back to Roam to pick a new point.
    /// </summary>
    private void StateIdle()
    {
        if (_stateImpulse)
        {
            stateTimer = 2f;
            _stateImpulse = false;
        }
        else
        {
            if (stateTimer > 0)
                stateTimer -= Time.deltaTime;
            else
                UpdateState(State.Roam);
        }
    }

    /// <summary>
    /// In multiplayer this runs on every client, including the master. It only assigns
    /// CurrentState, so timers and _stateImpulse change only on the master.
    /// </summary>
    [PunRPC]
    private void UpdateStateRPC(State _state)
    {
        CurrentState = _state;
        Debug.Log(CurrentState);
    }

    /// <summary>
    /// Does nothing if the state is unchanged. This is why the stunned branch can call it every
    /// frame without resetting the timer or resending the RPC. The master sets CurrentState here
    /// and again when its own RPC arrives, because RpcTarget.All includes the sender.
    /// </summary>
    public void UpdateState(State _newState)
    {
        if (CurrentState != _newState)
        {
            CurrentState = _newState;
            stateTimer = 0f;
            _stateImpulse = true;
            if (GameManager.Multiplayer())
                _photonView.RPC("UpdateStateRPC", RpcTarget.All, CurrentState);
            else
                UpdateStateRPC(CurrentState);
        }
    }

    /// <summary>
    /// While _hurtImpulse is set, hurtLerp rises by 2.5 per second, so the flash lasts 0.4 s; at 60
    /// fps that is about 0.042 per frame, or 24 frames. Each frame writes the curve value into
    /// every material.
    /// </summary>
    private void HurtEffect()
    {
        if (_hurtImpulse)
        {
            hurtLerp += 2.5f * Time.deltaTime;
            hurtLerp = Mathf.Clamp01(hurtLerp);
            foreach (var material in _hurtMaterial)
            {
                if (material != null)
                    material.SetFloat(_hurtAmount, hurtCurve.Evaluate(hurtLerp));

                // On the final frame the curve value is written and then overwritten with 0, so
                // the overlay always ends cleared, whatever value the curve ends on.
                if (hurtLerp >= 1)
                {
                    if (material != null)
                        material.SetFloat(_hurtAmount, 0f);
                }
            }

            if (hurtLerp >= 1)
            {
                hurtLerp = 0;
                _hurtImpulse = false;
            }
        }
    }

    /// <summary>
    /// If the enemy is already in Spawn, UpdateState does nothing and the spawn timer keeps
    /// counting from where it was.
    /// </summary>
    public void OnSpawn()
    {
        UpdateState(State.Spawn);
    }

    /// <summary>
    /// The spring settings are reapplied every frame. Below 0.1 of agent speed the target is left
    /// alone, so a stopped centipede keeps its last heading.
    /// </summary>
    private void RotationLogic()
    {
        horizontalRotationSpring.speed = 10f;
        horizontalRotationSpring.damping = 1f;
        if (_navMeshAgent.AgentVelocity.magnitude > 0.1f)
        {
            _horizontalRotationTarget = Quaternion.LookRotation(_navMeshAgent.AgentVelocity.normalized);
            // Keeping only the yaw means sloped or vertical movement never tilts the body.
            _horizontalRotationTarget.eulerAngles = new Vector3(0f, _horizontalRotationTarget.eulerAngles.y, 0f);
        }

        transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, _horizontalRotationTarget);
    }

    /// <summary>
    /// Counts as arrived only when at most 0.05 of path remains and the agent is still moving
    /// faster than 0.05. An agent that has already stopped returns false, so Roam then waits out
    /// its timer instead.
    /// </summary>
    private bool CheckPathCompletion()
    {
        var pathAgent = _navMeshAgent.Agent;
        var distanceRemaining = pathAgent.remainingDistance;
        if (distanceRemaining <= 0.05f && _navMeshAgent.Agent.velocity.magnitude > 0.05f) return true;
        return false;
    }

    public enum State
    {
        Spawn,
        Stun,
        Roam,
        Notice,
        Charge,
        Idle,
        GrabPlayer,
        Attack,
        Flee,
        Scare,
        Despawn
    }
}
