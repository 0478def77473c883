// Stand-in for UnityEngine.Physics2D (working, small): ray/line/box casts over axis-aligned boxes, the layer collision matrix, and the fixed-step simulation with trigger/collision messages.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        const float ContactGap = 0.01f, Skin = 1e-4f;

        static readonly List<Collider2D> s_Colliders = new List<Collider2D>();
        static readonly List<Rigidbody2D> s_Bodies = new List<Rigidbody2D>();
        static readonly int[] s_IgnoreMatrix = new int[32];
        static readonly Dictionary<long, Pair> s_Pairs = new Dictionary<long, Pair>();
        static readonly Dictionary<long, float> s_Impulses = new Dictionary<long, float>();
        static int s_NextId;

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;

        public static void SyncTransforms() { } // shapes are read from the transforms at every use

        // For EngineLoop.Reset: the query flags the game changes at run time go back to the project's, contacts are forgotten.
        // Gravity and the layer collision matrix are project settings the host makes once, so they stay.
        internal static void Reset()
        {
            queriesHitTriggers = queriesStartInColliders = true;
            s_Pairs.Clear();
            s_Impulses.Clear();
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            // No range check here: Unity rejects layers outside 0 to 31. Here an out-of-range
            // layer throws only at the array index, after one bit may already be written, and a
            // shift of 32 or more wraps around.
            if (ignore) { s_IgnoreMatrix[layer1] |= 1 << layer2; s_IgnoreMatrix[layer2] |= 1 << layer1; }
            else { s_IgnoreMatrix[layer1] &= ~(1 << layer2); s_IgnoreMatrix[layer2] &= ~(1 << layer1); }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (s_IgnoreMatrix[layer1] & (1 << layer2)) != 0;

        // ---- queries ----

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = Cast(origin, direction, distance, Vector2.zero, LegacyFilter(layerMask));
            return hits.Count > 0 ? hits[0] : default;
        }

        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Copy(Cast(origin, direction, distance, Vector2.zero, contactFilter), results);

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Copy(Cast(origin, direction, distance, Vector2.zero, LegacyFilter(layerMask)), results);

        // A line that only touches a surface at its end point (feet resting on the ground) passes: Unity keeps a resting
        // body a contact offset above what it rests on, which these bodies do not.
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers)
        {
            var hits = Cast(start, end - start, (end - start).magnitude - Skin, Vector2.zero, LegacyFilter(layerMask));
            return hits.Count > 0 ? hits[0] : default;
        }

        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D contactFilter, RaycastHit2D[] results) =>
            Copy(Cast(start, end - start, (end - start).magnitude - Skin, Vector2.zero, contactFilter), results);

        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask = DefaultRaycastLayers) =>
            Copy(Cast(start, end - start, (end - start).magnitude - Skin, Vector2.zero, LegacyFilter(layerMask)), results);

        // The angle is ignored: the cast box stays axis-aligned like every other shape here.
        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Copy(Cast(origin, direction, distance, new Vector2(System.Math.Abs(size.x) * 0.5f, System.Math.Abs(size.y) * 0.5f), contactFilter), results);

        static ContactFilter2D LegacyFilter(int layerMask) =>
            new ContactFilter2D { useTriggers = queriesHitTriggers, useLayerMask = true, layerMask = layerMask };

        static int Copy(List<RaycastHit2D> hits, RaycastHit2D[] results)
        {
            int n = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Sweeps a box of the given half size (zero for a ray) and returns one hit per collider, nearest first.
        static List<RaycastHit2D> Cast(Vector2 origin, Vector2 direction, float distance, Vector2 half, ContactFilter2D filter)
        {
            var hits = new List<RaycastHit2D>();
            float len = direction.magnitude;
            Vector2 dir = len > 1e-9f ? direction / len : Vector2.zero;
            Vector2 end = origin + dir * (float.IsInfinity(distance) ? 0f : distance);
            var region = float.IsInfinity(distance) ? PhysicsBox.Everywhere
                : new PhysicsBox(System.Math.Min(origin.x, end.x), System.Math.Min(origin.y, end.y), System.Math.Max(origin.x, end.x), System.Math.Max(origin.y, end.y)).Grown(half.x, half.y);
            var boxes = new List<PhysicsBox>();
            foreach (var c in LiveColliders())
            {
                if (!c.IsActiveShape) continue;
                boxes.Clear();
                c.AddBoxes(boxes, region);
                bool inside = false, found = false;
                RaycastHit2D best = default;
                foreach (var raw in boxes)
                {
                    var b = new PhysicsBox(raw.MinX - half.x, raw.MinY - half.y, raw.MaxX + half.x, raw.MaxY + half.y);
                    if (origin.x > b.MinX && origin.x < b.MaxX && origin.y > b.MinY && origin.y < b.MaxY) { inside = true; break; }
                    if (!SweepBox(origin, dir, b, out float t, out Vector2 normal) || t > distance) continue;
                    if (found && t >= best.m_Distance) continue;
                    Vector2 centre = origin + dir * t;
                    found = true;
                    best = new RaycastHit2D { m_Collider = c, m_Distance = t, m_Normal = normal, m_Point = ContactOnFace(centre, half, raw, normal) };
                }
                if (inside)
                {
                    if (!queriesStartInColliders) continue;
                    best = new RaycastHit2D { m_Collider = c, m_Distance = 0f, m_Normal = -dir, m_Point = origin };
                    found = true;
                }
                if (!found || !filter.Passes(c, best.m_Normal)) continue;
                best.m_Fraction = float.IsInfinity(distance) || distance <= 0f ? 0f : best.m_Distance / distance;
                hits.Add(best);
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        // Slab test of a ray starting outside (or on the edge of) the box; t is the entry distance.
        static bool SweepBox(Vector2 o, Vector2 d, PhysicsBox b, out float t, out Vector2 normal)
        {
            t = 0f; normal = Vector2.zero;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                float oa = axis == 0 ? o.x : o.y, da = axis == 0 ? d.x : d.y;
                float min = axis == 0 ? b.MinX : b.MinY, max = axis == 0 ? b.MaxX : b.MaxY;
                if (System.Math.Abs(da) < 1e-9f)
                {
                    if (oa < min || oa > max) return false;
                    continue;
                }
                float t1 = (min - oa) / da, t2 = (max - oa) / da;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tMin) { tMin = t1; normal = axis == 0 ? new Vector2(-System.Math.Sign(da), 0f) : new Vector2(0f, -System.Math.Sign(da)); }
                if (t2 < tMax) tMax = t2;
            }
            if (tMax < tMin || tMin < 0f || float.IsNegativeInfinity(tMin)) return false;
            t = tMin;
            return true;
        }

        // The point where the swept box meets the hit box: on the hit face, centred on the shared span.
        static Vector2 ContactOnFace(Vector2 centre, Vector2 half, PhysicsBox b, Vector2 normal)
        {
            float Span(float c, float h, float min, float max) => (System.Math.Max(c - h, min) + System.Math.Min(c + h, max)) * 0.5f;
            if (normal.x != 0f) return new Vector2(normal.x > 0f ? b.MaxX : b.MinX, Span(centre.y, half.y, b.MinY, b.MaxY));
            return new Vector2(Span(centre.x, half.x, b.MinX, b.MaxX), normal.y > 0f ? b.MaxY : b.MinY);
        }

        // ---- registry ----

        internal static void Register(Collider2D c)
        {
            if (c.m_Registered) return;
            c.m_Registered = true;
            c.m_PhysicsId = ++s_NextId; // fresh on every registration, so a re-enabled collider enters its pairs again
            s_Colliders.Add(c);
        }
        internal static void Unregister(Collider2D c)
        {
            if (!c.m_Registered) return;
            c.m_Registered = false;
            s_Colliders.Remove(c);
        }
        internal static void Register(Rigidbody2D b) { if (!s_Bodies.Contains(b)) s_Bodies.Add(b); }
        internal static void Unregister(Rigidbody2D b) => s_Bodies.Remove(b);

        internal static List<Collider2D> LiveColliders()
        {
            var live = new List<Collider2D>();
            foreach (var c in s_Colliders) if (c != null && c.enabled && c.gameObject.activeInHierarchy) live.Add(c);
            return live;
        }

        static bool LayersCollide(Collider2D a, Collider2D b) => !GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer);
        static long PairKey(Collider2D a, Collider2D b) =>
            a.m_PhysicsId < b.m_PhysicsId ? ((long)a.m_PhysicsId << 32) | (uint)b.m_PhysicsId : ((long)b.m_PhysicsId << 32) | (uint)a.m_PhysicsId;

        // ---- simulation ----

        class Shape
        {
            public Collider2D Collider;
            public Rigidbody2D Body;
            public readonly List<PhysicsBox> Boxes = new List<PhysicsBox>();
            public void Refresh(PhysicsBox region) { Boxes.Clear(); Collider.AddBoxes(Boxes, region); }
        }

        class Pair
        {
            public Shape A, B;
            public bool Trigger;
        }

        static List<Shape> ActiveShapes(PhysicsBox region)
        {
            var shapes = new List<Shape>();
            foreach (var c in LiveColliders())
            {
                if (!c.IsActiveShape) continue;
                var s = new Shape { Collider = c, Body = c.attachedRigidbody };
                s.Refresh(region);
                shapes.Add(s);
            }
            return shapes;
        }

        internal static void StepSimulation(float dt)
        {
            s_Impulses.Clear();
            var shapes = ActiveShapes(PhysicsBox.Everywhere);
            var bodies = new List<Rigidbody2D>();
            foreach (var b in s_Bodies) if (b != null && b.IsLive && !bodies.Contains(b)) bodies.Add(b);
            foreach (var s in shapes) if (s.Body != null && s.Body.IsLive && !bodies.Contains(s.Body)) bodies.Add(s.Body);
            foreach (var b in bodies) b.m_StepStartVelocity = b.velocity;

            foreach (var body in bodies)
            {
                if (body.bodyType == RigidbodyType2D.Static) { body.velocity = Vector2.zero; continue; }
                Vector2 v = body.velocity;
                if (body.bodyType == RigidbodyType2D.Dynamic)
                {
                    float mass = body.mass > 0f ? body.mass : 1f;
                    v += (gravity * body.gravityScale + body.m_Force / mass) * dt;
                    v *= 1f / (1f + dt * body.drag);
                    // Torque is divided by mass rather than rotational inertia, and nothing ever
                    // turns the transform by angularVelocity, so bodies never rotate here. Unity
                    // rotates dynamic bodies unless their rotation is frozen.
                    body.angularVelocity = (body.angularVelocity + body.m_Torque / mass * dt) / (1f + dt * body.angularDrag);
                }
                body.m_Force = Vector2.zero;
                body.m_Torque = 0f;
                body.velocity = v;
                if (body.bodyType == RigidbodyType2D.Dynamic) { PushOut(body, shapes); v = body.velocity; }
                if (v.x == 0f && v.y == 0f) continue;

                if (body.bodyType == RigidbodyType2D.Kinematic) { body.position += v * dt; }
                else
                {
                    MoveAxis(body, shapes, 0, v.x * dt);
                    MoveAxis(body, shapes, 1, v.y * dt);
                }
                foreach (var s in shapes) if (s.Body == body) s.Refresh(PhysicsBox.Everywhere);
            }
            SendContactMessages(shapes);
        }

        // A dynamic body whose box overlaps a static or kinematic solid (its transform or collider was moved into it)
        // is pushed out along the axis of least penetration and stops moving into it, as Unity's solver separates them;
        // the velocity it loses is the contact's normal impulse.
        static void PushOut(Rigidbody2D body, List<Shape> shapes)
        {
            foreach (var own in shapes)
            {
                if (own.Body != body || own.Collider.isTrigger) continue;
                foreach (var other in shapes)
                {
                    if (other.Body == body || other.Collider.isTrigger || !LayersCollide(own.Collider, other.Collider)) continue;
                    if (other.Body != null && other.Body.bodyType == RigidbodyType2D.Dynamic) continue;
                    foreach (var b in other.Boxes)
                        for (int i = 0; i < own.Boxes.Count; i++)
                        {
                            var a = own.Boxes[i];
                            float left = a.MaxX - b.MinX, right = b.MaxX - a.MinX, down = a.MaxY - b.MinY, up = b.MaxY - a.MinY;
                            if (left <= Skin || right <= Skin || down <= Skin || up <= Skin) continue;
                            float dx = left < right ? -left : right, dy = down < up ? -down : up;
                            Vector2 push = System.Math.Abs(dx) < System.Math.Abs(dy) ? new Vector2(dx, 0f) : new Vector2(0f, dy);
                            Shift(body, shapes, push);
                            Vector2 v = body.velocity;
                            body.velocity = new Vector2(push.x * v.x < 0f ? 0f : v.x, push.y * v.y < 0f ? 0f : v.y);
                            s_Impulses[PairKey(own.Collider, other.Collider)] = (v - body.velocity).magnitude * body.mass;
                        }
                }
            }
        }

        // Moves a body's transform and its shapes' boxes by `delta`.
        static void Shift(Rigidbody2D body, List<Shape> shapes, Vector2 delta)
        {
            Vector3 p = body.transform.position;
            body.transform.position = new Vector3(p.x + delta.x, p.y + delta.y, p.z);
            foreach (var s in shapes)
                if (s.Body == body)
                    for (int i = 0; i < s.Boxes.Count; i++)
                    {
                        var b = s.Boxes[i];
                        s.Boxes[i] = new PhysicsBox(b.MinX + delta.x, b.MinY + delta.y, b.MaxX + delta.x, b.MaxY + delta.y);
                    }
        }

        // Moves a dynamic body along one axis, stopping at the first solid box in the way.
        static void MoveAxis(Rigidbody2D body, List<Shape> shapes, int axis, float delta)
        {
            if (delta == 0f) return;
            Collider2D hitOwn = null, hitOther = null;
            foreach (var own in shapes)
            {
                if (own.Body != body || own.Collider.isTrigger) continue;
                foreach (var other in shapes)
                {
                    if (other.Body == body || other.Collider.isTrigger || !LayersCollide(own.Collider, other.Collider)) continue;
                    if (other.Body != null && !other.Body.simulated) continue;
                    foreach (var a in own.Boxes)
                        foreach (var b in other.Boxes)
                        {
                            bool across = axis == 0 ? a.MinY < b.MaxY - Skin && a.MaxY > b.MinY + Skin : a.MinX < b.MaxX - Skin && a.MaxX > b.MinX + Skin;
                            if (!across) continue;
                            float allowed;
                            if (delta > 0f)
                            {
                                float front = axis == 0 ? a.MaxX : a.MaxY, face = axis == 0 ? b.MinX : b.MinY;
                                if (front > face + Skin || front + delta <= face) continue;
                                allowed = face - front;
                                if (allowed >= delta) continue;
                            }
                            else
                            {
                                float front = axis == 0 ? a.MinX : a.MinY, face = axis == 0 ? b.MaxX : b.MaxY;
                                if (front < face - Skin || front + delta >= face) continue;
                                allowed = face - front;
                                if (allowed <= delta) continue;
                            }
                            delta = allowed;
                            hitOwn = own.Collider;
                            hitOther = other.Collider;
                        }
                }
            }

            Shift(body, shapes, axis == 0 ? new Vector2(delta, 0f) : new Vector2(0f, delta));
            if (hitOwn == null) return;

            Vector2 v = body.velocity;
            float speed = axis == 0 ? v.x : v.y;
            s_Impulses[PairKey(hitOwn, hitOther)] = System.Math.Abs(speed) * body.mass;
            // Only the body's own material counts here. A collider's material and the other
            // collider's bounciness are never read, whereas Unity prefers the collider's material
            // and mixes both sides.
            float bounce = body.sharedMaterial != null ? body.sharedMaterial.bounciness : 0f;
            body.velocity = axis == 0 ? new Vector2(-speed * bounce, v.y) : new Vector2(v.x, -speed * bounce);
        }

        // Enter/Stay/Exit messages for triggers and collisions, from which boxes touch after the step.
        static void SendContactMessages(List<Shape> shapes)
        {
            var now = new Dictionary<long, Pair>();
            for (int i = 0; i < shapes.Count; i++)
                for (int j = i + 1; j < shapes.Count; j++)
                {
                    Shape a = shapes[i], b = shapes[j];
                    if (a.Body != null && a.Body == b.Body) continue;
                    bool aMoves = a.Body != null && a.Body.bodyType != RigidbodyType2D.Static;
                    bool bMoves = b.Body != null && b.Body.bodyType != RigidbodyType2D.Static;
                    if (!aMoves && !bMoves || !LayersCollide(a.Collider, b.Collider)) continue;
                    bool trigger = a.Collider.isTrigger || b.Collider.isTrigger;
                    bool dynamic = a.Body != null && a.Body.bodyType == RigidbodyType2D.Dynamic || b.Body != null && b.Body.bodyType == RigidbodyType2D.Dynamic;
                    if (!trigger && !dynamic) continue;
                    if (!ShapesTouch(a, b, trigger ? 0f : ContactGap)) continue;
                    now[PairKey(a.Collider, b.Collider)] = new Pair { A = a, B = b, Trigger = trigger };
                }

            var messages = new List<(Pair pair, string phase)>();
            // A pair whose trigger flag changed (a collider's isTrigger was set) ends its old contact and starts a new one.
            foreach (var kv in s_Pairs) if (!now.TryGetValue(kv.Key, out var pair) || pair.Trigger != kv.Value.Trigger) messages.Add((kv.Value, "Exit"));
            foreach (var kv in now) messages.Add((kv.Value, s_Pairs.TryGetValue(kv.Key, out var was) && was.Trigger == kv.Value.Trigger ? "Stay" : "Enter"));
            s_Pairs.Clear();
            foreach (var kv in now) s_Pairs[kv.Key] = kv.Value;

            foreach (var (pair, phase) in messages)
            {
                if (pair.Trigger)
                {
                    Deliver(pair.A, "OnTrigger" + phase + "2D", pair.B.Collider);
                    Deliver(pair.B, "OnTrigger" + phase + "2D", pair.A.Collider);
                }
                else
                {
                    Deliver(pair.A, "OnCollision" + phase + "2D", new Collision2D { m_Contact = MakeContact(pair.A, pair.B) });
                    Deliver(pair.B, "OnCollision" + phase + "2D", new Collision2D { m_Contact = MakeContact(pair.B, pair.A) });
                }
            }
        }

        // Sent to the collider's GameObject and, when it differs, to its body's GameObject (not to destroyed ones).
        static void Deliver(Shape receiver, string message, object arg)
        {
            if (receiver.Collider == null) return;
            receiver.Collider.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            var body = receiver.Body;
            if (body != null && body.gameObject != receiver.Collider.gameObject) body.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }

        static bool ShapesTouch(Shape a, Shape b, float gap)
        {
            foreach (var x in a.Boxes) foreach (var y in b.Boxes) if (x.Touches(y, gap)) return true;
            return false;
        }

        // The contact as `self` sees it: `other` is the shape touched, the normal points from it toward self.
        static ContactPoint2D MakeContact(Shape self, Shape other)
        {
            var contact = new ContactPoint2D { m_Collider = other.Collider, m_OtherCollider = self.Collider };
            float bestDepth = float.PositiveInfinity;
            foreach (var a in self.Boxes)
                foreach (var b in other.Boxes)
                {
                    if (!a.Touches(b, ContactGap)) continue;
                    float ox = System.Math.Min(a.MaxX, b.MaxX) - System.Math.Max(a.MinX, b.MinX);
                    float oy = System.Math.Min(a.MaxY, b.MaxY) - System.Math.Max(a.MinY, b.MinY);
                    float depth = System.Math.Min(ox, oy);
                    if (depth >= bestDepth) continue;
                    bestDepth = depth;
                    contact.m_Point = new Vector2((System.Math.Max(a.MinX, b.MinX) + System.Math.Min(a.MaxX, b.MaxX)) * 0.5f,
                                                  (System.Math.Max(a.MinY, b.MinY) + System.Math.Min(a.MaxY, b.MaxY)) * 0.5f);
                    contact.m_Normal = ox < oy
                        ? new Vector2(a.MinX + a.MaxX >= b.MinX + b.MaxX ? 1f : -1f, 0f)
                        : new Vector2(0f, a.MinY + a.MaxY >= b.MinY + b.MaxY ? 1f : -1f);
                }
            Vector2 sv = self.Body != null ? self.Body.m_StepStartVelocity : Vector2.zero;
            Vector2 ov = other.Body != null ? other.Body.m_StepStartVelocity : Vector2.zero;
            contact.m_RelativeVelocity = ov - sv;
            if (self.Collider != null && other.Collider != null) s_Impulses.TryGetValue(PairKey(self.Collider, other.Collider), out contact.m_NormalImpulse);
            return contact;
        }

        // Contacts of a body's colliders with every other collider touching them, as Rigidbody2D.GetContacts reports.
        internal static void CollectContacts(Rigidbody2D body, ContactFilter2D filter, List<ContactPoint2D> found)
        {
            var own = new List<Shape>();
            PhysicsBox? region = null;
            foreach (var c in LiveColliders())
            {
                if (!c.IsActiveShape || c.isTrigger && !filter.useTriggers || c.attachedRigidbody != body) continue;
                var s = new Shape { Collider = c, Body = body };
                s.Refresh(PhysicsBox.Everywhere);
                own.Add(s);
                foreach (var b in s.Boxes) region = region.HasValue ? region.Value.Union(b) : b;
            }
            if (!region.HasValue) return;
            foreach (var other in ActiveShapes(region.Value.Grown(ContactGap, ContactGap)))
            {
                if (other.Body == body) continue;
                foreach (var mine in own)
                {
                    if (!LayersCollide(mine.Collider, other.Collider) || !ShapesTouch(mine, other, ContactGap)) continue;
                    var contact = MakeContact(mine, other);
                    if (filter.Passes(other.Collider, contact.normal)) found.Add(contact);
                }
            }
        }
    }
}
