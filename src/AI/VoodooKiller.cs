/*
 * A grabbable doll that, while held, takes the grabbing player as its target and, once turned into
 * a murder doll, sends a spawned Voodoo enemy raging after that player. Update jitters the head,
 * retargets when the doll is grabbed and the cooldown has run out, and turns the _murderImpulse
 * flag into SetMurderDollRPC on all clients. SetTargetPlayer broadcasts the grabber's name with
 * one random roll, so every client resolves the same target and Voodoo. voodooEnemies is a scratch
 * list that KillRandomVoodoo and SetTargetPlayerRPC fill and then clear. _canAggroDoll is set by
 * the murder-doll RPC and used up by the next target RPC, so each conversion aggroes one Voodoo at
 * most.
 */
namespace ZenmeTia.AI
{
    using System.Collections.Generic;
    using Photon.Pun;
    using UnityEngine;

    internal class VoodooKiller : MonoBehaviour
    {
        public Transform headContainer;
        public PhysGrabObject PhysGrabObject;
        public PhotonView photonView;
        public bool canRot;
        public Material headMat;
        public Material bodyMat;
        public Renderer headRenderer;
        public Renderer bodyRenderer;
        public ParticleSystem[] revealParticles;
        public AudioSource ambient;
        public Sound revealSound;

        private PlayerAvatar _playerTarget;
        private List<EnemyParent> voodooEnemies = new List<EnemyParent>();
        private Quaternion _originRot;
        /// <summary>
        /// Seconds left before grabbing can retarget; it is set to 8 on each SetTargetPlayer call
        /// and counts down in Update whether or not the doll is held.
        /// </summary>
        private float _targetCooldown;
        private bool _hidden;
        /// <summary>
        /// One-shot permission that lets the next target RPC send a Voodoo after the player.
        /// </summary>
        private bool _canAggroDoll;
        
        internal bool _murderImpulse;
        public bool murderdoll = false;
        
        private void Awake()
        {
            // The resting head rotation is captured once so that VoodooHeadRot can return to it
            // when the doll is let go.
            this._originRot = this.headContainer.localRotation;
        }
        
        private void Update()
        {
            this.VoodooHeadRot();
            
            if ( this.PhysGrabObject.grabbed )
            {
                this.canRot = true;
                // While the doll is held, the cooldown reset in SetTargetPlayer makes it retarget
                // once every 8 seconds rather than on every frame.
                if ( this._targetCooldown <= 0 )
                    this.SetTargetPlayer();
            }
            else
            {
                this.canRot = false;
            }
            
            if ( this._targetCooldown > 0 )
                this._targetCooldown -= Time.deltaTime;

            if ( this._murderImpulse )
            {
                // An RPC to All also runs on the sender, so the local call is needed only in
                // singleplayer.
                if ( GameManager.Multiplayer() )
                    this.photonView.RPC("SetMurderDollRPC", RpcTarget.All);
                else
                    this.SetMurderDollRPC();
                
                this._murderImpulse = false;
            }
        }
        
        public void KillRandomVoodoo()
        {
            // Does nothing until the doll has become a murder doll.
            if ( !this.murderdoll )
                return;
            
            // Kill random voodoo that has spawned
            foreach ( var enemy in EnemyDirector.instance.enemiesSpawned )
            {
                if ( enemy != null && enemy.Spawned && enemy.enemyName == "Voodoo" )
                    this.voodooEnemies.Add(enemy);
            }
            
            if ( this.voodooEnemies != null && this.voodooEnemies.Count > 0 )
            {
                // The integer Random.Range excludes its maximum, so the index runs from 0 to
                // Count-1; this roll is made locally and is not shared with other clients.
                var random = Random.Range(0, this.voodooEnemies.Count);
                var chosenEnemyParent = this.voodooEnemies[random];
                var voodooEnemy = chosenEnemyParent.EnableObject;
                
                var chosenVoodoo = voodooEnemy.GetComponentInChildren<Voodoo>();
                chosenVoodoo.UpdateState(Voodoo.State.Despawn);
            }
            // The list is a field, so clearing it stops the next call from adding the same enemies
            // again.
            this.voodooEnemies.Clear();
        }
        
        private void VoodooHeadRot()
        {
            if ( this._playerTarget != null )
            {
                if (this.canRot)
                {
                    var yRot = this._originRot;
                    // Setting eulerAngles replaces the copied rotation entirely, giving x 90, z 0
                    // and a y within 5 of headContainer.rotation.y, drawn again each frame so the
                    // head jitters while the doll is held.
                    yRot.eulerAngles = new Vector3(90, Random.Range(this.headContainer.rotation.y - 5, this.headContainer.rotation.y + 5), 0);
                    this.headContainer.transform.localRotation = yRot;
                }
                else
                {
                    // With no target the head is left untouched, and with a target but no grab it
                    // snaps back to the rest rotation.
                    this.headContainer.transform.localRotation = this._originRot;
                }
            }
        }
        
        public void SetTargetPlayer()
        {
            if ( this.PhysGrabObject.grabbed )
            {
                // Only the first player in playerGrabbing becomes the target.
                string playerName = this.PhysGrabObject.playerGrabbing[0].playerAvatar.playerName;
                this._targetCooldown = 8f;
                // One roll goes to every client, so they all pick the same Voodoo.
                int roll = Random.Range(0, int.MaxValue);
          
                if ( GameManager.Multiplayer() )
                    this.photonView.RPC("SetTargetPlayerRPC", RpcTarget.All, playerName, roll);
                else
                    this.SetTargetPlayerRPC(playerName, roll);
            }
        }
        
        // Murder doll render update
        [PunRPC]
        public void SetMurderDollRPC()
        {
            this.murderdoll = true;
            this._canAggroDoll = true;
            this.headRenderer.material = this.headMat;
            this.bodyRenderer.material = this.bodyMat;
        }
        
        [PunRPC]
        public void SetTargetPlayerRPC(string name, int roll)
        {
            foreach ( PlayerAvatar player in GameDirector.instance.PlayerList )
            {
                // If several players match, the last one wins, and if none does, the previous
                // target stays.
                if ( player.playerName == name )
                    this._playerTarget = player;
            }

            if ( this._canAggroDoll )
            {
                this._canAggroDoll = false;
                
                // Send random voodoo after player
                foreach ( var enemy in EnemyDirector.instance.enemiesSpawned )
                {
                    if ( enemy != null && enemy.Spawned && enemy.enemyName == "Voodoo" )
                        this.voodooEnemies.Add(enemy);
                }
                
                if ( this.voodooEnemies != null && this.voodooEnemies.Count > 0 )
                {
                    // Every client picks with the sender's roll. Only the master sets the rage timer.
                    var random = roll % this.voodooEnemies.Count;
                    // Random.Range(0, int.MaxValue) never gives a negative roll, so the modulo
                    // stays in range; for example, roll 7 with 3 Voodoos picks index 1.
                    var chosenEnemyParent = this.voodooEnemies[random];
                    var voodooEnemy = chosenEnemyParent.EnableObject;
                    
                    var chosenVoodoo = voodooEnemy.GetComponentInChildren<Voodoo>();
                    if ( SemiFunc.IsMasterClientOrSingleplayer() )
                        chosenVoodoo._rageTimer = 25;
                    // The rage impulse is raised only when the Voodoo is not already raging, so a
                    // second aggro does not restart the rage animation.
                    if ( !chosenVoodoo._isRaging )
                        chosenVoodoo.DoRageImpulse();
                    chosenVoodoo.SetPlayerTarget(this._playerTarget.playerName);
                    
                    // Only the client whose local player matches the Voodoo's new target plays the
                    // head rage effect and the distant aggro sound.
                    if ( chosenVoodoo._playerTarget.playerName == PlayerAvatar.instance.playerName )
                    {
                        chosenVoodoo.headRage.Play();
                        chosenVoodoo.VoodooAnim.voodooDistantAggro.Play(chosenVoodoo.transform.position);
                    }
                }
                this.voodooEnemies.Clear();
            }
        }
        
        [PunRPC]
        public void RevealDollRPC()
        {
            // Shows the doll by enabling both renderers, then swaps the hidden ambient loop for
            // the reveal sound.
            this._hidden = false;
            foreach ( ParticleSystem particles in this.revealParticles )
                particles.Play();

            this.headRenderer.enabled = true;
            this.bodyRenderer.enabled = true;

            this.ambient.Stop();
            this.revealSound.Play(this.transform.position);
        }
    }
}
