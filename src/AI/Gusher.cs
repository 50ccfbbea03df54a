/*
 * Drives one enemy through a timed state machine: it spawns, creeps toward a random level point,
 * stops to listen for sounds, attacks once it has heard enough or is grabbed or hit, then flees
 * and listens again. Only the master client or a single-player game runs the state logic. Each
 * state method uses `_stateImpulse` to do its setup once, then counts down `stateTimer` and calls
 * `UpdateState`, which broadcasts the new state. Events such as `OnInvestigate`, `OnGrab` and
 * `OnHurt` can cut into the cycle from outside. The RPCs set flags and a speed on every client,
 * and `GusherAnimationController` reads and clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;

namespace ZenmeTia.AI;

internal class Gusher : MonoBehaviour
{
    public GusherAnimationController GusherAnim;

    private LayerMask layermask;
    private LayerMask playerLayermask;
    /// <summary>
    /// `GusherAnimationController` reads this through `Controller._enemy`, and every `_enemy`-based
    /// property below needs `Awake` to have set it first.
    /// </summary>
    internal Enemy _enemy;
    private PhotonView _photonView;


    private Quaternion _horizontalRotationTarget = Quaternion.identity;

    public Transform feetTransform;

    /// <summary>
    /// Limits the animation-speed RPCs sent while a non-Terminator wander speeds up to one per
    /// second.
    /// </summary>
    private float _speedChangeCooldown;

    /// <summary>
    /// Counts hits taken while listening. Hits one and two only count, and from the third on the
    /// hit makes it leave `Listen`.
    /// </summary>
    private int _hitAmount;

    /// <summary>
    /// Set on every client by `ChangeAnimSpeedRPC`. The animation controller copies it into
    /// `animator.speed` whenever the two differ.
    /// </summary>
    internal float _animSpeed;

    /// <summary>
    /// Seconds left after `OnSpawn` sets 8. While it is above zero, hits during `Listen` are
    /// ignored and leaving a stun cannot lead to `Attack`.
    /// </summary>
    private float _spawnCool;
    /// <summary>
    /// Set at first and by UpdateState, and cleared by each state's first pass. It marks the one
    /// frame where a state sets its timers, speed and destination.
    /// </summary>
    private bool _stateImpulse = true;
    /// <summary>
    /// One-shot flags. The RPCs set them on every client, and `GusherAnimationController.Update`
    /// clears each one as it fires the matching trigger.
    /// </summary>
    internal bool _deathImpulse;
    internal bool _despawnImpulse;
    internal bool _roamImpulse;
    internal bool _attackImpulse;
    internal bool _hearImpulse;
    /// <summary>
    /// Mirrored to other clients with `IsListeningRPC`, and drives the animator's `isListening`
    /// bool.
    /// </summary>
    internal bool _isListening;
    
    /// <summary>
    /// Kept so that `StateWander` can set the same destination again on every frame.
    /// </summary>
    private Vector3 _agentDestination;
    private Vector3 _investigatePoint;

    /// <summary>
    /// Sounds heard in the current listen. It is reset on entering `StartListen`, on a listen
    /// timeout, after a stun and when the limit leads to an attack.
    /// </summary>
    private int _hearCount;

    /// <summary>
    /// Collected in `Awake` from both renderer arrays, and tinted together by `HurtEffect`.
    /// </summary>
    private List<Material> _hurtMaterial = new();

    /// <summary>
    /// Holds the shader property ID of `_ColorOverlayAmount`, not an amount.
    /// </summary>
    private int _hurtAmount;

    private bool _hurtImpulse;

    /// <summary>
    /// It rises at 2.5 per second, so a full effect lasts 0.4 seconds.
    /// </summary>
    private float hurtLerp; // Lerp value for the hurt effect
    /// <summary>
    /// Seconds before another sound can count. Only `StateListen` counts it down, so it stays
    /// frozen in every other state.
    /// </summary>
    private float _hearCooldown;

    [Header("State")] [SerializeField] public State CurrentState;

    /// <summary>
    /// Seconds left in the current state. `UpdateState` sets it to 0, and each state's first pass
    /// sets its own length.
    /// </summary>
    [SerializeField] public float stateTimer;

    /// <summary>
    /// Used only by `Flee`: a 1-second delay before cart jumping starts and before arrival can end
    /// the flee.
    /// </summary>
    [SerializeField] public float stateHaltTimer;

    /// <summary>
    /// `Awake` overwrites whatever is assigned here with the curve from `AssetManager`.
    /// </summary>
    [Header("Animation")] [SerializeField] private AnimationCurve hurtCurve; // 0 = full dark, 1 = normal

    [SerializeField] private SkinnedMeshRenderer[] _skinnedMeshRenderer;
    [SerializeField] private MeshRenderer[] _MeshRenderer;

    [Header("Rotation and LookAt")] public SpringQuaternion horizontalRotationSpring;

    /// <summary>
    /// Sounds count only within 14 units of this point.
    /// </summary>
    [SerializeField] private Transform _listenPoint;

    /// <summary>
    /// Switches to a faster variant: shorter listens, wander speed 12, nearer destinations, and an
    /// attack after 2 heard sounds instead of 4.
    /// </summary>
    public bool Terminator = false;

    private EnemyNavMeshAgent _navMeshAgent =>_enemy.NavMeshAgent;

    private EnemyRigidbody _rigidbody => _enemy.Rigidbody;
    private EnemyParent _enemyParent => _enemy.EnemyParent;
    private EnemyVision _Vision => _enemy.Vision;
    public Enemy Enemy => _enemy;


    /// <summary>
    /// `Renderer.materials` gives per-renderer material instances, so the overlay set later tints
    /// this enemy only. Null entries in either array are skipped.
    /// </summary>
    private void Awake()
    {
        layermask = (int)LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
            "PhysGrabObjectHinge",
            "StaticGrabObject");
        playerLayermask = (int)LayerMask.GetMask("Player");
        
        // Cache references
        _enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
        
        
        _hurtAmount = Shader.PropertyToID("_ColorOverlayAmount"); ;
        // for every skinned mesh renderer, get the material and add it to the list
        foreach (var smr in _skinnedMeshRenderer)
        {
            if (smr != null)
            {
                _hurtMaterial.AddRange(smr.materials);
            }
        }
        foreach (var smr in _MeshRenderer)
        {
            if (smr != null)
            {
                _hurtMaterial.AddRange(smr.materials);
            }
        }

        // Get references from the asset manager
        hurtCurve = AssetManager.instance.animationCurveImpact;
    }

    private void Update()
    {
        // Clients other than the master skip everything here, so `HurtEffect` and the spawn
        // cooldown also run only on the master or in single player.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !LevelGenerator.Instance.Generated) return;
        if (!_enemy.IsStunned())
        {
            // This check comes before the switch, so the despawn state's setup runs in the same
            // frame as the parent's despawn.
            if (_enemy.EnemyParent.Enemy.CurrentState == EnemyState.Despawn &&
                CurrentState != State.Despawn)

                UpdateState(State.Despawn);
            switch (CurrentState)
            {
                case State.Spawn:
                    StateSpawn();
                    break;
                case State.Listen:
                    StateListen();
                    break;
                case State.StartListen:
                    StateStartListen();
                    break;
                case State.EndListen:
                    StateEndListen();
                    break;
                case State.Attack:
                    StateAttack();
                    break;
                case State.Wander:
                    StateWander();
                    break;
                case State.Flee:
                    StateFlee();
                    break;
                case State.Stun:
                    StateStun();
                    break;
                case State.Despawn:
                    StateDespawn();
                    break;
                default:
                    // Thrown only for a value outside `State`.
                    throw new ArgumentOutOfRangeException();
            }


            // Rotation is updated only while not stunned.
            RotationLogic();
        }
        else
        {
            // While stunned, this is called on every frame. `UpdateState` ignores repeats, so the
            // state is broadcast only once, and `StateStun` does nothing until the stun ends.
            UpdateState(State.Stun);
            StateStun();
        }

        HurtEffect();

        if (_spawnCool > 0)
        {
            _spawnCool -= Time.deltaTime;
        }
    }

    #region States

    /// <summary>
    /// Holds in place for 2 seconds at speed 1 and animation speed 1, then moves to `Wander`.
    /// </summary>
    private void StateSpawn()
    {
        if (_stateImpulse)
        {
            // Warping the agent to the body and clearing its path stops it where the rigidbody
            // actually is. Most stationary states begin the same way.
            _navMeshAgent.Warp(_rigidbody.transform.position);
            _navMeshAgent.ResetPath();
            _stateImpulse = false;
            stateTimer = 2f;
            _navMeshAgent.Agent.speed = 1f;
            if (GameManager.Multiplayer())
            {
                // `RpcTarget.All` also runs the method on the master, so the direct call is only
                // needed offline. The same pattern repeats throughout.
                _photonView.RPC(nameof(ChangeAnimSpeedRPC), RpcTarget.All, 1f);
            }
            else
            {
                ChangeAnimSpeedRPC(1f);
            }
        }

        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0)
        {
            UpdateState(State.Wander);
        }
    }

    /// <summary>
    /// Stands still for 20 to 33 seconds, or 7 to 12 for a Terminator. `OnInvestigate` does the
    /// sound counting while it is in this state.
    /// </summary>
    private void StateListen()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            if (Terminator)
            {
                stateTimer = Random.Range(7f, 12f);
            }
            else
            {
                stateTimer = Random.Range(20f, 33f);
            }
            
            _navMeshAgent.Warp(_rigidbody.transform.position);
            _navMeshAgent.ResetPath();
        }

        // During an idle pause, both the state timer and the hear cooldown stop counting.
        if (SemiFunc.EnemySpawnIdlePause()) return;

        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0)
        {
            _hearCount = 0;
            UpdateState(State.EndListen);
        }

        if (_hearCooldown > 0)
        {
            _hearCooldown -= Time.deltaTime;
        }
    }

    /// <summary>
    /// A 1-second lead-in: it turns listening on and resets the hear count before moving to
    /// `Listen`.
    /// </summary>
    private void StateStartListen()
    {
        if (_stateImpulse)
        {
            _hearCount = 0;
            _isListening = true;
            if (GameManager.Multiplayer())
            {
                // The value is already set locally, so only the other clients need it.
                _photonView.RPC(nameof(IsListeningRPC), RpcTarget.Others, _isListening);
                _photonView.RPC(nameof(ChangeAnimSpeedRPC), RpcTarget.All, 1f);
            }
            else
            {
                IsListeningRPC(_isListening);
                ChangeAnimSpeedRPC(1f);
            }

            _stateImpulse = false;
            stateTimer = 1f;
            _navMeshAgent.Warp(_rigidbody.transform.position);
            _navMeshAgent.ResetPath();
        }

        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0)
        {
            UpdateState(State.Listen);
        }
    }

    /// <summary>
    /// A 1-second wind-down after listening. It then flees if `EnemyForceLeave` asks it to, or
    /// wanders otherwise.
    /// </summary>
    private void StateEndListen()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            stateTimer = 1f;
            _navMeshAgent.Warp(_rigidbody.transform.position);
            _navMeshAgent.ResetPath();
            Debug.Log(CrazyCalculation());
        }

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
        {
            if (SemiFunc.EnemyForceLeave(_enemy))
            {
                UpdateState(State.Flee);
            }
            else
            {
                UpdateState(State.Wander);
            }
        }
    }

    /// <summary>
    /// The first pass picks a destination near a level point. Later passes move toward it. A normal
    /// Gusher starts at 0.05 and speeds up; a Terminator runs at 12 from the start.
    /// </summary>
    private void StateWander()
    {
        if (_stateImpulse)
        {
            _isListening = false;
            if (GameManager.Multiplayer())
            {
                _photonView.RPC(nameof(IsListeningRPC), RpcTarget.Others, _isListening);
                _photonView.RPC(nameof(RoamImpulseRPC), RpcTarget.All);
            }
            else
            {
                IsListeningRPC(_isListening);
                RoamImpulseRPC();
            }


            if (Terminator)
            {
                if (GameManager.Multiplayer())
                {
                    _photonView.RPC(nameof(ChangeAnimSpeedRPC), RpcTarget.All, 6f);
                }
                else
                {
                    ChangeAnimSpeedRPC(6f);
                }

                _navMeshAgent.Agent.speed = 12f;
            }
            else
            {
                _navMeshAgent.Agent.speed = 0.05f;
            }

            var hasDestination = false;
            LevelPoint levelPointDesination;
            if (Terminator)
            {
                // A Terminator searches 5 to 15 units away and a normal one 10 to 25. If nothing
                // is found, any level point within 999 is used.
                stateTimer = Random.Range(4f, 10f);
                levelPointDesination =
                    SemiFunc.LevelPointGet(transform.position, 5f, 15f);
            }
            else
            {
                stateTimer = Random.Range(8f, 12f);
                levelPointDesination =
                    SemiFunc.LevelPointGet(transform.position, 10f, 25f);
            }

            if (!levelPointDesination)
            {
                levelPointDesination =
                    SemiFunc.LevelPointGet(transform.position, 0, 999f);
            }

            // Check if the destination is valid
            if (levelPointDesination &&
                NavMesh.SamplePosition(
                    levelPointDesination.transform.position + Random.insideUnitSphere * 3f,
                    out var navMeshHit, 5f, -1) &&
                Physics.Raycast(navMeshHit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
            {
                // The sampled point lies within 5 units of a spot up to 3 units from the level
                // point. It is used only if Default-layer ground lies within 5 units below it.
                _agentDestination = navMeshHit.position;
                hasDestination = true;
            }
            
            
            // Leaving `_stateImpulse` set retries the search on the next frame. The listening and
            // roam RPCs are then sent again on each retry.
            if (!hasDestination)
            {
                return;
            }

            // Restarts the not-moving count, so only time stuck on this trip counts toward the
            // timeout.
            _enemy.Rigidbody.notMovingTimer = 0f;
            _stateImpulse = false;
            _navMeshAgent.SetDestination(_agentDestination);
        }
        else
        {
            _navMeshAgent.SetDestination(_agentDestination);
            // Below 4, speed grows by 0.4 per second, so the climb from 0.05 takes about 10
            // seconds. Animation speed follows as speed / 1.5 + 1; for example, speed 3 gives 3.
            if (_navMeshAgent.Agent.speed <= 4)
            {
                if (!Terminator)
                {
                    if (_speedChangeCooldown <= 0)
                    {
                        if (GameManager.Multiplayer())
                        {
                            _photonView.RPC(nameof(ChangeAnimSpeedRPC), RpcTarget.All,
                                _navMeshAgent.Agent.speed / 1.5f + 1);
                            _speedChangeCooldown = 1;
                        }
                        else
                        {
                            ChangeAnimSpeedRPC(_navMeshAgent.Agent.speed / 1.5f + 1);
                            _speedChangeCooldown = 1;
                        }
                    }
                    else
                    {
                        _speedChangeCooldown -= Time.deltaTime;
                    }

                    _navMeshAgent.Agent.speed += 0.4f * Time.deltaTime;
                }
            }

            // The timer runs down only after more than 2 seconds without moving, so it acts as a
            // stuck timeout. A normal trip ends at the destination through `CheckPathCompletion`.
            if (_enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;
            if (stateTimer <= 0 || CheckPathCompletion())
            {
                UpdateState(State.StartListen);
            }
        }
    }

    /// <summary>
    /// Runs at speed 24 with animation speed 7 toward a farther level point: 15 to 80 units away,
    /// or 10 to 30 for a Terminator. It ends on arrival or after being stuck for 5 seconds.
    /// </summary>
    private void StateFlee()
    {
        if (_stateImpulse)
        {
            _isListening = false;
            if (GameManager.Multiplayer())
            {
                _photonView.RPC(nameof(IsListeningRPC), RpcTarget.Others, _isListening);
                _photonView.RPC(nameof(RoamImpulseRPC), RpcTarget.All);
                _photonView.RPC(nameof(ChangeAnimSpeedRPC), RpcTarget.All, 7f);
            }
            else
            {
                IsListeningRPC(_isListening);
                RoamImpulseRPC();
                ChangeAnimSpeedRPC(7f);
            }

            _navMeshAgent.Agent.speed = 24f;
            stateTimer = 5f;
            stateHaltTimer = 1;
            var hasDestination = false;
            LevelPoint levelPointDesination;
            if (Terminator)
            {
                levelPointDesination =
                    SemiFunc.LevelPointGet(transform.position, 10f, 30f);
            }
            else
            {
                levelPointDesination =
                    SemiFunc.LevelPointGet(transform.position, 15f, 80f);
            }

            if (!levelPointDesination)
            {
                levelPointDesination =
                    SemiFunc.LevelPointGet(transform.position, 0, 999f);
            }

            // Check if the destination is valid
            if (levelPointDesination &&
                NavMesh.SamplePosition(
                    levelPointDesination.transform.position + Random.insideUnitSphere * 3f,
                    out var navMeshHit, 5f, -1) &&
                Physics.Raycast(navMeshHit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
            {
                // Unlike `Wander`, it keeps the level point's own position. The sampled hit only
                // checks that the point is valid.
                _agentDestination = levelPointDesination.transform.position;
                hasDestination = true;
            }
            
            // Without a destination, setup runs again on the next frame.
            if (hasDestination)
            {
                _navMeshAgent.SetDestination(_agentDestination);
                _enemy.Rigidbody.notMovingTimer = 0f;
                _stateImpulse = false;
            }
        }
        else
        {
            if (_enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;

            stateHaltTimer -= Time.deltaTime;
            if (stateHaltTimer <= 0)
            {
                // Called on every frame once the halt delay is over, and reset just before it goes
                // back to listening.
                SemiFunc.EnemyCartJump(_enemy);

                if (stateTimer <= 0 || CheckPathCompletion())
                {
                    SemiFunc.EnemyCartJumpReset(_enemy);
                    UpdateState(State.StartListen);
                }
            }
        }
    }

    /// <summary>
    /// Stops in place, fires the attack trigger, and after 5 seconds flees with listening turned
    /// off.
    /// </summary>
    private void StateAttack()
    {
        if (_stateImpulse)
        {
            if (GameManager.Multiplayer())
            {
                _photonView.RPC(nameof(AttackImpulseRPC), RpcTarget.All);
            }
            else
            {
                AttackImpulseRPC();
            }

            stateTimer = 5f;
            _stateImpulse = false;
            _navMeshAgent.Warp(_rigidbody.transform.position);
            _navMeshAgent.ResetPath();
        }
        else
        {
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0)
            {
                UpdateState(State.Flee);
                _isListening = false;
                if (GameManager.Multiplayer())
                {
                    _photonView.RPC(nameof(IsListeningRPC), RpcTarget.Others, _isListening);
                }
                else
                {
                    IsListeningRPC(_isListening);
                }

            }
        }
    }

    /// <summary>
    /// Stops the agent at the feet and fires the despawn trigger. This state has no transition out
    /// of its own.
    /// </summary>
    private void StateDespawn()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _enemy.NavMeshAgent.Warp(feetTransform.position);
            _enemy.NavMeshAgent.ResetPath();
            if (GameManager.Multiplayer())
            {
                _photonView.RPC(nameof(DespawnImpulseRPC), RpcTarget.All);
            }
            else
            {
                DespawnImpulseRPC();
            }
        }
    }

    /// <summary>
    /// After the stun ends, it attacks if the spawn cooldown has run out and a player is within 32
    /// units. Otherwise it wanders.
    /// </summary>
    private void StateStun()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
        }

        if (!_enemy.IsStunned())
        {
            _hearCount = 0;
            _isListening = false;
            if (_spawnCool <= 0 && isPlayerNear(transform))
            {
                // The listening flag was cleared just above, and the RPC sends that cleared value
                // to the other clients.
                UpdateState(State.Attack);
                if (GameManager.Multiplayer())
                {
                    _photonView.RPC(nameof(IsListeningRPC), RpcTarget.Others, _isListening);
                    _photonView.RPC(nameof(AttackImpulseRPC), RpcTarget.All);
                }
                else
                {
                    IsListeningRPC(_isListening);
                    AttackImpulseRPC();
                }
            }
            else
            {
                UpdateState(State.Wander);
            }
        }
    }

    #endregion

    #region StateMachine

    /// <summary>
    /// Returns early for the same state, so repeated calls, such as on every stunned frame, do not
    /// reset timers or send the state again.
    /// </summary>
    private void UpdateState(State _newState)
    {
        if (CurrentState == _newState) return;
        CurrentState = _newState;
        stateTimer = 0;
        _stateImpulse = true;
        if (GameManager.Multiplayer())
        {
            // Sent to all, including the master, so that every client also plays the spawn
            // animation reset in `UpdateStateRPC`.
            _photonView.RPC(nameof(UpdateStateRPC), RpcTarget.All, CurrentState);
        }
        else
        {
            UpdateStateRPC(CurrentState);
        }
    }

    /// <summary>
    /// Runs on every client. Apart from the state, these RPCs only set fields that the animation
    /// controller reads.
    /// </summary>
    [PunRPC]
    private void UpdateStateRPC(State _state)
    {
        CurrentState = _state;
        if (CurrentState == State.Spawn)
        {
            GusherAnim.SetSpawn();
        }
    }

    [PunRPC]
    private void RoamImpulseRPC()
    {
        _roamImpulse = true;
    }

    [PunRPC]
    private void DespawnImpulseRPC()
    {
        _despawnImpulse = true;
    }

    [PunRPC]
    private void AttackImpulseRPC()
    {
        _attackImpulse = true;
    }

    [PunRPC]
    private void HearImpulseRPC()
    {
        _hearImpulse = true;
    }

    [PunRPC]
    private void IsListeningRPC(bool value)
    {
        _isListening = value;
    }

    [PunRPC]
    private void ChangeAnimSpeedRPC(float value)
    {
        _animSpeed = value;
    }

    /// <summary>
    /// Counts as arrived when the agent's remaining distance is at most 0.07 units.
    /// </summary>
    private bool CheckPathCompletion()
    {
        NavMeshAgent agent = _navMeshAgent.Agent;

        float remainingDistance = agent.remainingDistance;

        // Check if the remaining distance is close to 0
        if (remainingDistance <= 0.07f)
        {
            return true;
        }

        return false;
    }

    private float CrazyCalculation()
    {
        return 5.5f;
    }

    #endregion

    /// <summary>
    /// In moving states (Spawn, Wander, Flee, Despawn), the target turns to face the agent's
    /// velocity once its speed is above 0.1. In other states the last target is kept, so the body
    /// holds its heading.
    /// </summary>
    private void RotationLogic()
    {
        if (CurrentState != State.Stun && CurrentState != State.StartListen && CurrentState != State.Listen &&
            CurrentState != State.EndListen && CurrentState != State.Attack)
        {
            horizontalRotationSpring.speed = 8;
            horizontalRotationSpring.damping = 0.85f;
            if (_navMeshAgent.AgentVelocity.magnitude > 0.1f)
            {
                _horizontalRotationTarget = Quaternion.LookRotation(_navMeshAgent.AgentVelocity.normalized);
                // Keeps only the yaw, so the body never tilts. For example, a velocity of (1, 0,
                // 1) gives 45 degrees.
                _horizontalRotationTarget.eulerAngles = new Vector3(0, _horizontalRotationTarget.eulerAngles.y, 0);
            }
        }

        transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, _horizontalRotationTarget);
    }

    /// <summary>
    /// Runs only after a hit. Each material's overlay follows `hurtCurve` over 0.4 seconds. On the
    /// frame the value reaches 1, the curve value is written and then set to 0.
    /// </summary>
    private void HurtEffect()
    {
        if (!_hurtImpulse) return;
        hurtLerp += 2.5f * Time.deltaTime;
        hurtLerp = Mathf.Clamp01(hurtLerp);
        foreach (var hurtMat in _hurtMaterial)
        {
            if (hurtMat != null)
            {
                hurtMat.SetFloat(_hurtAmount, hurtCurve.Evaluate(hurtLerp));
            }

            // Once the lerp reaches 1, every material is set to 0, and then the lerp resets.
            if (!(hurtLerp >= 1f)) continue;
            if (hurtMat != null)
            {
                hurtMat.SetFloat(_hurtAmount, 0f);
            }
        }

        if (!(hurtLerp >= 1f)) return;
        hurtLerp = 0f;
        _hurtImpulse = false;
    }

    #region Events

    /// <summary>
    /// Only counts sounds during `Listen`, outside the cooldown and within 14 units of the listen
    /// point. A normal Gusher plays the hear animation for sounds 1 to 4, at least 2 seconds apart,
    /// and attacks on the 5th; a Terminator attacks on the 3rd, with sounds at least 1 second
    /// apart.
    /// </summary>
    public void OnInvestigate()
    {
        if (CurrentState == State.Listen)
        {
            if (_hearCooldown <= 0)
            {
                _investigatePoint = _enemy.StateInvestigate.onInvestigateTriggeredPosition;
                var listenPosition = _listenPoint.position;
                if (Vector3.Distance(_investigatePoint, listenPosition) < 14f)
                {
                    int maxHear;
                    float hearCD;
                    if (Terminator)
                    {
                        maxHear = 2;
                        hearCD = 1;
                    }
                    else
                    {
                        maxHear = 4;
                        hearCD = 2;
                    }

                    if (_hearCount < maxHear)
                    {
                        _hearCooldown = hearCD;
                        _hearCount++;

                        if (GameManager.Multiplayer())
                        {
                            _photonView.RPC(nameof(HearImpulseRPC), RpcTarget.All);
                        }
                        else
                        {
                            HearImpulseRPC();
                        }
                    }
                    else
                    {
                        _stateImpulse = true;
                        _hearCount = 0;
                        UpdateState(State.Attack);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the master starts the spawn state, but every caller sets the 8-second spawn cooldown.
    /// </summary>
    public void OnSpawn()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
            if (SemiFunc.EnemySpawn(_enemy))
            {
                UpdateState(State.Spawn);
            }

        _spawnCool = 8f;

        if (CheckIfSmxrezInLobby())
        {
            _enemy.EnemyParent.Despawn();
        }
    }

    private bool CheckIfSmxrezInLobby()
    {
        return false;
    }

    /// <summary>
    /// Being grabbed while listening leads to an attack at once.
    /// </summary>
    public void OnGrab()
    {
        if (CurrentState == State.Listen)
        {
            _hearCount = 0;
            UpdateState(State.Attack);
            _stateImpulse = true;
        }
    }

    /// <summary>
    /// Every hit starts the overlay. Only hits during `Listen` after the spawn cooldown can change
    /// the state.
    /// </summary>
    public void OnHurt()
    {
        _hurtImpulse = true;
        if (CurrentState != State.Listen)
        {
            return;
        }

        if (_spawnCool > 0)
        {
            return;
        }

        if (_hitAmount < 2f)
        {
            _hitAmount++;
        }
        else
        {
            if (isPlayerNear(transform))
            {
                UpdateState(State.Attack);
            }
            else
            {
                UpdateState(State.Wander);
            }
        }
    }

    /// <summary>
    /// These flags are set directly, not by RPC, so only this client's animator sees them. Only the
    /// master despawns the parent.
    /// </summary>
    public void OnDeath()
    {
        _deathImpulse = true;
        _despawnImpulse = true;
        _enemy.Stunned = false;
        GusherAnim.PlayDeathParticles();
        if (SemiFunc.IsMasterClientOrSingleplayer())
            _enemy.EnemyParent.Despawn();
    }

    /// <summary>
    /// True for the first player within 32 units who is not spectating. An empty list gives false.
    /// </summary>
    public bool isPlayerNear(Transform baseTransform)
    {
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (!player.spectating)
            {
                var distance = Vector3.Distance(player.transform.position, baseTransform.position);
                if (distance < 32f)
                {
                    return true;
                }
            }
        }

        return false;
    }

    #endregion


    /// <summary>
    /// Sent over `UpdateStateRPC`, so every client must use the same values.
    /// </summary>
    public enum State
    {
        Spawn,
        StartListen,
        Listen,
        EndListen,
        Attack,
        Wander,
        Stun,
        Despawn,
        Flee,
    }
}
