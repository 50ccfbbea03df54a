/*
 * Each frame, while enabled and with both transforms set, pins a body segment to its attach point.
 * If it can turn, it also eases its rotation toward the attach point by deltaTime × rotationSpeed
 * of the gap; a factor of 1 or more snaps it.
 */
using UnityEngine;

namespace ZenmeTia.AI;

internal class CentipedeBodypart : MonoBehaviour
{
    public Transform bodyAttachedPoint;
    public Transform bodyPartPoint;
    public float rotationSpeed;
    public bool canTurn = true;
    public bool enable = true;

    private void Update()
    {
        if (bodyAttachedPoint != null && bodyPartPoint != null && enable)
        {
            bodyPartPoint.position = bodyAttachedPoint.position;
            if (canTurn)
            {
                bodyPartPoint.rotation = Quaternion.Lerp(bodyPartPoint.rotation, bodyAttachedPoint.rotation,
                    Time.deltaTime * rotationSpeed);
            }
        }
    }
}
