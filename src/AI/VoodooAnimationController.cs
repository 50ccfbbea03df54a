/*
 * Relays one-shot flags set on a Voodoo controller into Animator triggers each frame, and offers
 * public methods that play sounds and particles, kill the Voodoo or hurt its target. Update reads
 * each impulse flag, clears it, then fires the matching trigger on the main or second animator, so
 * each raise of a flag fires its trigger once. Most sound methods and the target hit run only on
 * the client whose local player name matches the controller's target, while the death sounds play
 * on every client.
 */
namespace ZenmeTia.AI
{
    using UnityEngine;

    internal class VoodooAnimationController : MonoBehaviour
    {
        [Header("References")]
        public Voodoo Controller;
        public Animator animator;
        /// <summary>
        /// Receives the StartRage, EndRage and Attack triggers, while the main animator gets Step,
        /// Death, LookUnder and Attack.
        /// </summary>
        public Animator animator2;

        [Header("Effects")]
        public ParticleSystem suckParticle;
        public ParticleSystem[] deathParticles;

        [Header("Sounds")]
        public Sound footstepLeftSound;
        public Sound footstepRightSound;
        public Sound attackCreakSound;
        public Sound deathSound;
        public Sound deathGlobalSound;
        public Sound voodooKillSound;
        public Sound voodooMoveSound;
        public Sound voodooSwitchSound;
        public Sound voodooDistantAggro;
        public AudioSource ambientAudio;
        public AudioSource rageAmbientAudio;

        private void Update()
        {
            // Mirrored as a plain bool on every frame, unlike the impulses below, which are
            // consumed when read.
            this.animator.SetBool("isLookingUnder", this.Controller._isLookingUnder);

            if ( this.Controller._stepImpulse )
            {
                // Clearing the flag first means one raise gives one trigger; left set, it would
                // fire the trigger again on every frame.
                this.Controller._stepImpulse = false;
                this.animator.SetTrigger("Step");
            }
            
            if ( this.Controller._deathImpulse )
            {
                this.Controller._deathImpulse = false;
                this.animator.SetTrigger("Death");
            }
            
            if ( this.Controller._rageImpulse )
            {
                this.Controller._rageImpulse = false;
                this.animator2.SetTrigger("StartRage");
            }
            
            if ( this.Controller._endRageImpulse )
            {
                this.Controller._endRageImpulse = false;
                this.animator2.SetTrigger("EndRage");
            }
            
            if ( this.Controller._lookUnderImpulse )
            {
                this.Controller._lookUnderImpulse = false;
                this.animator.SetTrigger("LookUnder");
            }
            
            // A normal attack drives both animators, while the under-attack case below drives only
            // animator2; both play the creak and kill sounds.
            if ( this.Controller._attackImpulse )
            {
                this.Controller._attackImpulse = false;
                this.animator.SetTrigger("Attack");
                this.animator2.SetTrigger("Attack");
                this.PlayAttackCreakSound();
            }
            
            if ( this.Controller._underAttackImpulse )
            {
                this.Controller._underAttackImpulse = false;
                this.animator2.SetTrigger("Attack");
                this.PlayAttackCreakSound();
            }
        }

        public void PlayRFootSound()
        {
            if ( this.LocalPlayerCheck() )
            {
                this.footstepRightSound.Play(this.transform.position);
            }
        }
        
        public void PlayLFootSound()
        {
            if ( this.LocalPlayerCheck() )
            {
                this.footstepLeftSound.Play(this.transform.position);
            }
        }

        public void PlayAttackCreakSound()
        {
            if ( this.LocalPlayerCheck() )
            {
                this.attackCreakSound.Play(this.transform.position);
                this.voodooKillSound.Play(this.transform.position);
            }
        }
        
        public void PlayDeathSound()
        {
            // No local-player check here, so every client hears both death sounds.
            this.deathSound.Play(this.transform.position);
            this.deathGlobalSound.Play(this.transform.position);
        }
        
        public void PlayMoveSound()
        {
            if ( this.LocalPlayerCheck() )
            {
                this.voodooMoveSound.Play(this.transform.position);
            }
        }
        
        public void PlaySuckParticles()
        {
            this.suckParticle.Play();
        }
        
        public void KillEnemy()
        {
            // Death particles start before the despawn so they play from this position.
            foreach ( ParticleSystem particles in this.deathParticles )
                particles.Play();
            
            // Health is written directly to -666 and the parent is despawned, with no damage call
            // in between.
            this.Controller._enemy.Health.healthCurrent = -666;
            this.Controller._enemy.EnemyParent.Despawn();
        }
        
        public void EliminateTarget()
        {
            if ( this.LocalPlayerCheck() )
            {
                // Deals 666 through the target's own playerHealth, and only on the client whose
                // local player is that target.
                this.Controller._playerTarget.playerHealth.Hurt(666, false, -1);
            }
        }
        
        /// <summary>
        /// Players are matched by playerName, so two players with the same name would both pass.
        /// With no target, no client passes.
        /// </summary>
        private bool LocalPlayerCheck()
        {
            return this.Controller._playerTarget != null && this.Controller._playerTarget.playerName == PlayerAvatar.instance.playerName;
        }
    }
}
