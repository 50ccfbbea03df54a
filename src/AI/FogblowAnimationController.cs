using UnityEngine;

namespace ZenmeTia.AI;

/// <summary>
/// Holds inspector references only; it has no behaviour of its own.
/// </summary>
internal class FogblowAnimationController : MonoBehaviour
{
    [Header("References")]
    public Fogblow Controller;
    public Animator animator;
}
