/*
 * Holds a Widow's references to its controller and Animator, with no behaviour of its own.
 */
namespace ZenmeTia.AI
{
    using UnityEngine;

    internal class WidowAnimationController : MonoBehaviour
    {
        [Header("References")]
        public Widow Controller;
        public Animator animator;
    }
}
