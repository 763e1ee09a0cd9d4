// Stand-in for the Unity engine's physics components (Collider, Rigidbody, FixedJoint) and the
// collision-ignore table of UnityEngine.Physics.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
    }

    public sealed class Rigidbody : Component
    {
    }

    public sealed class FixedJoint : Component
    {
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// The pair is kept in both orders, so it is one pair whichever collider comes first.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                ignored.Add((collider1, collider2));
                ignored.Add((collider2, collider1));
            }
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
    }
}
