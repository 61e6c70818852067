// Stand-in for UnityEngine.Physics2D, ContactFilter2D, RaycastHit2D, Collision2D, ContactPoint2D and ForceMode2D (Unity 2D physics): circle/box shape queries over the enabled colliders, body motion, wall stops, trigger and collision messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;
        internal bool Accepts(Collider2D c) => (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector2 normal { get; internal set; }
    }

    public struct ContactPoint2D
    {
        public Vector2 normal { get; internal set; }
    }

    public class Collision2D
    {
        internal Collider2D m_Other;
        internal ContactPoint2D[] m_Contacts;
        public GameObject gameObject => m_Other.Body ? m_Other.Body.gameObject : m_Other.gameObject;
        public int contactCount => m_Contacts.Length;
        public ContactPoint2D GetContact(int index) => m_Contacts[index];
    }

    // A world shape: a circle (centre, radius) or an axis-aligned box (centre, half size).
    internal struct Shape2D
    {
        public bool circle;
        public Vector2 c, h;
        public float r;
        public Vector2 Half => circle ? new Vector2(r, r) : h;

        // How deep a overlaps b (negative: the gap) and the normal pointing from b towards a.
        public static float Depth(in Shape2D a, in Shape2D b, out Vector2 n)
        {
            if (a.circle && b.circle)
            {
                var d = a.c - b.c;
                float m = d.magnitude;
                n = m > 1e-6f ? d / m : Vector2.up;
                return a.r + b.r - m;
            }
            if (!a.circle && !b.circle) return Boxes(a.c - b.c, a.h + b.h, out n);
            if (a.circle) return CircleBox(a, b, out n);
            float depth = CircleBox(b, a, out n);
            n = -n;
            return depth;
        }

        static float Boxes(Vector2 d, Vector2 half, out Vector2 n)
        {
            float px = half.x - Math.Abs(d.x), py = half.y - Math.Abs(d.y);
            if (px < py) { n = new Vector2(d.x < 0 ? -1 : 1, 0); return px; }
            n = new Vector2(0, d.y < 0 ? -1 : 1);
            return py;
        }

        static float CircleBox(in Shape2D circle, in Shape2D box, out Vector2 n)
        {
            var d = circle.c - box.Closest(circle.c);
            float m = d.magnitude;
            if (m > 1e-6f) { n = d / m; return circle.r - m; }
            return Boxes(circle.c - box.c, box.h, out n) + circle.r;
        }

        public Vector2 Closest(Vector2 p)
        {
            if (circle)
            {
                var d = p - c;
                return d.magnitude <= r ? p : c + d.normalized * r;
            }
            return new Vector2(Math.Clamp(p.x, c.x - h.x, c.x + h.x), Math.Clamp(p.y, c.y - h.y, c.y + h.y));
        }

        // Sweeps a along dir (unit) up to max; the first touch of b gives the distance and b's surface normal.
        public static bool Sweep(in Shape2D a, in Shape2D b, Vector2 dir, float max, out float t, out Vector2 normal)
        {
            t = 0f;
            if (Depth(a, b, out normal) > 0f) return true;
            var o = a.c - b.c;
            if (a.circle && b.circle)
            {
                float rr = a.r + b.r, bq = Vector2.Dot(o, dir), cq = o.sqrMagnitude - rr * rr, disc = bq * bq - cq;
                if (disc < 0f) return false;
                t = -bq - (float)Math.Sqrt(disc);
                if (t < 0f || t > max) return false;
                normal = (o + dir * t).normalized;
                return true;
            }
            var half = a.Half + b.Half;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                float oa = axis == 0 ? o.x : o.y, da = axis == 0 ? dir.x : dir.y, ha = axis == 0 ? half.x : half.y;
                if (Math.Abs(da) < 1e-8f) { if (Math.Abs(oa) > ha) return false; continue; }
                float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > tMin) { tMin = enter; normal = axis == 0 ? new Vector2(da > 0 ? -1 : 1, 0) : new Vector2(0, da > 0 ? -1 : 1); }
                tMax = Math.Min(tMax, exit);
            }
            if (tMin > tMax || tMin < 0f || tMin > max) return false;
            t = tMin;
            return true;
        }
    }

    public static class Physics2D
    {
        const float ContactOffset = 0.01f;
        static readonly bool[,] s_Ignore = new bool[32, 32];
        static readonly List<Collider2D> s_Query = new();
        static Dictionary<(int, int), Pair> s_Contacts = new();

        sealed class Pair
        {
            public Collider2D a, b;
            public bool trigger;
            public Vector2 normal;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_Ignore[layer1, layer2];

        // Host-side: the layer collision matrix of the project settings.
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => s_Ignore[layer1, layer2] = s_Ignore[layer2, layer1] = ignore;

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
        {
            int n = 0;
            var probe = new Shape2D { circle = true, c = point, r = radius };
            foreach (var c in Colliders(s_Query))
                if (n < results.Length && contactFilter.Accepts(c) && Shape2D.Depth(probe, c.WorldShape(), out _) > 0f) results[n++] = c;
            return n;
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            var probe = new Shape2D { circle = true, c = point, r = radius };
            foreach (var c in Colliders(s_Query))
                if (contactFilter.Accepts(c) && Shape2D.Depth(probe, c.WorldShape(), out _) > 0f) results.Add(c);
            return results.Count;
        }

        // The colliders in the physics world: enabled, on active objects, not on a body taken out of the simulation.
        internal static List<Collider2D> Colliders(List<Collider2D> list)
        {
            list.Clear();
            foreach (var o in Engine.FindAll(typeof(Collider2D), false))
            {
                var c = (Collider2D)o;
                var body = c.Body;
                if (!body || body.simulated) list.Add(c);
            }
            return list;
        }

        internal static bool IsTouching(Collider2D a, Collider2D b) => s_Contacts.ContainsKey(Key(a, b));

        static (int, int) Key(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // One fixed step: bodies move by their velocity, dynamic bodies stop at static walls, then contacts are compared with the last step's.
        public static bool Simulate(float deltaTime)
        {
            foreach (var o in Engine.FindAll(typeof(Rigidbody2D), false))
            {
                var rb = (Rigidbody2D)o;
                if (rb.simulated) rb.Step(deltaTime);
            }

            var cols = Colliders(new List<Collider2D>());
            var shapes = new Shape2D[cols.Count];
            var bodies = new Rigidbody2D[cols.Count];
            var order = new int[cols.Count];
            for (int i = 0; i < cols.Count; i++) { shapes[i] = cols[i].WorldShape(); bodies[i] = cols[i].Body; order[i] = i; }
            Array.Sort(order, (x, y) => (shapes[x].c.x - shapes[x].Half.x).CompareTo(shapes[y].c.x - shapes[y].Half.x));

            var now = new Dictionary<(int, int), Pair>();
            for (int oi = 0; oi < order.Length; oi++)
            {
                int i = order[oi];
                float maxX = shapes[i].c.x + shapes[i].Half.x + ContactOffset;
                for (int oj = oi + 1; oj < order.Length; oj++)
                {
                    int j = order[oj];
                    if (shapes[j].c.x - shapes[j].Half.x > maxX) break;
                    var a = cols[i]; var b = cols[j];
                    var ba = bodies[i]; var bb = bodies[j];
                    if (ReferenceEquals(ba, bb) || s_Ignore[a.gameObject.layer, b.gameObject.layer]) continue;
                    float depth = Shape2D.Depth(shapes[i], shapes[j], out var n);
                    if (depth <= -ContactOffset) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    // Only a body against a collider with no body of its own is pushed apart here.
                    // Two colliders on different bodies still get their contact messages but are
                    // never separated, unlike Unity, which resolves collisions between dynamic
                    // bodies.
                    if (!trigger && depth > 0f)
                    {
                        if (ba && !bb) ba.PushOut(n * depth);
                        else if (bb && !ba) bb.PushOut(-n * depth);
                    }
                    now[Key(a, b)] = new Pair { a = a, b = b, trigger = trigger, normal = n };
                }
            }

            var previous = s_Contacts;
            s_Contacts = now;
            foreach (var (key, p) in previous)
                if (!now.ContainsKey(key)) Send(p, "Exit");
            foreach (var (key, p) in now)
                Send(p, previous.ContainsKey(key) ? "Stay" : "Enter");
            return true;
        }

        static void Send(Pair p, string phase)
        {
            if (p.trigger)
            {
                Deliver(p.a, "OnTrigger" + phase + "2D", p.b);
                Deliver(p.b, "OnTrigger" + phase + "2D", p.a);
                return;
            }
            // Each collision carries one contact with only a normal, so contactCount is always 1
            // here. Unity can report several contact points for one pair, for example two for a
            // box resting flat on another, each with its own position.
            Deliver(p.a, "OnCollision" + phase + "2D", new Collision2D { m_Other = p.b, m_Contacts = new[] { new ContactPoint2D { normal = p.normal } } });
            Deliver(p.b, "OnCollision" + phase + "2D", new Collision2D { m_Other = p.a, m_Contacts = new[] { new ContactPoint2D { normal = -p.normal } } });
        }

        // Messages go to the collider's object and to its body's object when that is another one.
        static void Deliver(Collider2D to, string message, object arg)
        {
            if (!to || !to.gameObject.activeInHierarchy) return;
            to.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            var body = to.Body;
            if (body && body.gameObject != to.gameObject && body.gameObject.activeInHierarchy)
                body.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
