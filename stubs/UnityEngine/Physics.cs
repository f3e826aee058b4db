// Stand-in for Unity's BoxCollider and Physics.Linecast: a real segment test against the BoxColliders on
// the layers in the mask. Rigidbody is only a type to look up: nothing here adds one.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class BoxCollider : Component
    {
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Rigidbody : Component { }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Only BoxColliders are tested, unlike Unity's Linecast, which hits every collider
            // type on the masked layers.
            foreach (Object o in Engine.LiveObjects(typeof(BoxCollider)))
            {
                var box = (BoxCollider)o;
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Vector3 a = box.transform.InverseTransformPoint(start) - box.center;
                Vector3 b = box.transform.InverseTransformPoint(end) - box.center;
                if (SegmentHitsBox(a, b, box.size * 0.5f)) return true;
            }
            return false;
        }

        private static bool SegmentHitsBox(Vector3 a, Vector3 b, Vector3 half)
        {
            float t0 = 0f, t1 = 1f;
            Vector3 d = b - a;
            float[] p = { a.x, a.y, a.z }, dir = { d.x, d.y, d.z }, h = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(dir[i]) < 1e-8f)
                {
                    if (p[i] < -h[i] || p[i] > h[i]) return false;
                    continue;
                }
                float ta = (-h[i] - p[i]) / dir[i], tb = (h[i] - p[i]) / dir[i];
                if (ta > tb) (ta, tb) = (tb, ta);
                t0 = System.Math.Max(t0, ta);
                t1 = System.Math.Min(t1, tb);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
