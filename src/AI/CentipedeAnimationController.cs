/*
 * Holds inspector references from a centipede to its Animator; it has no logic.
 */
using UnityEngine;

namespace ZenmeTia.AI;

internal class CentipedeAnimationController : MonoBehaviour
{
    [Header("References")]
    public Centipede Controller;
    public Animator animator;
}
