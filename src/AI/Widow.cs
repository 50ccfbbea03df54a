/*
 * Enemy logic for a Widow that runs only on the master client or in singleplayer, and only after
 * level generation. Each frame it moves to Stun while the Enemy is stunned, advances the hurt
 * overlay fade and turns the body toward the nav agent's heading. State changes go through
 * UpdateState, which resets the timer, raises _stateImpulse and mirrors the new state to every
 * client through an RPC. None of the per-state cases does anything yet.
 */
namespace ZenmeTia.AI
{
    using System;
    using System.Collections.Generic;
    using Photon.Pun;
    using UnityEngine;

    internal class Widow : MonoBehaviour
    {
        public WidowAnimationController VoodooAnim;
        public EnemyRigidbody EnemyRigidbody;
        
        internal Enemy _enemy;
        private PhotonView _photonView;
        
        [Header("State")]
        [SerializeField] public State CurrentState;
        
        [SerializeField] public float stateTimer;
        [SerializeField] public float stateHaltTimer;
        
        /// <summary>
        /// While true, HurtEffect advances hurtLerp each frame until the fade completes.
        /// </summary>
        private bool   _hurtImpulse;
        private float  hurtLerp;
        /// <summary>
        /// Holds the shader property ID of the overlay amount, not an amount.
        /// </summary>
        private int    _hurtAmount;

        internal bool _stateImpulse;
        
        [Header("Animation")]
        [SerializeField] private AnimationCurve hurtCurve;
        [SerializeField] private SkinnedMeshRenderer[] _skinnedMeshRenderer;
        [SerializeField] private MeshRenderer[] _MeshRenderer;
        
        /// <summary>
        /// Renderer.materials gives per-renderer material instances, so the overlay changes only
        /// this Widow.
        /// </summary>
        private List<Material> _hurtMaterial = new List<Material>();
        
        private Quaternion _horizontalRotationTarget  = Quaternion.identity;
        
        [Header("Rotation")]
        public SpringQuaternion horizontalRotationSpring;
        
        #region Getters
        private EnemyNavMeshAgent _navMeshAgent => this._enemy.NavMeshAgent;
        private EnemyRigidbody _rigidbody => this._enemy.Rigidbody;
        private EnemyParent _enemyParent => this._enemy.EnemyParent;
        private EnemyVision _Vision => this._enemy.Vision;
        
        public Enemy Enemy => this._enemy;
        #endregion
        
        public enum State
        {
            Spawn,
            Stun,
            Despawn
        }

        private void Awake() 
        {
            this._enemy = this.GetComponent<Enemy>();
            this._photonView = this.GetComponent<PhotonView>();
            
            this._hurtAmount = Shader.PropertyToID("_ColorOverlayAmount");
            
            foreach ( SkinnedMeshRenderer rend in this._skinnedMeshRenderer )
            {
                if ( rend != null )
                    this._hurtMaterial.AddRange(rend.materials);
            }
            foreach ( MeshRenderer rend in this._MeshRenderer )
            {
                if ( rend != null )
                    this._hurtMaterial.AddRange(rend.materials);
            }
            
            // The serialized curve is replaced at startup by the shared impact curve.
            this.hurtCurve = AssetManager.instance.animationCurveImpact;
        }

        private void Update()
        {
            if ( SemiFunc.IsMasterClientOrSingleplayer() && LevelGenerator.Instance.Generated )
            {
                if ( !this._enemy.Stunned )
                {
                    switch ( this.CurrentState )
                    {
                        case State.Spawn:
                            break;
                        case State.Stun:
                            break;
                        case State.Despawn:
                            break;
                        default:
                            // Unreachable for the three named states; it throws only if a value
                            // outside the enum reaches this switch.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else
                {
                    // UpdateState acts only on a change, so calling it on every stunned frame
                    // sends one RPC.
                    this.UpdateState(State.Stun);
                }
                
                this.HurtEffect();
                this.RotationLogic();
            }
        }
        
        [PunRPC]
        private void UpdateStateRPC(State _state)
        {
            this.CurrentState = _state;
        }
        
        public void UpdateState(State _newState)
        {
            if ( this.CurrentState != _newState )
            {
                this.CurrentState = _newState;
                // Entering a new state restarts its timer at zero.
                this.stateTimer = 0;
                this._stateImpulse = true;
                
                if ( GameManager.Multiplayer() )
                    this._photonView.RPC("UpdateStateRPC", RpcTarget.All, this.CurrentState);
                else
                    this.UpdateStateRPC(this.CurrentState);
            }
        }

        private void HurtEffect()
        {
            if ( this._hurtImpulse )
            {
                // At 2.5 per second the fade takes 0.4 s, about 24 frames at 60 fps.
                this.hurtLerp += 2.5f * Time.deltaTime;
                    this.hurtLerp = Mathf.Clamp01(this.hurtLerp);
                    foreach (Material m in this._hurtMaterial)
                    {
                        if (m != null)
                            m.SetFloat(this._hurtAmount, this.hurtCurve.Evaluate(this.hurtLerp));
                        // On the last step the overlay is forced to 0 whatever value the curve
                        // ends on.
                        if (this.hurtLerp >= 1f)
                        {
                            if (m != null)
                                m.SetFloat(this._hurtAmount, 0);
                        }
                }

                    if (this.hurtLerp >= 1f)
                    {
                        // Resets the fade so the next hurt impulse starts from the beginning of
                        // the curve.
                        this.hurtLerp = 0f;
                        this._hurtImpulse = false;
                    }
            }
        }
        
        private void RotationLogic()
        {
            // Spring settings are written again on every frame and override any values set in the
            // inspector.
            this.horizontalRotationSpring.speed = 10f;
            this.horizontalRotationSpring.damping = 1f;

            // Below a speed of 0.1 the agent counts as standing still, and the last heading is
            // kept.
            if ( this._navMeshAgent.AgentVelocity.magnitude > 0.1f )
            {
                this._horizontalRotationTarget = Quaternion.LookRotation(this._navMeshAgent.AgentVelocity.normalized);
                // Only the yaw is kept, so the body never pitches or rolls toward a sloped
                // velocity.
                this._horizontalRotationTarget.eulerAngles = new Vector3(0, this._horizontalRotationTarget.eulerAngles.y, 0);
            }

            // The rotation is read from the spring on every frame, so when the agent stops it
            // keeps aiming at the last stored heading.
            this.transform.rotation = SemiFunc.SpringQuaternionGet(this.horizontalRotationSpring, this._horizontalRotationTarget);
        }
    }
}
