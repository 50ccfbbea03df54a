/*
 * Drives a voodoo enemy whose state machine runs only on the master client or in singleplayer,
 * while every client handles the audio, rotation and screen effects that follow from the synced
 * state. Each state method runs an entry branch once while _stateImpulse is set, then a per-frame
 * branch usually timed by stateTimer. UpdateState switches state, rearms the entry branch and
 * broadcasts the new state through UpdateStateRPC. The other RPCs set flags or change the target,
 * so every peer sees the same impulses and the same chosen player. Only the targeted player's
 * client shows the meshes, because SetPlayerTargetRPC hides the renderers for everyone else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.PlayerLoop;

namespace ZenmeTia.AI;

/// <summary>
/// The same component runs on every peer; Update splits its work into a master-only block that
/// decides states and targets, and a shared block that reacts to them.
/// </summary>
internal class Voodoo : MonoBehaviour
{
    [Header("State")]
    [SerializeField] public State CurrentState;
    /// <summary>
    /// Counts down inside most states; UpdateState zeroes it on every change, so each entry branch
    /// sets its own duration.
    /// </summary>
    [SerializeField] public float stateTimer;
    [SerializeField] public float stateHaltTimer;
    
    [Header("Animation")]
    [SerializeField] private Transform headRotation;
    [SerializeField] private Transform faceLookAt;
    
    /// <summary>
    /// Replaced in Awake by the game's impact curve, so a value set in the inspector is not used.
    /// </summary>
    [SerializeField] private AnimationCurve hurtCurve;
    [SerializeField] private SkinnedMeshRenderer[] _skinnedMeshRenderer;
    [SerializeField] private MeshRenderer[] _MeshRenderer;
    [SerializeField] private ParticleSystem[] _TeleportOut;
    public ParticleSystem headRage;
    
    /// <summary>
    /// Filled in Awake from both renderer arrays; HurtEffect writes the overlay amount into each of
    /// these materials.
    /// </summary>
    private readonly List<Material> _hurtMaterial = new();

    [Header("Rotation and LookAt")] 
    public SpringQuaternion horizontalRotationSpring;
    /// <summary>
    /// Yaw-only rotation goal fed each frame into horizontalRotationSpring; it keeps its last value
    /// in states that do not update it, such as Stun and Despawn.
    /// </summary>
    private Quaternion _horizontalRotationTarget = Quaternion.identity;
    
    public float moveSpeedMax = 5f;
    public float moveSpeedMin;
    /// <summary>
    /// Seconds between the starts of two Follow steps when not raging; Awake overwrites the
    /// inspector value from the run's progress.
    /// </summary>
    public float stepDelay = 2f;

    /// <summary>
    /// Player this enemy hunts; set on the master by SetPlayerTarget and on every peer by
    /// SetPlayerTargetRPC.
    /// </summary>
    public PlayerAvatar _playerTarget;
    public GameObject dollValuable;
    
    private Vector3 _agentDestination;
    /// <summary>
    /// Player position captured when LookUnderStart begins; RotationLogic turns the body toward it
    /// during the look-under states.
    /// </summary>
    private Vector3 _lookUnderPosition;
    private Vector3 _lookUnderLookAtPosition;
    /// <summary>
    /// Navmesh point near that player where the enemy walks before crouching; falls back to the
    /// player's last navmesh position.
    /// </summary>
    private Vector3 _lookUnderPositionNavmesh;

    private bool _hurtImpulse;
    /// <summary>
    /// Progress from 0 to 1 of the current hurt flash, advanced by HurtEffect.
    /// </summary>
    private float hurtLerp;
    /// <summary>
    /// Holds the shader property ID returned by Shader.PropertyToID, not an amount.
    /// </summary>
    private int _hurtAmount;

    /// <summary>
    /// Starts true so the first state entered runs its entry branch at once.
    /// </summary>
    internal bool _stateImpulse = true;
    internal bool _stepImpulse;
    internal bool _isLookingUnder;
    internal bool _lookUnderImpulse;
    internal bool _underAttackImpulse;
    internal bool _attackImpulse;
    internal bool _deathImpulse;
    internal bool _rageImpulse;
    internal bool _isRaging;
    internal bool _endRageImpulse;
    internal bool _visibilityImpulse;
    internal bool _canTurn;
    internal bool _ambientExists;
    
    /// <summary>
    /// Seconds of walking left in the current Follow step; once it reaches zero the agent is held
    /// in place until the next step.
    /// </summary>
    private float _step;
    private float _stepTime;
    private float _moveTime;
    /// <summary>
    /// Random extra delay of 0 to 0.12 seconds, fixed per instance in Awake and added to the
    /// LookUnderStart wait.
    /// </summary>
    private float _actionDelay;
    /// <summary>
    /// While above zero, Follow uses the short 0.68 second step cycle; Update counts it down and
    /// ends the rage once it runs out.
    /// </summary>
    public float _rageTimer;
    /// <summary>
    /// Seconds before a grab may change the target again; OnGrab sets it to 6 and Update counts it
    /// down on the master.
    /// </summary>
    private float _grabSwitchCooldown;

    private bool _rotateHead = true;
    
    /// <summary>
    /// These properties read through _enemy on each access instead of caching the components.
    /// </summary>
    private EnemyNavMeshAgent _navMeshAgent => _enemy.NavMeshAgent;
    private EnemyRigidbody _rigidbody => _enemy.Rigidbody;
    private EnemyParent _enemyParent => _enemy.EnemyParent;
    private EnemyVision _Vision => _enemy.Vision;
    internal Enemy _enemy;
    private EnemyHealth _enemyHealth;
    private EnemyStateStunned _enemyStateStunned;
    private PhotonView _photonView;
    
    
    public VoodooAnimationController VoodooAnim;
    public EnemyRigidbody EnemyRigidbody;
    
    public Enemy Enemy => _enemy;

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _enemyHealth = GetComponent<EnemyHealth>();
        _enemyStateStunned = GetComponent<EnemyStateStunned>();
        _photonView = GetComponent<PhotonView>();
        _hurtAmount = Shader.PropertyToID("_ColorOverlayAmount");
        _actionDelay = UnityEngine.Random.Range(0, 0.12f);
        
        // Renderer.materials returns per-renderer material instances, so tinting them affects only
        // this enemy.
        foreach (SkinnedMeshRenderer smr in _skinnedMeshRenderer)
        {
            if (smr != null)
                _hurtMaterial.AddRange(smr.materials);
        }
        
        foreach (MeshRenderer mr in _MeshRenderer)
        {
            if (mr != null)
                _hurtMaterial.AddRange(mr.materials);
        }

        hurtCurve = AssetManager.instance.animationCurveImpact;
        
        var levelsCompleted = RunManager.instance.levelsCompleted;
        // Cases are tested in order, so each range starts where the one above ends: 0 levels give
        // 3 seconds, 1 gives 2.5, 2 to 5 give 2, 6 to 11 give 1.5, and 12 or more give 1. For
        // example 4 completed levels fail < 1 and < 2 and match < 6, giving 2.
        switch (levelsCompleted)
        {
            case < 1:
                stepDelay = 3;
                break;
            case < 2:
                stepDelay = 2.5f;
                break;
            case < 6:
                stepDelay = 2;
                break;
            case < 12:
                stepDelay = 1.5f;
                break;
            default:
                stepDelay = 1;
                break;
        }
    }

    private void Update()
    {
        // State and target decisions are made on one machine only and reach the others by RPC.
        if (SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance.Generated)
        {
            if (!_enemy.Stunned)
            {
                switch (CurrentState)
                {
                    case State.Spawn:
                        StateSpawn();
                        break;
                    case State.Follow:
                        StateFollow();
                        break;
                    case State.Attack:
                        StateAttack();
                        break;
                    case State.Stun:
                        StateStun();
                        break;
                    case State.LookUnder:
                        StateLookUnder();
                        break;
                    case State.LookUnderAttack:
                        StateLookUnderAttack();
                        break;
                    case State.LookUnderStart:
                        StateLookUnderStart();
                        break;
                    case State.LookUnderIntro:
                        StateLookUnderIntro();
                        break;
                    case State.LookUnderStop:
                        StateLookUnderStop();
                        break;
                    case State.Despawn:
                        StateDespawn();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                // A stun is passed through within one frame: the state becomes Stun, the flag is
                // cleared so the next frame is not caught again, and StateStun moves straight on
                // to Follow.
                UpdateState(State.Stun);
                _enemy.Stunned = false;
                StateStun();
            }

            // The hurt flash is advanced only here, inside the master block.
            HurtEffect();

            // Once the rage timer is spent the end of rage is broadcast; this stops firing after
            // EndRageImpulseRPC has cleared _isRaging here.
            if (_rageTimer > 0f)
                _rageTimer -= Time.deltaTime;
            else if (_isRaging)
                DoEndRageImpulse();

            if (_grabSwitchCooldown > 0f) 
                _grabSwitchCooldown -= Time.deltaTime;

            //if target is null, find a new target
            if (_playerTarget == null)
            {
                // A null name picks a random living player in multiplayer, or the local player in
                // singleplayer.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    SetPlayerTarget(null);
            }
            //if target is dead, find a new target
            else if (_playerTarget.deadSet && CurrentState != State.Attack && 
                     CurrentState != State.LookUnderAttack)
            {
                // Retargeting waits while Attack or LookUnderAttack runs, so those states finish
                // on the player they caught.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    SetPlayerTarget(null);
            }   
        }

        // Runs on every client: the rage ambience fades in at one volume unit per second only
        // where the local player is the target, and fades out everywhere else.
        if (_playerTarget != null)
        {
            if (_isRaging && _playerTarget.playerName == PlayerAvatar.instance.playerName)
            {
                if (VoodooAnim.rageAmbientAudio.volume < 1)
                    VoodooAnim.rageAmbientAudio.volume += Time.deltaTime;
            }
            else
            {
                if (VoodooAnim.rageAmbientAudio.volume > 0)
                    VoodooAnim.rageAmbientAudio.volume -= Time.deltaTime;
            }
        }
        
        // _ambientExists is set in OnSpawn and cleared on entering Despawn, so the ambience fades
        // in over about a second after spawn.
        if (_ambientExists)
        {
            if (VoodooAnim.ambientAudio.volume < 1)
                VoodooAnim.ambientAudio.volume += Time.deltaTime;
        }
        else
        {
            if (VoodooAnim.ambientAudio.volume > 0)
                VoodooAnim.ambientAudio.volume -= Time.deltaTime;
        }
        
        
        // Body rotation, head rotation and screen effects run on every client once the level
        // exists and the enemy is spawned.
        if (LevelGenerator.Instance.Generated && _enemy.EnemyParent.Spawned)
        {
            RotationLogic();
            HeadRotationLogic();
            
            //Jump scare
            if (_playerTarget != null && _playerTarget.isLocal && !_playerTarget.deadSet)
            {
                // While either attack plays, the targeted local player gets a forced look at the
                // face, slowed movement and time, a zoom and a dark vignette; outside attacks,
                // standing within 3.5 m gives a fainter vignette.
                if (CurrentState == State.Attack || CurrentState == State.LookUnderAttack)
                {
                    _playerTarget.OverridePupilSize(5f,6, 1, 0.5f, 1, 0.5f, 0.1f);
                    PlayerController.instance.overrideSpeedMultiplier = 0.5f;
                    PlayerController.instance.overrideSpeedTimer= 0.1f;
                    PlayerController.instance.OverrideTimeScale(0.1f, 0.1f);
                    
                    CameraAim.Instance.AimTargetSoftSet(faceLookAt.position, 0.1f, 2f, 4f, base.gameObject, 100);
                    OverrideVignetteFix(Color.black, 0.6f,1, 5, 5, 0.1f,base.gameObject);
                    CameraZoom.Instance.OverrideZoomSet(60, 0.1f,5, 1, base.gameObject, 50);
                }
                else if (Vector3.Distance(_playerTarget.transform.position, transform.position) < 3.5f)
                    OverrideVignetteFix(Color.black, 0.35f,1, 1, 1, 0.1f,base.gameObject);
            }

            // A red vignette marks rage, shown only to the targeted player.
            if (_isRaging && _playerTarget != null && _playerTarget.playerName == PlayerAvatar.instance.playerName) 
                OverrideVignetteFix(Color.red, 0.6f,1, 1, 1, 0.1f,base.gameObject);
        }
    }

    //State
    private void StateSpawn()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            // Warping snaps the agent to the spawn point and ResetPath drops any old route; the
            // next frame moves on to Follow, whose UpdateState zeroes stateTimer again.
            _navMeshAgent.Warp(transform.position);
            _navMeshAgent.ResetPath();
            
            stateTimer = 2;
        }
        else
        {
            UpdateState(State.Follow);
        }
    }

    private void StateStun()
    {
        // Cancels the base stun state and its timer so the enemy resumes at once in Follow.
        _enemyStateStunned.active = false;
        
        UpdateState(State.Follow);
        _enemyStateStunned.enemy.CurrentState = EnemyState.Roaming;
        _enemyStateStunned.stunTimer = 0;
    }

    private void StateFollow()
    {
        if (_stateImpulse)
        {
            bool agentUpdated = false;
            
            // Rage shortens the whole step cycle: with stepDelay 2 the enemy walks 0.5 s and
            // stands 1.5 s, while raging it walks 0.5 s and stands 0.18 s.
            if (_rageTimer <= 0)
                stateTimer = stepDelay;
            else
                stateTimer = 0.68f;

            // Each step walks 0.5 s at speed 2.5, about 1.25 m.
            _step = 0.5f;
            _stepTime = _step;
            
            // Returning here leaves _stateImpulse true, so the entry branch is retried next frame
            // until a target exists.
            if(_playerTarget == null)
                return;
            
            // NavMeshHit result to store the position
            NavMesh.SamplePosition(_playerTarget.transform.position, out var hit, 10.0f, NavMesh.AllAreas);
            // The sampled point is used only if ground on the Default layer lies within 5 m below
            // it; otherwise the step is retried next frame.
            if (_playerTarget && Physics.Raycast(hit.position, Vector3.down, 5, LayerMask.GetMask("Default")))
            {
                _agentDestination = hit.position;
                agentUpdated = true;
            }
            
            if (!agentUpdated) 
                return;
            
            // Every peer gets the step flag before the agent is sent toward the target.
            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(StepImpulseRPC), RpcTarget.All);
            else
                StepImpulseRPC();
            
            _stateImpulse = false;
            
            _navMeshAgent.SetDestination(_agentDestination);
        }
        else
        {
            // During the step the speed is forced to 2.5; after it the agent is stopped and warped
            // onto its own position each frame so it stays put.
            if (_step > 0)
            {
                _step -= Time.deltaTime;
                _navMeshAgent.Agent.speed = 2.5f;
            }
            else
            {
                _navMeshAgent.Agent.speed = 0f;
                _navMeshAgent.SetDestination(transform.position);
                _navMeshAgent.Warp(transform.position);
            }

            if(_playerTarget == null)
                return;
            
            // Tests run in order: a crawling, non-tumbling player within 1.8 m starts a look-under
            // before the 0.7 m attack range is checked, and a crawling player within 2 m of the
            // head pins stateTimer at 0.5 so no new step begins while they stay there.
            if (_playerTarget.isCrawling && !_playerTarget.isTumbling &&
                    Vector3.Distance(transform.position, _playerTarget.transform.position) < 1.8f)
                UpdateState(State.LookUnderStart);
            else if(Vector3.Distance(_playerTarget.transform.position, transform.position) < 0.7f)
                UpdateState(State.Attack);
            else if (_playerTarget.isCrawling && 
                     Vector3.Distance(_playerTarget.transform.position, headRotation.transform.position) < 2f)
                stateTimer = 0.5f;
            else
            {
                if (stateTimer > 0)
                    stateTimer -= Time.deltaTime;
                else
                {
                    // UpdateState does nothing when the state is unchanged, so the entry flag is
                    // set by hand to start the next step.
                    _stateImpulse = true;
                    UpdateState(State.Follow);
                }
            }
        }
    }

    private void StateAttack()
    {
        if (_stateImpulse)
        {
            // Entering an attack ends any rage and zeroes its timer, so the later Follow uses the
            // normal step delay.
            _rageTimer = 0;
            DoEndRageImpulse();

            _navMeshAgent.Agent.SetDestination(transform.position);
            _navMeshAgent.Agent.Warp(transform.position);
            _navMeshAgent.Agent.speed = 0f;
            
            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(AttackImpulseRPC), RpcTarget.All);
            else
                AttackImpulseRPC();
            
            // The attack lasts 5 s; afterwards a new target is chosen, so in multiplayer the enemy
            // may move on to another living player.
            stateTimer = 5f;
            _stateImpulse = false;
        }
        else
        {
            if (stateTimer > 0)
                stateTimer -= Time.deltaTime;
            else
            {
                SetPlayerTarget(null);
                UpdateState(State.Follow);
            }
        }
    }

    private void StateLookUnderStart()
    {
        if (_stateImpulse)
        {
            _navMeshAgent.Agent.SetDestination(transform.position);
            _navMeshAgent.Agent.Warp(transform.position);
            // Walks at the Follow step's speed, as Follow may leave the agent standing at 0.
            _navMeshAgent.Agent.speed = 2.5f;
            
            //Find Target
            _lookUnderPosition = _playerTarget.transform.position;
            _lookUnderLookAtPosition = _lookUnderPosition;
            
            NavMeshHit hit;
            // Only a navmesh point within 1.8 m of the player with ground below is used; otherwise
            // the player's last navmesh position becomes the goal.
            NavMesh.SamplePosition(_playerTarget.transform.position, out hit, 1.8f, NavMesh.AllAreas);
            if (_playerTarget && Physics.Raycast(hit.position, Vector3.down, 5, LayerMask.GetMask("Default")))
            {
                _lookUnderPositionNavmesh = hit.position;
            }
            else
            {
                _lookUnderPositionNavmesh = _playerTarget.LastNavmeshPosition;
            }
            
            // Waits a little over a second, with the random 0 to 0.12 s part differing per
            // instance.
            stateTimer = 1 + _actionDelay;
            _stateImpulse = false;
            
            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(StepImpulseRPC), RpcTarget.All);
            else
                StepImpulseRPC();
        }
        else
        {
            if(_playerTarget == null)
                return;

            _enemy.NavMeshAgent.SetDestination(_lookUnderPositionNavmesh);
            
            // Both branches spend the same timer: near the goal it counts toward crouching, while
            // a player more than 1 m from the enemy makes it count toward giving up; when neither
            // holds, the timer pauses.
            if (Vector3.Distance(transform.position, _lookUnderPositionNavmesh) < 0.8f)
            {
                stateTimer -= Time.deltaTime;
                if (stateTimer <= 0)
                    UpdateState(State.LookUnderIntro);
            }
            else if (Vector3.Distance(transform.position, _playerTarget.transform.position) > 1.0f)
            {
                stateTimer -= Time.deltaTime;
                if (stateTimer <= 0)
                    UpdateState(State.Follow);
            }
        }
    }

    private void StateLookUnderIntro()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            // The intro lasts 1 s; _isLookingUnder stays true on every peer until LookUnderStop
            // clears it.
            stateTimer = 1f;

            if (GameManager.Multiplayer())
            {
                _photonView.RPC(nameof(LookUnderImpulseRPC), RpcTarget.All);
                _photonView.RPC(nameof(IsLookingUnderRPC), RpcTarget.All, true);
                
            }
            else
            {
                LookUnderImpulseRPC();
                IsLookingUnderRPC(true);
            }
        }
        else
        {
            stateTimer -= Time.deltaTime;
            
            if (stateTimer <= 0)
                UpdateState(State.LookUnder);
        }
    }

    private void StateLookUnder()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            stateTimer = 1f;
        }
        else
        {
            // The timer is counted down before the null check, so without a target it still runs
            // out, but no transition is made.
            stateTimer -= Time.deltaTime;
            _enemy.Vision.StandOverride(0.25f);
            
            if(_playerTarget == null)
                return;

            // An attack needs the player crawling, within 1.2 m of the body and more than 0.5 m
            // ahead along the face's forward axis, since the offset is not normalized; a crawling
            // player within 2.6 m refills the 1 s timer so the enemy keeps looking.
            if (_playerTarget.isCrawling && 
                    Vector3.Distance(_enemy.Rigidbody.transform.position, _playerTarget.transform.position) < 1.20f &&
                    Vector3.Dot(faceLookAt.forward, _playerTarget.transform.position - faceLookAt.position) > 0.5f)
                UpdateState(State.LookUnderAttack);
            else if (_playerTarget.isCrawling && 
                     Vector3.Distance(_enemy.Rigidbody.transform.position, _playerTarget.transform.position) < 2.6f)
                stateTimer = 1;
            else if (stateTimer <= 0)
                UpdateState(State.LookUnderStop);
        }
    }

    private void StateLookUnderAttack()
    {
        if (_stateImpulse)
        {
            // Like Attack, this ends any rage before the 3 s attack starts.
            DoEndRageImpulse();
            _rageTimer = 0;
            
            stateTimer = 3f;
            _stateImpulse = false;

            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(UnderAttackImpulseRPC), RpcTarget.All);
            else
                UnderAttackImpulseRPC();
        }
        else
        {
            stateTimer -= Time.deltaTime;
            
            if (stateTimer <= 0)
            {
                // After 3 seconds a disabled or missing target ends the look-under. Otherwise the
                // enemy keeps looking.
                if (_playerTarget == null || _playerTarget.isDisabled)
                    UpdateState(State.LookUnderStop);
                else
                    UpdateState(State.LookUnder);
            }
        }
    }
    
    private void StateLookUnderStop()
    {
        if (_stateImpulse)
        {
            _stateImpulse = false;
            // Clears the looking-under flag on every peer, then returns to Follow after 0.5 s.
            stateTimer = 0.5f;

            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(IsLookingUnderRPC), RpcTarget.All, false);
            else
                IsLookingUnderRPC(false);
        }
        else
        {
            stateTimer -= Time.deltaTime;
            
            if (stateTimer <= 0)
                UpdateState(State.Follow);
        }
    }

    private void StateDespawn()
    {
        // Despawn has no per-frame branch, so the enemy stays here until something else calls
        // UpdateState.
        if (_stateImpulse)
        {
            _enemy.NavMeshAgent.SetDestination(transform.position);
            _enemy.NavMeshAgent.Warp(transform.position);
            
            _stateImpulse = false;
            stateTimer = 2f;

            // Set only on the machine running the state machine.
            _ambientExists = false;
            
            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(DespawnImpulseRPC), RpcTarget.All);
            else
                DespawnImpulseRPC();
        }
    }

    //Photon RPC
    [PunRPC]
    private void UpdateStateRPC(State _state)
    {
        // Non-master peers learn the state only through this, and it drives their body rotation,
        // head speed and attack screen effects.
        CurrentState = _state;
    }

    [PunRPC]
    private void StepImpulseRPC()
    {
        // These impulse RPCs set flags on every peer; this class never reads or clears them.
        _stepImpulse = true;
    }

    [PunRPC]
    private void RageImpulseRPC()
    {
        // _isRaging is the flag Update and DoRageImpulse read; _rageImpulse only marks the change.
        _rageImpulse = true;
        _isRaging = true;
    }
    
    [PunRPC]
    private void EndRageImpulseRPC()
    {
        _endRageImpulse = true;
        _isRaging = false;
    }
    
    [PunRPC]
    private void DespawnImpulseRPC()
    {
        _deathImpulse = true;
    }

    [PunRPC]
    private void AttackImpulseRPC()
    {
        _attackImpulse = true;
    }
    
    [PunRPC]
    private void LookUnderImpulseRPC()
    {
        _lookUnderImpulse = true;
    }
    
    [PunRPC]
    private void IsLookingUnderRPC(bool value)
    {
        _isLookingUnder = value;
    }
    
    [PunRPC]
    private void UnderAttackImpulseRPC()
    {
        _underAttackImpulse = true;
    }

    [PunRPC]
    private void SetPlayerTargetRPC(string name)//gets the player avatar from the name so it can be synced
    {
        // plays particle effect for the previous target
        if (_playerTarget != null && _playerTarget.playerName == PlayerAvatar.instance.playerName)
        {
            // Plays the teleport particles for the local player if they were the target before
            // this change.
            foreach (var particleSystem in _TeleportOut)
            {
                particleSystem.Play();
            }
        }
        
        //updates target
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            // If several players share the name the last one wins; if none matches, the old target
            // stays.
            if (p.playerName == name)
            {
                _playerTarget = p;
            }
        }

        //disables all renderers
        foreach (MeshRenderer mr in _MeshRenderer)
        {
            // Renderers are first hidden for everyone, then shown only where the local player is
            // the target, so each enemy is visible to one player at a time.
            mr.enabled = false;
        }
        
        foreach (SkinnedMeshRenderer smr in _skinnedMeshRenderer)
        {
            smr.enabled = false;
        }

        //enables self renderers if theyre the target
        if (PlayerAvatar.instance.playerName == _playerTarget.playerName)
        {
            foreach (MeshRenderer mr in _MeshRenderer)
            {
                mr.enabled = true;
            }
            
            foreach (SkinnedMeshRenderer smr in _skinnedMeshRenderer)
            {
                smr.enabled = true;
            }
        }
        
        //enables particle if target
        if (_playerTarget.playerName == PlayerAvatar.instance.playerName)
        {
            foreach (var particleSystem in _TeleportOut)
            {
                particleSystem.Play();
            }
            
            VoodooAnim.voodooSwitchSound.Play(transform.position);
        }
    }

    //looking logic
    private void RotationLogic()
    {
        // In look-under states the body faces the stored player position, yaw only; within 0.1 m
        // the old goal is kept, since LookRotation needs a non-zero direction.
        if (CurrentState == State.LookUnderStart || CurrentState == State.LookUnderIntro || 
                CurrentState == State.LookUnder || CurrentState == State.LookUnderAttack)
        {
            horizontalRotationSpring.speed = 10;
            horizontalRotationSpring.damping = 1;

            if (Vector3.Distance(_lookUnderPosition, transform.position) > 0.1f)
            {
                _horizontalRotationTarget =
                    Quaternion.LookRotation(_lookUnderPosition - transform.position);
                _horizontalRotationTarget.eulerAngles =
                    new Vector3(0, _horizontalRotationTarget.eulerAngles.y, 0);
            }
        }
        else if(CurrentState != State.Stun && CurrentState != State.Despawn)
        {
            horizontalRotationSpring.speed = 10;
            horizontalRotationSpring.damping = 1;

            // Otherwise it faces its movement, except in Follow at speed 0, where the agent was
            // just stopped and leftover velocity would turn it.
            if (_navMeshAgent.AgentVelocity.magnitude > 0.1f)
            {
                if (CurrentState == State.Follow && _navMeshAgent.Agent.speed == 0)
                    return;

                _horizontalRotationTarget = Quaternion.LookRotation(_navMeshAgent.AgentVelocity.normalized);
                _horizontalRotationTarget.eulerAngles =
                    new Vector3(0, _horizontalRotationTarget.eulerAngles.y, 0);
            }
        }
        
        // Applied every frame, so in Stun and Despawn the spring keeps easing toward the last
        // goal.
        transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, _horizontalRotationTarget);
    }

    private void HeadRotationLogic()
    {
        if (_rotateHead && _playerTarget != null && !_playerTarget.spectating)
        {
            var rotationSpeed = Time.deltaTime * 2;
            if(CurrentState == State.Attack || CurrentState == State.LookUnderAttack)
                rotationSpeed = Time.deltaTime * 4;
            
            // Each client turns the head toward its own camera, not the target's, so every viewer
            // sees it looking at them.
            var direction = PlayerAvatar.instance.localCamera.transform.position - headRotation.transform.position;
            Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
            
            // The lerp factor is per frame: at 60 fps about 0.033, or 0.067 during attacks, so the
            // head eases instead of snapping.
            headRotation.rotation = Quaternion.Lerp(headRotation.rotation, rotation, rotationSpeed);
        }
    }

    private void HurtEffect()
    {
        if (_hurtImpulse)
        {
            // Rises 2.5 per second, so a flash takes 0.4 s; on the last frame the overlay is reset
            // to 0 so the curve's end value is not left on.
            hurtLerp += 2.5f * Time.deltaTime;
            hurtLerp = Mathf.Clamp01(hurtLerp);
            
            foreach (Material mat in _hurtMaterial)
            {
                if(mat != null)
                    mat.SetFloat(_hurtAmount, hurtCurve.Evaluate(hurtLerp));
                
                if (hurtLerp >= 1)
                {
                    if(mat != null)
                        mat.SetFloat(_hurtAmount, 0f);
                }
            }

            // A hurt during a running flash only keeps _hurtImpulse true; hurtLerp is not
            // restarted.
            if (hurtLerp >= 1)
            {
                hurtLerp = 0;
                _hurtImpulse = false;
            }
        }
    }

    //Methods
    public void UpdateState(State _newState)
    {
        // Only a real change zeroes stateTimer and rearms the entry branch; repeating the current
        // state does neither.
        if (CurrentState != _newState)
        {
            CurrentState = _newState;
            stateTimer = 0;
            _stateImpulse = true;
            
            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(UpdateStateRPC), RpcTarget.All, CurrentState);
            else
                UpdateStateRPC(CurrentState);
        }

        // The spawn animation restarts from frame 0 on the calling machine even when Spawn was
        // already current.
        if (CurrentState == State.Spawn)
            VoodooAnim.animator.Play("VoodooSpawn", -1, 0f);
    }
    
    
    public void OnSpawn()
    {
        if(SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.EnemySpawn(_enemy))
            UpdateState(State.Spawn);
        
        // Set on every machine that receives OnSpawn, so Update fades the ambience in there.
        _ambientExists = true;

        if (SemiFunc.IsMasterClientOrSingleplayer())
            SpawnVoodooItem();
    }

    public void OnHurt()
    {
        // Writes health back to 666 on every hurt report and starts the flash.
        _enemyHealth.healthCurrent = 666;
        _hurtImpulse = true;
    }

    public void OnStun()
    {
        // Clears the base stun and its timer, then snaps the agent to its position and resumes
        // Follow.
        _enemy.Stunned = false;
        _enemy.StateStunned.Set(0);
        
        _enemy.NavMeshAgent.Warp(transform.position);
        UpdateState(State.Follow);
    }

    public void OnGrab()
    {
        // A grab switches the target to the grabber only if they are not already the target and
        // the 6 s cooldown has run out.
        if (_grabSwitchCooldown <= 0 && _playerTarget.playerName != EnemyRigidbody.onGrabbedPlayerAvatar.playerName)
        {
            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(SetPlayerTargetRPC), RpcTarget.All, EnemyRigidbody.onGrabbedPlayerAvatar.playerName);
            else
                SetPlayerTargetRPC(EnemyRigidbody.onGrabbedPlayerAvatar.playerName);
            
            _grabSwitchCooldown = 6;
        }
    }

    public void SetPlayerTarget(string name)
    {
        // A random living player is picked only in multiplayer with a non-empty list; with nobody
        // alive the target is unchanged. Otherwise the local player is targeted without an RPC, so
        // renderers are left as they are.
        if (GameManager.Multiplayer() && GameDirector.instance.PlayerList.Count > 0)
        {
            if (name == null)//pick a random alive player
            {
                List<PlayerAvatar> playersAlive = new List<PlayerAvatar>();
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (!p.deadSet)// add all alive players to the list
                    {
                        playersAlive.Add(p);
                    }
                }

                int rando = 0;
                if (playersAlive.Count > 0)
                {
                    rando = UnityEngine.Random.RandomRangeInt(0, playersAlive.Count);
                    _playerTarget = playersAlive[rando];
                    _photonView.RPC(nameof(SetPlayerTargetRPC), RpcTarget.All, _playerTarget.playerName);
                }
                
                playersAlive.Clear();
            }
            else
            {
                _photonView.RPC(nameof(SetPlayerTargetRPC), RpcTarget.All, name);
            }
        }
        else //singleplayer
        {
            _playerTarget = PlayerAvatar.instance;
        }
    }
    
    void SpawnVoodooItem(){
        string prefabId = null;
        
        // The last registered valuable whose prefab name matches dollValuable's name supplies the
        // resource path.
        foreach (var i in Valuables.RegisteredValuables)
        {
            if (i.PrefabName == dollValuable.name)
            {
                prefabId = i.ResourcePath;
            }
        }

        var pos = transform.position; 

        var canPositionNav = false;
        // Picks a level point through SemiFunc, then tries a navmesh spot within 5 m of a random
        // offset up to 3 m around it, with ground up to 8 m below.
        var levelPoint = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 20f);
        levelPoint = SemiFunc.LevelPointGet(levelPoint.transform.position, 0f, 30f);
        if (levelPoint && NavMesh.SamplePosition(levelPoint.transform.position + UnityEngine.Random.insideUnitSphere * 3f,out var hit, 5f, NavMesh.AllAreas) && Physics.Raycast(hit.position, Vector3.down, 8f, LayerMask.GetMask("Default")))
        {
            pos = hit.position;
            canPositionNav = true;
        }

        // Falls back to the level point itself, or to the enemy's own position when no level point
        // was found.
        if (levelPoint != null && !canPositionNav)
        {
            pos = levelPoint.transform.position;
        }
        
        var rotX = transform.rotation;
        // Random.Range with int arguments excludes the maximum, so the yaw is a whole degree from
        // -180 to 179.
        rotX.eulerAngles = new Vector3(0, UnityEngine.Random.Range(-180, 180), 0);

        // Checked after the position work; without a match no doll spawns.
        if (prefabId == null)
        {
            Debug.LogError("doll valuable not found");
            return;
        }

        GameObject valuable = SpawnNetworkPrefab(prefabId, pos, rotX);

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Raises _murderImpulse on the VoodooKiller found in the new doll's children.
            valuable.GetComponentInChildren<VoodooKiller>()._murderImpulse = true;
        }
    }

    public void DoRageImpulse()
    {
        // _isRaging guards repeats, so a second call while raging sends nothing; _rageTimer is
        // left to the caller.
        if (!_isRaging)
        {
            if (GameManager.Multiplayer())
                _photonView.RPC(nameof(RageImpulseRPC), RpcTarget.All);
            else
                RageImpulseRPC();
        }
    }
    
    public void DoEndRageImpulse()
    {
        // Unlike the start, the end is sent even when not raging; StateAttack and
        // StateLookUnderAttack call this on every entry.
        if (GameManager.Multiplayer())
            _photonView.RPC(nameof(EndRageImpulseRPC), RpcTarget.All);
        else
            EndRageImpulseRPC();
    }
    
    private GameObject SpawnNetworkPrefab(string prefabId, Vector3 position, Quaternion rotation)
    {
        // In multiplayer the doll is made as a room object from its resource path; in singleplayer
        // the dollValuable prefab is instantiated directly.
        if (GameManager.Multiplayer())
        {
            return PhotonNetwork.InstantiateRoomObject(prefabId, position, rotation);
        }
        else
        {
            return Instantiate(dollValuable, position, rotation);
        }
    }
    
    private void OverrideVignetteFix(Color _color, float _intensity, float _smoothness, float _speedIn,
        float _speedOut, float _time, GameObject _obj)
    {
        // Writes the vignette override only if none is active or this object already owns it, then
        // claims ownership, so another object's override is not replaced.
        if (!PostProcessing.Instance.vignetteOverrideActive || _obj == PostProcessing.Instance.vignetteOverrideObject)
        {
            _smoothness = Mathf.Clamp01(_smoothness);
            PostProcessing.Instance.vignetteOverrideActive = true;
            PostProcessing.Instance.vignetteOverrideObject = _obj;
            PostProcessing.Instance.vignetteOverrideTimer = _time;
            PostProcessing.Instance.vignetteOverrideSpeedIn = _speedIn;
            PostProcessing.Instance.vignetteOverrideSpeedOut = _speedOut;
            PostProcessing.Instance.vignetteOverrideColor = _color;
            PostProcessing.Instance.vignetteOverrideIntensity = _intensity;
            PostProcessing.Instance.vignetteOverrideSmoothness = _smoothness;
        }
    }
    
    /// <summary>
    /// Stun is passed through within one frame, and this class never leaves Despawn on its own.
    /// </summary>
    public enum State
    {
        Spawn,
        Follow,
        Attack,
        LookUnderStart,
        LookUnderIntro,
        LookUnder,
        LookUnderAttack,
        LookUnderStop,
        Stun,
        Despawn
    }
}
