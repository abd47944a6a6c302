// Stand-in for UnityEngine's physics: colliders, the pairs told to ignore each other, raycast hits and layer masks.
// No simulation runs; Physics keeps what it was told.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
    }

    public class SphereCollider : Collider
    {
    }

    public class MeshCollider : Collider
    {
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class CharacterController : Collider
    {
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public static class Physics
    {
        /// <summary>
        /// Ignored pairs stay in this set until IgnoreCollision is called with false; disabling or
        /// deactivating either collider keeps the pair, unlike Unity, which drops the ignore state
        /// when a collider is deactivated.
        /// </summary>
        static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();

        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) throw new System.ArgumentNullException(collider1 == null ? nameof(collider1) : nameof(collider2));
            if (ignore) _ignored.Add(Key(collider1, collider2));
            else _ignored.Remove(Key(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && _ignored.Contains(Key(collider1, collider2));
    }
}
