// Stand-in for UnityEngine's camera and physics. Camera is a perspective camera at its transform looking
// along its forward, with fieldOfView (vertical, degrees) and the aspect of Screen.width/height. A Collider
// is an axis-aligned box centred on its transform, as large as its lossyScale (a unit cube at scale 1).
// Physics.Raycast hits the nearest collider on an active object whose layer is in the mask, entered by the
// ray within maxDistance; IgnoreCollision records the pair, GetIgnoreCollision answers from the record.
// LayerMask.NameToLayer knows a fixed table: Default 0, UI 5, Overlay 8 (-1 for any other name).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        private float TanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
        private static float Aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = (2f * pos.x / Screen.width - 1f) * TanHalf * Aspect, y = (2f * pos.y / Screen.height - 1f) * TanHalf;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((p.x / (p.z * TanHalf * Aspect) + 1f) / 2f * Screen.width,
                (p.y / (p.z * TanHalf) + 1f) / 2f * Screen.height, p.z);
        }
    }

    public class Collider : Component
    {
        // Distance along the ray to where it enters the box, or null when it misses or starts inside.
        internal float? Enter(Ray ray)
        {
            static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
            Vector3 c = transform.position, s = transform.lossyScale;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = At(ray.origin, i), d = At(ray.direction, i), h = MathF.Abs(At(s, i)) / 2f;
                float lo = At(c, i) - h, hi = At(c, i) + h;
                if (MathF.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) return null;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            return near >= 0f && near <= far ? near : null;
        }
    }

    public class CharacterController : Collider
    {
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (var col in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << col.gameObject.layer)) == 0 || col.Enter(ray) is not float t || t > maxDistance) continue;
                if (found && t >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { collider = col, point = ray.origin + ray.direction * t, distance = t };
                found = true;
            }
            return found;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            Ignored.Remove((collider1, collider2));
            Ignored.Remove((collider2, collider1));
            if (ignore) Ignored.Add((collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            Ignored.Contains((collider1, collider2)) || Ignored.Contains((collider2, collider1));
    }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["UI"] = 5, ["Overlay"] = 8,
        };

        public static int NameToLayer(string layerName) => layerName != null && Layers.TryGetValue(layerName, out int l) ? l : -1;
    }
}
