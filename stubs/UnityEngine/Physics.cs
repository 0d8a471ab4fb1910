// Stand-in for the Unity engine (UnityEngine.dll), which is not to be had: a plain stand-in with
// only the members that the game's scripts call (../shared/PLAYER.md). This file: a plain physics
// of upright boxes, and the camera above the table (100 GUI points a unit, screen x is world x,
// screen up is world z).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyConstraints
    {
        FreezeRotation = 112
    }

    public enum ForceMode
    {
        Impulse = 1
    }

    // A body of mass 1: an impulse adds to its velocity.
    public class Rigidbody : Component
    {
        internal Vector3 velocity;

        public bool useGravity = true;

        public RigidbodyConstraints constraints;

        public void AddForce(Vector3 force, ForceMode mode) => velocity = new Vector3(velocity.x + force.x, velocity.y + force.y, velocity.z + force.z);
    }

    // An upright box of the given size around the object's position.
    public class Collider : Component
    {
        internal Vector3 size;

        public bool isTrigger;

        internal float Min(int axis) => Axis(transform.position, axis) - Axis(size, axis) / 2;

        internal float Max(int axis) => Axis(transform.position, axis) + Axis(size, axis) / 2;

        internal static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        internal bool Overlaps(Collider other) => Enumerable.Range(0, 3).All(axis => Min(axis) < other.Max(axis) && other.Min(axis) < Max(axis));
    }

    public class Camera : Component
    {
        public static Camera main => (Camera)GameObject.scene.First(o => o.tag == "MainCamera").GetComponent("Camera");

        // A screen point (Unity's: origin bottom left) at the given distance below the camera.
        public Vector3 ScreenToWorldPoint(Vector3 position) => new Vector3((position.x - 512) / 100, transform.position.y - position.z, (position.y - 300) / 100);

        public Ray ScreenPointToRay(Vector3 position) => new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, 0)), new Vector3(0, -1, 0));
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider trigger, Collider other)> inside = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        // The nearest collider on the ray, triggers included; one that holds the ray's origin is passed over.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = new RaycastHit();
            float nearest = float.MaxValue;
            foreach (Collider collider in Colliders())
            {
                float near = 0;
                float far = float.MaxValue;
                bool holds = true;
                for (int axis = 0; axis < 3; axis++)
                {
                    float origin = Collider.Axis(ray.origin, axis);
                    float direction = Collider.Axis(ray.direction, axis);
                    holds &= origin > collider.Min(axis) && origin < collider.Max(axis);
                    if (Math.Abs(direction) < 1e-6f)
                    {
                        if (origin < collider.Min(axis) || origin > collider.Max(axis))
                        {
                            far = -1;
                        }
                        continue;
                    }
                    float t1 = (collider.Min(axis) - origin) / direction;
                    float t2 = (collider.Max(axis) - origin) / direction;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (!holds && near <= far && near < nearest)
                {
                    nearest = near;
                    hitInfo.collider = collider;
                }
            }
            return hitInfo.collider != null;
        }

        // Moves the bodies, stops them on solid colliders and sends OnTriggerEnter / OnTriggerExit to triggers.
        internal static void Step(float dt)
        {
            Collider[] colliders = Colliders().ToArray();
            foreach (Collider body in colliders.Where(c => c.rigidbody))
            {
                Rigidbody rigidbody = body.rigidbody;
                Vector3 v = rigidbody.velocity;
                if (rigidbody.useGravity)
                {
                    v = new Vector3(v.x + gravity.x * dt, v.y + gravity.y * dt, v.z + gravity.z * dt);
                }
                Vector3 p = body.transform.position;
                body.transform.position = new Vector3(p.x + v.x * dt, p.y + v.y * dt, p.z + v.z * dt);
                foreach (Collider solid in colliders.Where(c => !c.isTrigger && !c.rigidbody && c.Overlaps(body)))
                {
                    float[] pushes = Enumerable.Range(0, 3).Select(axis => solid.Max(axis) - body.Min(axis) < body.Max(axis) - solid.Min(axis) ? solid.Max(axis) - body.Min(axis) : solid.Min(axis) - body.Max(axis)).ToArray();
                    int least = Enumerable.Range(0, 3).OrderBy(axis => Math.Abs(pushes[axis])).First();
                    float[] place = { body.transform.position.x, body.transform.position.y, body.transform.position.z };
                    float[] speed = { v.x, v.y, v.z };
                    place[least] += pushes[least];
                    speed[least] = 0;
                    body.transform.position = new Vector3(place[0], place[1], place[2]);
                    v = new Vector3(speed[0], speed[1], speed[2]);
                }
                rigidbody.velocity = v;
            }
            inside.RemoveWhere(pair => pair.trigger.destroyed || pair.other.destroyed);
            foreach (Collider trigger in colliders.Where(c => c.isTrigger))
            {
                foreach (Collider body in colliders.Where(c => c.rigidbody && !c.destroyed))
                {
                    bool overlaps = trigger.Overlaps(body);
                    if (overlaps && inside.Add((trigger, body)))
                    {
                        trigger.owner.Call("OnTriggerEnter", body);
                    }
                    else if (!overlaps && inside.Remove((trigger, body)))
                    {
                        trigger.owner.Call("OnTriggerExit", body);
                    }
                }
            }
        }

        private static IEnumerable<Collider> Colliders() => GameObject.scene.ToArray().Select(o => o.collider).Where(c => c != null);
    }
}
