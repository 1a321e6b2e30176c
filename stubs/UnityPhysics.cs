// Stand-in for the host: UnityEngine's physics types. Rays really hit box colliders, rigidbodies keep
// their state and add up the forces they are given, joints keep their settings; nothing is stepped.
// Not Unity itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public Vector3 centerOfMass { get; set; }

        // What AddForceAtPosition has been given since the host last cleared it.
        public Vector3 AddedForce, AddedTorque;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 GetPointVelocity(Vector3 point) =>
            velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);

        /// <summary>
        /// The mode is ignored and nothing reaches velocity here, even on a kinematic body: force
        /// and torque are only summed into AddedForce and AddedTorque. Unity scales them by the
        /// mode and applies them at the next physics step.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddedForce += force;
            AddedTorque += Vector3.Cross(position - worldCenterOfMass, force);
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>
        /// Only BoxCollider overrides this, so any other collider type is never hit in this stub,
        /// whereas in Unity every collider shape answers a raycast.
        /// </summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in the box's own space, the hit taken back to the world.
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin) - center;
            Vector3 d = t.InverseTransformPoint(ray.origin + ray.direction) - center - o;
            Vector3 h = size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z }, ha = { h.x, h.y, h.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(da[i]) < 1e-9f)
                {
                    if (Math.Abs(oa[i]) > ha[i]) return false;
                    continue;
                }
                float t1 = (-ha[i] - oa[i]) / da[i], t2 = (ha[i] - oa[i]) / da[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Math.Min(exit, t2);
            }
            // A ray that starts inside the box does not hit it, as in Unity.
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            Vector3 local = o + d * enter;
            Vector3 n = Vector3.zero;
            float sign = da[axis] > 0 ? -1f : 1f;
            Vector3 s = t.lossyScale;
            if (axis == 0) n = new Vector3(sign / s.x, 0, 0);
            else if (axis == 1) n = new Vector3(0, sign / s.y, 0);
            else n = new Vector3(0, 0, sign / s.z);
            hitInfo.point = t.TransformPoint(local + center);
            hitInfo.normal = t.TransformDirection(n).normalized;
            hitInfo.distance = Vector3.Distance(ray.origin, hitInfo.point);
            hitInfo.collider = this;
            return true;
        }
    }

    public struct SoftJointLimit
    {
        public float limit, bounciness, contactDistance;
    }

    public struct SoftJointLimitSpring
    {
        public float spring, damper;
    }

    public class ConfigurableJoint : Component
    {
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float connectedMassScale { get; set; } = 1f;
        /// <summary>
        /// Nothing in this stub ever breaks a joint, whereas Unity removes a joint whose force
        /// passes breakForce.
        /// </summary>
        public float breakForce { get; set; } = float.PositiveInfinity;
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            var key = Key(a, b);
            if (ignore) Ignored.Add(key); else Ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains(Key(a, b));

        // For a reset between runs.
        public static void ForgetIgnored() => Ignored.Clear();

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // The nearest hit over the live, enabled colliders of active objects.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            var ray = new Ray(origin, direction);
            foreach (var col in Object.FindObjectsOfType<Collider>())
            {
                if (!col.enabled || (layerMask & (1 << col.gameObject.layer)) == 0) continue;
                if (col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (col.Raycast(ray, out var hit, maxDistance) && (!any || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    any = true;
                }
            }
            return any;
        }
    }
}
