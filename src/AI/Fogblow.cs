/*
 * Drives a ceiling-hanging enemy on the master client or in single play, using the same
 * first-frame flag and countdown pattern as the centipede. Roam looks for a level point with a
 * Ceiling-tagged surface above it; on arrival the enemy rises there along UpCurve, hangs for 8 s,
 * drops and roams again. OnVision and OnGrab interrupt Roam or Idle with Notice and record a
 * player target. Notice then chooses Attack, Follow or Roam by distance. Stun and Despawn turn
 * gravity back on, which the ceiling climb switches off.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace ZenmeTia.AI;

internal class Fogblow : MonoBehaviour
{
    internal Enemy _enemy;
    private List<Material> _hurtMaterial = new();
    private PhotonView _photonView;
    public FogblowAnimationController VoodooAnim;
    public EnemyRigidbody EnemyRigidbody;

    [Header("State")] [SerializeField] public State CurrentState;
    [SerializeField] public float stateTimer;
    [SerializeField] public float stateHaltTimer;
    private Vector3 _agentDestination;
    private bool _hurtImpulse;
    private float hurtLerp;
    private int _hurtAmount;
    /// <summary>
    /// True until the current state's setup frame has run; UpdateState sets it again on every state
    /// change.
    /// </summary>
    internal bool _stateImpulse = true;

    [Header("Animation")] [SerializeField] private AnimationCurve hurtCurve;
    [SerializeField] private SkinnedMeshRenderer[] _skinnedMeshRenderer;
    [SerializeField] private MeshRenderer[] _MeshRenderer;

    [Header("Rotation")] public SpringQuaternion horizontalRotationSpring;

    private Quaternion _horizontalRotationTarget = Quaternion.identity;
    private EnemyNavMeshAgent _navMeshAgent => _enemy.NavMeshAgent;
    private EnemyRigidbody _rigidbody => _enemy.Rigidbody;
    private EnemyParent _enemyParent => _enemy.EnemyParent;
    private EnemyVision _Vision => _enemy.Vision;
    /// <summary>
    /// Set by OnVision or OnGrab. StateNotice, StateFollow and the Notice branch of RotationLogic
    /// read it.
    /// </summary>
    private PlayerAvatar _playerTarget;
    /// <summary>
    /// Compared against _jumpElapsedTime, which grows by deltaTime / 1.5 per frame. The rise
    /// therefore lasts 1.5 × jumpTime seconds: 1.5 s at the default of 1.
    /// </summary>
    public float jumpTime = 1f;
    /// <summary>
    /// Chosen in Roam and reused by GoToCeiling, which casts upward from it to find the ceiling
    /// point.
    /// </summary>
    private LevelPoint hangPoint;
    
    private Vector3 _ceilingPosition;
    /// <summary>
    /// Where the rise began. DropFromCeiling sends the agent back here.
    /// </summary>
    private Vector3 _startPosition;
    /// <summary>
    /// Holds a world position: the latest point on the rise. GoToCeiling and OnCeiling write it to
    /// the transform every frame to hold the enemy there.
    /// </summary>
    private Vector3 _distanceFromGround;
    private Vector3 _attackPosition;
    private float _jumpElapsedTime = 0f;
    /// <summary>
    /// Set to 6 s by OnVision and counted down every frame. It blocks noticing from Idle, but not
    /// from Roam.
    /// </summary>
    private float _noticeCooldown = 0f;

    [Header("LeapCurves")] [SerializeField]
    private AnimationCurve UpCurve;
    
    public Enemy Enemy => _enemy;

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
        _hurtAmount = Shader.PropertyToID("_ColorOverlayAmount");

        // Hurt effect
        foreach (var smr in _skinnedMeshRenderer)
            if (smr != null)
                _hurtMaterial.AddRange(smr.materials);

        foreach (var mr in _MeshRenderer)
            if (mr != null)
                _hurtMaterial.AddRange(mr.materials);

        hurtCurve = AssetManager.instance.animationCurveImpact;

        var _ = RunManager.instance.levelsCompleted;
    }

    private void Update()
    {
        // Other clients skip the state machine entirely and only mirror CurrentState through the
        // RPC.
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
                        StateStun();
                        break;
                    case State.Despawn:
                        StateDespawn();
                        break;
                    case State.Roam:
                        StateRoam();
                        break;
                    case State.Attack:
                        StateAttack();
                        break;
                    case State.Notice:
                        StateNotice();
                        break;
                    case State.Follow:
                        StateFollow();
                        break;
                    case State.Idle:
                        StateIdle();
                        break;
                    case State.GoToCeiling:
                        StateGoToCeiling();
                        break;
                    case State.OnCeiling:
                        StateOnCeiling();
                        break;
                    case State.DropFromCeiling:
                        StateDropFromCeiling();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                // On the first stunned frame this switches to Stun and StateStun runs its setup
                // right away. On later stunned frames both calls are no-ops, because StateStun
                // waits for IsStunned to turn false.
                UpdateState(State.Stun);
                StateStun();
            }

            HurtEffect();
            RotationLogic();
        }

        // This sits outside the master check, so the cooldown counts down on every client.
        if (_noticeCooldown > 0)
        {
            _noticeCooldown -= Time.deltaTime;
        }
    }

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
    /// Setup asks for a level point with bounds 20 and 80, then falls back to 0 and 999. It keeps
    /// the point only if there is ground within 5 below and a Default-layer hit within 15 above
    /// that is tagged Ceiling.
    /// </summary>
    private void StateRoam()
    {
        if (_stateImpulse)
        {
            hangPoint = SemiFunc.LevelPointGet(transform.position, 20f, 80f);
            bool found = false;
            if (hangPoint == null)
               hangPoint = SemiFunc.LevelPointGet(transform.position, 0f, 999f);
            if (Physics.Raycast(hangPoint.transform.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
            {
                if (Physics.Raycast(hangPoint.transform.position, Vector3.up, out RaycastHit hit, 15f, LayerMask.GetMask("Default")))
                {
                    // Only the first Default-layer collider above decides, so any lower object
                    // that is not tagged Ceiling rejects the point.
                    if (hit.transform.CompareTag("Ceiling"))
                    {
                        found = true;
                        _agentDestination = hangPoint.transform.position;
                        _navMeshAgent.SetDestination(_agentDestination);
                    }
                }
            }

            if (!found)
            {
                // Returning keeps _stateImpulse set, so the search runs again next frame. The 20 s
                // timer is only set after a success, so failed searches do not use it up.
                return;
            }


            stateTimer = 20f;
            _stateImpulse = false;
        }
        else
        {
            _navMeshAgent.SetDestination(_agentDestination);
            // Arriving starts the climb. Running out of time goes to Idle, which returns to Roam
            // after 1.8 s to search again.
            if (CheckPathCompletion())
            {
                UpdateState(State.GoToCeiling); 
                Debug.Log("PositionFound");
            }
            else
            {
                if (stateTimer > 0)
                    stateTimer -= Time.deltaTime;
                else
                    UpdateState(State.Idle);
            }
        }
    }

    private void StateIdle()
    {
        if (_stateImpulse)
        {
            stateTimer = 1.8f;
            _stateImpulse = false;
            // Setting the destination to where the enemy stands and warping there leaves the agent
            // nothing to walk. The same pair stops the enemy at the start of Attack, Notice,
            // GoToCeiling and Despawn.
            _navMeshAgent.SetDestination(transform.position);
            _navMeshAgent.Warp(transform.position);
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
    /// Stands still for 2 s, then goes to Idle. The state does nothing else in this file.
    /// </summary>
    private void StateAttack()
    {
        if (_stateImpulse)
        {
            _navMeshAgent.SetDestination(transform.position);
            _navMeshAgent.Warp(transform.position);
            stateTimer = 2f;
            _stateImpulse = false;
        }
        else
        {
            if (stateTimer > 0)
                stateTimer -= Time.deltaTime;
            else
                UpdateState(State.Idle);
        }
    }

    /// <summary>
    /// Waits 0.8 s, then measures distance to the target. At 0.3 it attacks, at 5 it follows, and
    /// at 10 it goes back to Roam.
    /// </summary>
    private void StateNotice()
    {
        if (_stateImpulse)
        {
            _navMeshAgent.SetDestination(transform.position);
            _navMeshAgent.Warp(transform.position);
            _stateImpulse = false;
            stateTimer = 0.8f;
        }
        else
        {
            if (stateTimer > 0)
                stateTimer -= Time.deltaTime;
            else
            {
                var distance = Vector3.Distance(transform.position, _playerTarget.transform.position);
                if (distance < 0.35f)
                    UpdateState(State.Attack);
                else if (distance < 8f)
                    UpdateState(State.Follow);
                else
                    UpdateState(State.Roam);
            }
        }
    }

    /// <summary>
    /// Chases for up to 3 s at agent speed 3. Every frame the player's position is snapped to the
    /// NavMesh within 10 and becomes the new destination. If snapping fails, the previous
    /// destination is kept.
    /// </summary>
    private void StateFollow()
    {
        if (_stateImpulse)
        {
            stateTimer = 3f;
            _stateImpulse = false;
            if (NavMesh.SamplePosition(_playerTarget.transform.position, out var hit, 10f, -1))
                _agentDestination = hit.position;

            _navMeshAgent.SetDestination(_agentDestination);
            _navMeshAgent.Agent.speed = 3f;
        }
        else
        {
            if (NavMesh.SamplePosition(_playerTarget.transform.position, out var hit, 10f, -1))
                _agentDestination = hit.position;

            _navMeshAgent.SetDestination(_agentDestination);
            var distance = Vector3.Distance(transform.position, _playerTarget.transform.position);
            // The timer is checked first, so an expired chase goes to Idle even when the player is
            // within 1. Both exits put the speed back to 2.
            if (stateTimer <= 0)
            {
                _navMeshAgent.Agent.speed = 2f;
                UpdateState(State.Idle);
            }
            else if (distance < 1)
            {
                _navMeshAgent.Agent.speed = 2f;
                UpdateState(State.Attack);
            }
            else
            {
                if (stateTimer > 0)
                    stateTimer -= Time.deltaTime;
            }
        }
    }
    
    /// <summary>
    /// Setup stops the agent, casts up to 15.5 from hangPoint to get the ceiling point, switches
    /// gravity off and records the start position. Later frames move the transform along the curve.
    /// With jumpTime 1, after 0.75 s the elapsed value is 0.5, and the position is the
    /// start–ceiling blend at UpCurve(0.5).
    /// </summary>
    private void StateGoToCeiling()
    {
        if(_stateImpulse)
        {
            _navMeshAgent.SetDestination(transform.position);
            _navMeshAgent.Warp(transform.position);
            
            
            bool foundCeiling = false;
            if(Physics.Raycast(hangPoint.transform.position, Vector3.up, out RaycastHit hit, 15.5f, LayerMask.GetMask("Default")))
            {
                foundCeiling = true;
                _ceilingPosition = hit.point;
            }
            if (!foundCeiling)
            {
                UpdateState(State.Roam);
            }

            // With gravity off, the rigidbody does not pull the enemy down while its transform is
            // placed directly.
            _rigidbody.rb.useGravity = false;

            _jumpElapsedTime = 0f;
            _startPosition = transform.position;
            _stateImpulse = false;

        }

        else
        {
            if(_jumpElapsedTime < jumpTime)
            {
                _jumpElapsedTime += Time.deltaTime / 1.5f;
                _distanceFromGround = Vector3.Lerp(_startPosition, _ceilingPosition, UpCurve.Evaluate(_jumpElapsedTime));

            }
            else
            {
                UpdateState(State.OnCeiling);
            }
            // This also runs on the frame that switches to OnCeiling, so the last blended position
            // is held.
            transform.position = _distanceFromGround;

        }
    }
    /// <summary>
    /// Hangs for 8 s plus one setup frame, pinning the transform to the last rise position every
    /// frame, including the setup frame.
    /// </summary>
    private void StateOnCeiling()
    {
        if(_stateImpulse)
        {
         stateTimer = 8f;
         _stateImpulse = false;
        }


        else
        {
            if (stateTimer > 0)
                stateTimer -= Time.deltaTime;
            else
                UpdateState(State.DropFromCeiling);
        }
        transform.position = _distanceFromGround;
    }

    /// <summary>
    /// Turns gravity back on and moves the agent to the spot where the rise began. After 3 s it
    /// roams again.
    /// </summary>
    private void StateDropFromCeiling()
    {
     if(_stateImpulse)
        {
            _rigidbody.rb.useGravity = true;
            stateTimer = 3f;
            _stateImpulse = false;
            _navMeshAgent.SetDestination(_startPosition);
            _navMeshAgent.Warp(_startPosition);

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
    /// Setup restores gravity and resets the speed. Later calls return to Roam once the enemy
    /// reports that it is no longer stunned.
    /// </summary>
    private void StateStun()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            _rigidbody.rb.useGravity = true;
            // A stun can cut a chase short, so Follow's speed of 3 is reset here too.
            _navMeshAgent.Agent.speed = 2f;
        }
        else
        {
            if (!_enemy.IsStunned())
            {
                UpdateState(State.Roam);
            }
        }
    }

    /// <summary>
    /// Stops the enemy and restores gravity. Nothing here leaves the state.
    /// </summary>
    private void StateDespawn()
    {
        if (_stateImpulse)
        {
            _navMeshAgent.SetDestination(transform.position);
            _navMeshAgent.Warp(transform.position);
            _stateImpulse = false;
            _rigidbody.rb.useGravity = true;
        }
    }

    /// <summary>
    /// Runs on every client in multiplayer and only assigns CurrentState; timers stay on the
    /// master.
    /// </summary>
    [PunRPC]
    private void UpdateStateRPC(State _state)
    {
        CurrentState = _state;
    }

    /// <summary>
    /// Does nothing for an unchanged state. Otherwise it zeroes the timer, flags setup for the next
    /// Update and sends the state to all clients.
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
    /// Enters Spawn only on the master or in single play, and only when SemiFunc.EnemySpawn returns
    /// true.
    /// </summary>
    public void OnSpawn()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
            if (SemiFunc.EnemySpawn(_enemy))
                UpdateState(State.Spawn);
    }

    /// <summary>
    /// A sighting counts only from Roam at any time, or from Idle once the 6 s cooldown has run
    /// out. Sightings in every other state are ignored.
    /// </summary>
    public void OnVision()
    {
        if (CurrentState == State.Roam || (CurrentState == State.Idle && _noticeCooldown <= 0f))
        {
            UpdateState(State.Notice);
            _playerTarget = _enemy.Vision.onVisionTriggeredPlayer;
            _noticeCooldown = 6f;
        }
    }

    /// <summary>
    /// Uses the same gate as OnVision, with the grabbing player as the target, but it does not
    /// start the cooldown.
    /// </summary>
    public void OnGrab()
    {
        if (CurrentState == State.Roam || (CurrentState == State.Idle && _noticeCooldown <= 0f))
        {
            UpdateState(State.Notice);
            _playerTarget = _enemy.Rigidbody.onGrabbedPlayerAvatar;
        }
    }
    
    /// <summary>
    /// Hands despawning to the enemy's parent; the state machine is not moved to Despawn here.
    /// </summary>
    public void OnDeath()
    {
        _enemy.EnemyParent.Despawn();
    }

    /// <summary>
    /// Same flash as the centipede: hurtLerp rises 2.5 per second to 1 (0.4 s), then every
    /// material's overlay is set to 0.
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
    /// Faces the direction of travel in Roam and Follow, and faces the target in Notice. In every
    /// other state the last target is kept, so the enemy holds its heading while idle, attacking or
    /// on the ceiling.
    /// </summary>
    private void RotationLogic()
    {
        horizontalRotationSpring.speed = 6f;
        horizontalRotationSpring.damping = 0.8f;
        if (CurrentState == State.Roam || CurrentState == State.Follow)
        {
            if (_navMeshAgent.AgentVelocity.magnitude > 0.1f)
            {
                _horizontalRotationTarget = Quaternion.LookRotation(_navMeshAgent.AgentVelocity.normalized);
                _horizontalRotationTarget.eulerAngles = new Vector3(0f, _horizontalRotationTarget.eulerAngles.y, 0f);
            }
        }
        else if (CurrentState == State.Notice)
        {
            var direction = _playerTarget.transform.position - transform.position;

            _horizontalRotationTarget = Quaternion.LookRotation(direction);
            // Only the yaw is kept, so a player above or below never tilts the body.
            _horizontalRotationTarget.eulerAngles = new Vector3(0f, _horizontalRotationTarget.eulerAngles.y, 0f);
        }

        transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, _horizontalRotationTarget);
    }

    /// <summary>
    /// True only when at most 0.05 of path is left and the agent is still moving faster than 0.05;
    /// a stopped agent does not count.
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
        Roam,
        Idle,
        GoToCeiling,
        OnCeiling,
        DropFromCeiling,
        Attack,
        Notice,
        Follow,
        Stun,
        Despawn
    }
}
