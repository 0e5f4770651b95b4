using UnityEngine;

/// <summary>
/// Keeps its object on its target's position, frame after frame (a selector following the chosen button).
/// </summary>
public class FollowObject : MonoBehaviour
{
    public Transform target;

    void LateUpdate()
    {
        if (target != null)
        {
            transform.position = target.position;
        }
    }
}
