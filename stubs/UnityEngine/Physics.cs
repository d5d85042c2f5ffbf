// Stand-in for Unity's physics and cameras: plain rigid bodies, fixed joints, a character controller, box raycasts.
using System;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64 }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        /// <summary>
        /// Stored but never read by Step, and rotation is not simulated, while Unity freezes the
        /// listed axes.
        /// </summary>
        public RigidbodyConstraints constraints;
        public Vector3 linearVelocity;
        internal Vector3 force;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// There is no mass: Step adds a force straight to velocity, as Unity would for a body of
        /// mass 1.
        /// </summary>
        public void AddForce(Vector3 f) => force += f;
    }

    public class FixedJoint : Component
    {
        Rigidbody body;
        internal Vector3 offset;
        public Rigidbody connectedBody
        {
            get => body;
            set
            {
                body = value;
                offset = transform.position - value.position;
            }
        }
    }

    public class BoxCollider : Component { }

    public class CharacterController : Behaviour
    {
        public float height = 2;
        public bool isGrounded;

        // Moves, and stops with its bottom on the ground at y = 0.
        public void Move(Vector3 motion)
        {
            if (!enabled)
                return;
            Vector3 p = transform.position + motion;
            isGrounded = p.y <= height / 2;
            transform.position = new Vector3(p.x, isGrounded ? height / 2 : p.y, p.z);
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main => GameObject.all.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c && c.enabled);
    }

    public struct RaycastHit
    {
        public BoxCollider collider;
        public Vector3 point;
    }

    public static class Physics
    {
        static readonly Vector3 gravity = new Vector3(0, -9.81f, 0);

        // One step: joints hand their forces to what they hold, free bodies fall and move, joined bodies keep their offset.
        internal static void Step(float dt)
        {
            (FixedJoint joint, Rigidbody body)[] joints = GameObject.Live<FixedJoint>().Where(j => j.connectedBody)
                .Select(j => (j, j.GetComponent<Rigidbody>())).Where(p => p.Item2).ToArray();
            foreach ((FixedJoint joint, Rigidbody body) in joints)
            {
                joint.connectedBody.force += body.force;
                body.force = Vector3.zero;
            }
            foreach (Rigidbody b in GameObject.Live<Rigidbody>())
            {
                if (!b.isKinematic)
                {
                    b.linearVelocity += (gravity + b.force) * dt;
                    Vector3 p = b.position + b.linearVelocity * dt;
                    // Bodies pass through all colliders and through each other; only y = 0 stops
                    // them, at their position rather than their bottom.
                    if (p.y < 0)
                        (p.y, b.linearVelocity.y) = (0, 0);
                    b.position = p;
                }
                b.force = Vector3.zero;
            }
            foreach ((FixedJoint joint, Rigidbody body) in joints)
            {
                body.position = joint.connectedBody.position + joint.offset;
                body.linearVelocity = joint.connectedBody.linearVelocity;
            }
        }

        // The nearest box of an active BoxCollider along the ray; a box around the origin is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float nearest = maxDistance;
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in GameObject.Live<BoxCollider>())
            {
                // The box is the object's position and localScale, axis-aligned, with rotation and
                // parents' scale ignored, unlike Unity's collider.
                Vector3 c = box.transform.position, h = box.transform.localScale / 2;
                float[] o = { origin.x - c.x, origin.y - c.y, origin.z - c.z }, dir = { d.x, d.y, d.z }, half = { Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z) };
                float near = 0, far = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    float t1 = (-half[i] - o[i]) / dir[i], t2 = (half[i] - o[i]) / dir[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                bool inside = Enumerable.Range(0, 3).All(i => Math.Abs(o[i]) <= half[i]);
                if (!inside && near <= far && near <= nearest)
                {
                    nearest = near;
                    hit = new RaycastHit { collider = box, point = origin + d * near };
                }
            }
            return hit.collider;
        }
    }
}
