/*
 * Keeps this object at its target's position plus an offset, updating after each frame's regular
 * updates.
 */
using UnityEngine;

namespace HEVSuits
{
    public class FollowTarget : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset = new Vector3(0f, 1.4f, 0f);

        private void LateUpdate()
        {
            if (target == null) return;
            // A missing or inactive target leaves this object where it last was.
            if (!target.gameObject.activeInHierarchy) return;

            transform.position = target.position + offset;
        }
    }
}
