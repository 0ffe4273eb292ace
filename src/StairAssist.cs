using UnityEngine;

namespace Rrambaduli
{
    /// <summary>
    /// Lifts the body onto a low step ahead of its feet while the agent walks. A wall, taller than a step, does not lift
    /// it.
    /// </summary>
    internal static class StairAssist
    {
        /// <param name="halfHeight">From the body's centre to its feet.</param>
        /// <param name="radius">The capsule's radius. It is also read as the highest step, since a capsule can't ride over
        /// anything taller.</param>
        internal static void FixedTick(Enemy enemy, float halfHeight, float radius)
        {
            Vector3 velocity = enemy.NavMeshAgent.AgentVelocity;
            velocity.y = 0f;
            if (velocity.sqrMagnitude < 0.01f) return;

            Transform body = enemy.Rigidbody.transform;
            Vector3 feet = body.position - Vector3.up * halfHeight;
            // Looks down, just past the front of the capsule, from the highest step height to the feet. From inside a wall
            // the ray only finds the floor the feet already stand on.
            Vector3 probe = feet + velocity.normalized * (radius + 0.1f) + Vector3.up * radius;
            if (Physics.Raycast(probe, Vector3.down, out RaycastHit hit, radius, LayerMask.GetMask("Default"),
                    QueryTriggerInteraction.Ignore) && hit.point.y > feet.y + 0.01f)
                body.position += Vector3.up * (hit.point.y - feet.y);
        }
    }
}
