/*
 * Turns `Gusher`'s flags into Animator input on every client. Each frame it fires a trigger for
 * each one-shot flag and clears it, copies the listening flag to a bool, and copies the shared
 * speed to `animator.speed`. The other public methods play sounds or particles at the enemy's
 * centre, restart the animator, or despawn the enemy.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace ZenmeTia.AI;

internal class GusherAnimationController : MonoBehaviour
{
    [Header("References")]
    public Gusher Controller;
    public Animator animator;
    [Header("Particles")]
    public ParticleSystem[] pukeParticles;
    public ParticleSystem[] pukeSplashParticles;
    public ParticleSystem[] pukeEndParticles;
    public ParticleSystem[] Deathparticles;
    [Header("Sounds")]
    [SerializeField] private Sound roamSounds;
    [SerializeField] private Sound hearSounds,attackSounds,attackGlobalSounds, hurtSounds, deathSounds;

    /// <summary>
    /// There is no master check here, so each client animates from the fields the RPCs have set.
    /// </summary>
    private void Update()
    {
        // While stunned, the stun trigger is set on every frame. The speed of 1 set here is
        // replaced further down whenever `_animSpeed` differs from it.
        if (Controller.Enemy.IsStunned())
        {
            animator.SetTrigger("stun");
            EndPukePart();
            ChangeAnimSpeed(1f);
        }

        if (Controller._roamImpulse)
        {
            // The flag is cleared before the trigger fires, so each impulse fires exactly once.
            Controller._roamImpulse = false;
            animator.SetTrigger("roam");
        }

        if (Controller._attackImpulse)
        {
            Controller._attackImpulse = false;
            animator.SetTrigger("attack");
        }

        if (Controller._despawnImpulse)
        {
            Controller._despawnImpulse = false;
            animator.SetTrigger("despawn");
        }

        if (Controller._deathImpulse)
        {
            Controller._deathImpulse = false;
            animator.SetTrigger("death");
        }
        
        if (Controller._hearImpulse)
        {
            Controller._hearImpulse = false;
            animator.SetTrigger("hear");
        }

        if (Controller._isListening)
        {
            animator.SetBool("isListening", true);
        }
        else
        {
            animator.SetBool("isListening", false);
        }

        // The speed is copied only when it differs, which avoids setting it on every frame.
        if (Controller._animSpeed != animator.speed)
        {
            animator.speed = Controller._animSpeed;
        }
    }

    public void ChangeAnimSpeed(float value)
    {
        animator.speed = value;
    }

    public void PlayRoamSound()
    {
        roamSounds.Play(Controller.Enemy.CenterTransform.position);
    }

    public void PlayHurtSound()
    {
        hurtSounds.Play(Controller.Enemy.CenterTransform.position);
    }
    public void PlayDeathSound()
    {
        deathSounds.Play(Controller.Enemy.CenterTransform.position);
    }

    public void PlayAttackSound()
    {
        attackSounds.Play(Controller.Enemy.CenterTransform.position);
        attackGlobalSounds.Play(Controller.Enemy.CenterTransform.position);
    }
    
    public void PlayHearSound()
    {
        hearSounds.Play(Controller.Enemy.CenterTransform.position);
    }

    public void StartPukePart()
    {
        foreach (var particle in pukeSplashParticles)
        {
            particle.Play();
        }

        foreach (var particle in pukeParticles)
        {
            particle.Play();
        }
    }

    /// <summary>
    /// Picks one index and uses it in both arrays. `pukeParticles` must be at least as long as
    /// `pukeSplashParticles`, and an empty `pukeSplashParticles` throws.
    /// </summary>
    public void StartRandomPukePart()
    {
        var onlyParticle = pukeSplashParticles;
        var splashParticle = pukeParticles;
        var particleIndex = Random.Range(0, onlyParticle.Length);
        onlyParticle[particleIndex].Play();
        splashParticle[particleIndex].Play();
    }
    public void EndPukePart()
    {
        foreach (var particle in pukeEndParticles)
        {
            particle.Play();
        }
        foreach (var particle in pukeParticles)
        {
            particle.Stop();
        }
    }

    public void PlayDeathParticles()
    {
        PlayDeathSound();
        foreach (var particle in Deathparticles)
        {
            particle.Play();
        }
    }

    public void SetDespawn()
    {
        Controller._enemy.EnemyParent.Despawn();
    }

    public void SetSpawn()
    {
        // Restarts the `New State` state from time 0 on every layer (layer -1).
        animator.Play("New State", -1, 0);
    }

    public void Despawn()
    {
        Controller._enemy.EnemyParent.Despawn();
    }
}
