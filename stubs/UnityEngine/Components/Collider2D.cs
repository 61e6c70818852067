// Stand-in for UnityEngine.Rigidbody2D, Collider2D, CircleCollider2D, BoxCollider2D and CapsuleCollider2D (Unity 2D physics): bodies move by velocity; colliders give world circles or boxes (capsules as their box) for Physics2D.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }
        public bool simulated { get; set; } = true;
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>
        /// Mass is ignored, unlike Unity, which divides the force by the body's mass in both modes,
        /// so the two agree only for a mass of 1.
        /// </summary>
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) =>
            linearVelocity += mode == ForceMode2D.Impulse ? force : force * Time.fixedDeltaTime;

        internal void Step(float dt)
        {
            if (linearVelocity.sqrMagnitude > 0f) transform.position += (Vector3)(linearVelocity * dt);
            if (angularVelocity != 0f) transform.Rotate(new Vector3(0f, 0f, angularVelocity * dt), Space.World);
        }

        // Moves the body out of a wall by delta and drops the velocity going into it.
        internal void PushOut(Vector2 delta)
        {
            transform.position += (Vector3)delta;
            var n = delta.normalized;
            float into = Vector2.Dot(linearVelocity, n);
            if (into < 0f) linearVelocity -= n * into;
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        internal Rigidbody2D Body => gameObject.GetComponentInParent<Rigidbody2D>();
        internal abstract Shape2D WorldShape();

        public Bounds bounds
        {
            get
            {
                var s = WorldShape();
                return new Bounds(s.c, s.Half * 2f);
            }
        }

        public Vector2 ClosestPoint(Vector2 position) => WorldShape().Closest(position);

        public bool IsTouching(Collider2D collider) => Physics2D.IsTouching(this, collider);

        public int Overlap(ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear();
            var me = WorldShape();
            var body = Body;
            foreach (var c in Physics2D.Colliders(new List<Collider2D>()))
                if (c != this && (!body || c.Body != body) && contactFilter.Accepts(c) && Shape2D.Depth(me, c.WorldShape(), out _) > 0f) results.Add(c);
            return results.Count;
        }

        // Sweeps this collider along direction; hits come nearest first.
        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance)
        {
            var me = WorldShape();
            var dir = direction.normalized;
            var body = Body;
            var hits = new List<RaycastHit2D>();
            foreach (var c in Physics2D.Colliders(new List<Collider2D>()))
            {
                if (c == this || (body && c.Body == body) || !contactFilter.Accepts(c)) continue;
                if (Shape2D.Sweep(me, c.WorldShape(), dir, distance, out float t, out var normal))
                    hits.Add(new RaycastHit2D { collider = c, distance = t, normal = normal });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        internal Vector2 WorldCentre => transform.TransformPoint(offset);

        internal Shape2D Box(Vector2 size)
        {
            var s = transform.lossyScale;
            float hx = Math.Abs(size.x * s.x) * 0.5f, hy = Math.Abs(size.y * s.y) * 0.5f;
            var right = transform.right;
            float cos = Math.Abs(right.x), sin = Math.Abs(right.y);
            // A rotated box becomes the axis-aligned box around it, unlike Unity's oriented box,
            // so overlaps and casts here see a larger shape.
            return new Shape2D { c = WorldCentre, h = new Vector2(cos * hx + sin * hy, sin * hx + cos * hy) };
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape2D WorldShape()
        {
            var s = transform.lossyScale;
            return new Shape2D { circle = true, c = WorldCentre, r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)) };
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);
        internal override Shape2D WorldShape() => Box(size);
    }

    public sealed class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        internal override Shape2D WorldShape() => Box(size);
    }
}
