/*
 * Pushes characters and registered logs, carts and boats back out of blocking bubbles and disks on
 * each physics step, and stops melee hits whose path crosses a shield. StepCharacter and
 * StepPhysicsObjects both call Refresh, which rebuilds the shared Shields list at most once per
 * fixed time and advances _step. Each shield and body contact is remembered in Pairs under a key
 * built from both instance ids, holding the side the body started on and its last position.
 * BodyMath results from every nearby shield are summed into one push and a final velocity, which
 * Apply writes once per body. Prune drops contacts not seen for a while, along with dead bodies.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ManaShield.Core;

namespace ManaShield.Shield
{
    // Keeps bodies out of bubbles and disks. The rigidbody and the transform are
    // pushed together, and the velocity the step returns replaces the old one, so
    // the carried velocity does not take the body back in on the next physics step.
    //
    // Owner clients only. A mount is let through an open shield by its passenger.
    internal static class BodyBlocker
    {
        /// <summary>
        /// Only Log takes impact damage, and only Cart is checked for a pulling player at an open
        /// shield.
        /// </summary>
        private enum Kind { Log, Cart, Boat }
        /// <summary>
        /// One registered body, with the parts the step needs gathered once in Track; entries whose
        /// owner is destroyed are dropped in StepPhysicsObjects and Prune.
        /// </summary>
        private sealed class Tracked
        {
            public Component Owner;
            public Rigidbody Body;
            public ZNetView Nview;
            public Kind Kind;
            public ImpactEffect Impact;
            public Collider[] Colliders;   // includes children; for the closest-point test
            public float Size;             // owner extent around its body, for the distance cull
        }
        /// <summary>
        /// Memory of one body against one shield: Outside is the bubble side it started on, Last
        /// its previous position for the disk test, LastImpact the time of its last log damage
        /// (-100 so the first hit never waits on the cooldown), and Seen the step it was last near.
        /// </summary>
        private sealed class Pair
        {
            public bool Outside;
            public Vector3 Last;
            public bool HasLast;
            public float LastImpact = -100f;
            public int Seen;
        }

        /// <summary>
        /// Private fields and methods of the game's types are reached through Harmony accessors,
        /// built once in the static initializer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> CharBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharNview =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> CharCollider =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
        private static readonly Func<Sadle, long> SadleUser = AccessTools.MethodDelegate<Func<Sadle, long>>(
            AccessTools.Method(typeof(Sadle), "GetUser"));
        private static readonly Func<Vagon, Character, bool> CartAttached = AccessTools.MethodDelegate<Func<Vagon, Character, bool>>(
            AccessTools.Method(typeof(Vagon), "IsAttached", new[] { typeof(Character) }));
        /// <summary>
        /// Caches the Sadle found under each character by instance id, including null for
        /// characters without one, so the child search runs once per character; Prune empties it
        /// once it holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<int, Sadle> Saddles = new Dictionary<int, Sadle>();

        private const float Range = 4f;
        private const float LogImpactCooldown = 0.5f;
        private const int PruneEvery = 50;
        private const int ForgetAfter = 10;

        /// <summary>
        /// Snapshot of one blocking shield for the current step; Id is the Unity instance id and
        /// forms the high half of a Pair key, Bubble is set only for spheres and Disk only for
        /// disks.
        /// </summary>
        private struct ShieldInfo
        {
            public int Id;
            public bool Sphere;
            public Vector3 Center;
            public Vector3 Normal;   // disk only
            public float Radius;     // block radius
            public ManaShieldBubble Bubble;
            public ManaShieldDisk Disk;
            public ZDO Zdo;
            public bool Open;
        }
        private static readonly List<ShieldInfo> Shields = new List<ShieldInfo>();
        private static readonly Dictionary<long, Pair> Pairs = new Dictionary<long, Pair>();
        /// <summary>
        /// Stale collects keys first because removing from Pairs while enumerating it would throw.
        /// </summary>
        private static readonly List<long> Stale = new List<long>();
        private static readonly List<Tracked> Bodies = new List<Tracked>();

        /// <summary>
        /// When no shield is open, Passes would refuse every body, so the passenger lookup is
        /// skipped.
        /// </summary>
        private static bool _anyOpen;
        private static int _step;
        /// <summary>
        /// Starts at -1 so the first Refresh always builds the list.
        /// </summary>
        private static float _builtFor = -1f;

        public static bool Any => PluginConfig.BlockBodies.Value
            && (ManaShieldBubble.Instances.Count > 0 || ManaShieldDisk.Instances.Count > 0);

        /// <summary>
        /// Only bodies with both a Rigidbody and a ZNetView are registered. Non-trigger colliders,
        /// including disabled ones, are taken from the whole hierarchy. Size is the bounds'
        /// half-diagonal plus the offset of their centre from the owner, so a sphere of that radius
        /// around the owner covers the body: extents (1,1,2) give about 2.45, and a centre offset
        /// of 1 makes 3.45. If no collider is active yet, Size stays 0 and StepObject grows it
        /// later.
        /// </summary>
        private static void Track(Component owner, Kind kind)
        {
            var body = owner.GetComponent<Rigidbody>();
            var nview = owner.GetComponent<ZNetView>();
            if (body == null || nview == null) return;
            var cols = new List<Collider>();
            foreach (var c in owner.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) cols.Add(c);
            var t = new Tracked { Owner = owner, Body = body, Nview = nview, Kind = kind,
                                  Impact = owner.GetComponent<ImpactEffect>(), Colliders = cols.ToArray() };
            if (CombinedBounds(t, out var b)) t.Size = b.extents.magnitude + (b.center - owner.transform.position).magnitude;
            Bodies.Add(t);
        }
        public static void TrackLog(TreeLog log) => Track(log, Kind.Log);
        public static void TrackCart(Vagon cart) => Track(cart, Kind.Cart);
        public static void TrackBoat(Ship ship) => Track(ship, Kind.Boat);

        private static bool Refresh()
        {
            // At most once per physics step; characters and tracked bodies share the list.
            if (_builtFor == Time.fixedTime) return Shields.Count > 0;
            // Ages in Pair.Seen and Prune are counted in these built steps, not in frames or
            // seconds.
            _builtFor = Time.fixedTime;
            _step++;
            Shields.Clear();
            _anyOpen = false;
            foreach (var g in ManaShieldBubble.Instances)
            {
                if (g == null || !g.Blocking) continue;
                var zdo = g.Zdo;
                // The open state is read from the shield's ZDO.
                bool open = OpenState.IsOpen(zdo);
                _anyOpen |= open;
                Shields.Add(new ShieldInfo { Id = g.GetInstanceID(), Sphere = true, Center = g.Center,
                    Radius = g.BlockRadius, Bubble = g, Zdo = zdo, Open = open });
            }
            foreach (var d in ManaShieldDisk.Instances)
            {
                if (d == null || !d.Blocking) continue;
                var zdo = d.Zdo;
                bool open = OpenState.IsOpen(zdo);
                _anyOpen |= open;
                Shields.Add(new ShieldInfo { Id = d.GetInstanceID(), Sphere = false, Center = d.transform.position,
                    Normal = d.transform.forward, Radius = d.BlockRadius, Disk = d, Zdo = zdo, Open = open });
            }
            // Now and then forget links whose body has not met their shield for a while.
            if (_step % PruneEvery == 0) Prune();
            return Shields.Count > 0;
        }

        private static void Prune()
        {
            Stale.Clear();
            // A contact not seen in the last 10 steps goes: at step 100 a pair last seen at 89 is
            // removed, and one seen at 90 stays.
            foreach (var kv in Pairs) if (kv.Value.Seen < _step - ForgetAfter) Stale.Add(kv.Key);
            foreach (var k in Stale) Pairs.Remove(k);
            Bodies.RemoveAll(t => t.Owner == null);
            if (Saddles.Count > 256) Saddles.Clear();
        }

        /// <summary>
        /// Shield id fills the high 32 bits and body id the low; the uint cast stops a negative
        /// body id from sign-extending over the shield half, so shield 3 with body -1 gives
        /// 0x3FFFFFFFF.
        /// </summary>
        private static long Key(int shield, int body) => ((long)shield << 32) | (uint)body;

        // A body that passes through is forgotten, so coming back is answered as first
        // contact instead of off the memory of the old side.
        private static bool Passes(ShieldInfo s, int body, Player passenger)
        {
            // Only an open shield lets a body through, and only when a player is given and
            // OpenState allows that player; a riderless mount or a cart nobody pulls is always
            // blocked.
            if (!s.Open || passenger == null || !OpenState.MayPass(s.Zdo, passenger)) return false;
            Pairs.Remove(Key(s.Id, body));
            return true;
        }

        /// <summary>
        /// A player is its own passenger. Any other character answers with the user of its Sadle,
        /// or null when it has none, nobody rides it, or that user id matches no loaded player.
        /// </summary>
        private static Player PassengerOf(Character c)
        {
            if (c is Player p) return p;
            int id = c.GetInstanceID();
            if (!Saddles.TryGetValue(id, out var s))
            {
                s = c.GetComponentInChildren<Sadle>(true);
                Saddles[id] = s;
            }
            var user = s != null ? SadleUser(s) : 0L;
            return user == 0L ? null : PlayerById(user);
        }

        /// <summary>
        /// Searches every player; StepObject calls it at most once per cart per step, and only when
        /// an open shield is near.
        /// </summary>
        private static Player PullerOf(Vagon cart)
        {
            foreach (var p in Player.GetAllPlayers())
                if (p != null && CartAttached(cart, p)) return p;
            return null;
        }

        private static Player PlayerById(long id)
        {
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        /// <summary>
        /// Creates the pair on first contact and reports that through fresh; every call marks it
        /// seen this step so Prune keeps it.
        /// </summary>
        private static Pair GetPair(int shield, int body, out bool fresh)
        {
            long key = Key(shield, body);
            fresh = !Pairs.TryGetValue(key, out var pair);
            if (fresh) { pair = new Pair(); Pairs[key] = pair; }
            pair.Seen = _step;
            return pair;
        }

        /// <summary>
        /// Only the owning client moves a character; dead, attached or teleporting characters and
        /// kinematic bodies are left alone.
        /// </summary>
        public static void StepCharacter(Character c)
        {
            if (!Refresh() || c.IsDead() || c.IsAttached() || c.IsTeleporting()) return;
            var body = CharBody(c);
            var nview = CharNview(c);
            var col = CharCollider(c);
            if (body == null || body.isKinematic || nview == null || !nview.IsValid() || !nview.IsOwner() || col == null) return;

            var t = col.transform;
            var ls = t.lossyScale;
            // The radius scales by the larger horizontal scale, and half is the distance from the
            // capsule centre to each end-sphere centre: radius 0.5, height 2 and unit scale give
            // half 0.5, so the spine runs 0.5 above and below pos.
            float radius = col.radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.z));
            float half = Mathf.Max(0f, col.height * Mathf.Abs(ls.y) * 0.5f - radius);
            var up = t.up * half;
            var pos = t.TransformPoint(col.center);

            var push = Vector3.zero;
            var vel = body.linearVelocity;
            float dt = Time.fixedDeltaTime;
            int cid = c.GetInstanceID();
            Player rider = _anyOpen ? PassengerOf(c) : null;

            foreach (var s in Shields)
            {
                // Each shield sees the position after the earlier shields' pushes, so the pushes
                // from overlapping shields add up from one consistent position.
                var at = pos + push;
                // Cull radius is the shield radius plus the capsule's reach, 4 m of slack and this
                // step's travel: radius 10, capsule 0.5 plus 0.5, and speed 6 at dt 0.02 give
                // 15.12.
                float r = s.Radius + radius + half + Range + vel.magnitude * dt;
                if ((at - s.Center).sqrMagnitude > r * r) continue;
                if (Passes(s, cid, rider)) continue;

                var pair = GetPair(s.Id, cid, out bool fresh);
                BodyStep step;
                if (s.Sphere)
                {
                    // The bubble is tested from the point on the capsule spine nearest its centre,
                    // with the capsule radius as thickness.
                    var near = ClosestOnSegment(at - up, at + up, s.Center);
                    // The side is taken from the current position only on first contact; after
                    // that Outside carries over from the previous step's result, so the body is
                    // held on the side it started on.
                    if (fresh) pair.Outside = BodyMath.StartsOutside(V(near), radius, V(s.Center), s.Radius);
                    step = BodyMath.Sphere(V(near), radius, V(vel), V(s.Center), s.Radius, pair.Outside, dt, V(at - s.Center));
                    pair.Outside = step.Outside;
                }
                else
                {
                    // The disk thickness seen by the capsule is its radius plus the spine's
                    // half-length projected on the normal, so an upright capsule against a disk
                    // with a horizontal normal adds nothing.
                    float bound = radius + Mathf.Abs(Vector3.Dot(up, s.Normal));
                    // The disk test needs a previous position, so first contact only records where
                    // the body is.
                    step = pair.HasLast
                        ? BodyMath.Disk(V(pair.Last), V(at), V(vel), V(s.Center), V(s.Normal), s.Radius, bound, dt)
                        : new BodyStep { Velocity = V(vel), Push = V3.Zero };
                }
                // The velocity left by each shield feeds the next one, and the last value is what
                // Apply writes.
                vel = U(step.Velocity);
                if (step.Blocked)
                {
                    push += U(step.Push);
                    LogBlocked(c.name, s, step);
                }
                // Last is stored after the push, so the next step measures movement from where the
                // body was put.
                pair.Last = at + (step.Blocked ? U(step.Push) : Vector3.zero);
                pair.HasLast = true;
            }
            Apply(body, c.transform, push, vel);
        }

        public static void StepPhysicsObjects()
        {
            // Walks backwards so that RemoveAt does not skip the entry after a removed one.
            if (!Any || !Refresh() || Bodies.Count == 0) return;
            float dt = Time.fixedDeltaTime;
            for (int t = Bodies.Count - 1; t >= 0; t--)
            {
                var obj = Bodies[t];
                if (obj.Owner == null || obj.Body == null) { Bodies.RemoveAt(t); continue; }
                if (obj.Body.isKinematic || obj.Nview == null || !obj.Nview.IsValid() || !obj.Nview.IsOwner()) continue;
                StepObject(obj, dt);
            }
        }

        private static void StepObject(Tracked t, float dt)
        {
            var body = t.Body;
            var vel = body.linearVelocity;
            var push = Vector3.zero;
            Bounds owner = default;
            bool ready = false;
            int id = t.Owner.GetInstanceID();

            bool carting = false;
            Player carter = null;   // the player pulling the cart, looked up once
            foreach (var shield in Shields)
            {
                float r = shield.Radius + t.Size + Range + vel.magnitude * dt;
                if ((body.position + push - shield.Center).sqrMagnitude > r * r) continue;

                // Only carts may pass an open shield here; the puller is looked up lazily, at most
                // once per cart per step.
                if (shield.Open && t.Kind == Kind.Cart)
                {
                    if (!carting) { carting = true; carter = PullerOf((Vagon)t.Owner); }
                    if (Passes(shield, id, carter)) continue;
                }

                // Bounds are computed at most once per object per step, and only after a shield
                // survives the first cull. Size only grows, and the cull is repeated with the new
                // Size.
                if (!ready)
                {
                    ready = CombinedBounds(t, out owner);
                    if (!ready) return;   // no collider yet; try again next step
                    t.Size = Mathf.Max(t.Size, owner.extents.magnitude + (owner.center - body.position).magnitude);
                    if ((body.position - shield.Center).sqrMagnitude > Sq(shield.Radius + t.Size + Range + vel.magnitude * dt)) continue;
                }

                var pair = GetPair(shield.Id, id, out bool fresh);
                BodyStep step;
                if (shield.Sphere)
                {
                    // The colliders have not moved by push yet, so the search aims at the centre
                    // shifted back by push, and adding push puts the found point where the body
                    // now is.
                    var target = shield.Center - push;
                    var near = ClosestPoint(t, target) + push;
                    // The point already lies on the collider surface, so the body has no thickness
                    // here.
                    if (fresh) pair.Outside = BodyMath.StartsOutside(V(near), 0f, V(shield.Center), shield.Radius);
                    step = BodyMath.Sphere(V(near), 0f, V(vel), V(shield.Center), shield.Radius, pair.Outside, dt,
                        V(body.worldCenterOfMass + push - shield.Center));
                    pair.Outside = step.Outside;
                }
                else
                {
                    var e = owner.extents;
                    // Half-thickness of the axis-aligned bounds along the normal: extents
                    // (1,0.5,2) against normal (0,0,1) give 2.
                    float bound = Mathf.Abs(e.x * shield.Normal.x) + Mathf.Abs(e.y * shield.Normal.y) + Mathf.Abs(e.z * shield.Normal.z);
                    var cur = owner.center + push;
                    step = pair.HasLast
                        ? BodyMath.Disk(V(pair.Last), V(cur), V(vel), V(shield.Center), V(shield.Normal), shield.Radius, bound, dt)
                        : new BodyStep { Velocity = V(vel), Push = V3.Zero };
                    // Only the disk branch keeps Last for physics objects; the sphere test works
                    // from Outside alone.
                    pair.Last = cur + (step.Blocked ? U(step.Push) : Vector3.zero);
                    pair.HasLast = true;
                }
                vel = U(step.Velocity);
                if (step.Blocked)
                {
                    push += U(step.Push);
                    LogBlocked(t.Owner.name, shield, step);
                    if (t.Kind == Kind.Log) LogImpact(t, pair, shield, step);
                }
            }
            Apply(body, body.transform, push, vel);
        }

        /// <summary>
        /// Damage is the log's ImpactEffect total, scaled by BodyMath from the inward speed between
        /// the effect's min and max velocity. It lands at most once per 0.5 s per log and shield,
        /// and a zero result does not start the cooldown. The bubble or disk that was hit absorbs
        /// it at the step's contact point.
        /// </summary>
        private static void LogImpact(Tracked t, Pair pair, ShieldInfo s, BodyStep step)
        {
            var impact = t.Impact;
            if (impact == null || Time.time - pair.LastImpact < LogImpactCooldown) return;
            float scale = BodyMath.ImpactScale(step.InwardSpeed, impact.m_minVelocity, impact.m_maxVelocity);
            float dmg = impact.m_damages.GetTotalDamage() * scale;
            if (dmg <= 0f) return;
            pair.LastImpact = Time.time;
            var at = U(step.Point);
            if (s.Sphere) s.Bubble.Absorb(dmg, at); else s.Disk.Absorb(dmg, at, t.Owner.name);
            Log.Debug($"{t.Owner.name} hit a shield at {step.InwardSpeed:0.0} m/s: {dmg:0.#} impact damage");
        }

        private static void Apply(Rigidbody body, Transform tf, Vector3 push, Vector3 vel)
        {
            if (push.sqrMagnitude > 0f)
            {
                // Move the body and the transform together, so both read the new side at once.
                var p = body.position + push;
                body.position = p;
                tf.position = p;
            }
            // Velocity is written only when it differs by more than a tiny amount, so a body
            // nothing changed is not touched.
            if ((body.linearVelocity - vel).sqrMagnitude > 1e-8f) body.linearVelocity = vel;
        }

        /// <summary>
        /// Counts debug lines so the blocked log stops after 201 entries.
        /// </summary>
        private static int _blockedLogged;
        private static void LogBlocked(string what, ShieldInfo s, BodyStep step)
        {
            if (!PluginConfig.DebugLogging.Value || _blockedLogged > 200) return;
            _blockedLogged++;
            Log.Debug($"{what} kept out of {(s.Sphere ? "bubble" : "disk")} {s.Id}: pushed {step.Push}, inward speed {step.InwardSpeed:0.0}");
        }

        /// <summary>
        /// Only enabled colliders on active objects count; returns false with default bounds when
        /// there are none.
        /// </summary>
        private static bool CombinedBounds(Tracked t, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            foreach (var c in t.Colliders)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if (!any) { bounds = c.bounds; any = true; } else bounds.Encapsulate(c.bounds);
            }
            return any;
        }

        /// <summary>
        /// Collider.ClosestPoint handles only box, sphere, capsule and convex mesh colliders, so
        /// any other collider uses its world bounds. Falls back to the body position when no
        /// collider is usable.
        /// </summary>
        private static Vector3 ClosestPoint(Tracked t, Vector3 target)
        {
            var best = t.Body.position;
            float bestD = float.MaxValue;
            foreach (var c in t.Colliders)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                bool exact = c is BoxCollider || c is SphereCollider || c is CapsuleCollider
                    || (c is MeshCollider m && m.convex);
                var p = exact ? c.ClosestPoint(target) : c.bounds.ClosestPoint(target);
                float d = (p - target).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// A degenerate segment returns a; otherwise the projection is clamped to the ends:
        /// a=(0,0,0), b=(0,2,0) and p=(3,5,0) give 10/4, clamped to 1, so the result is b.
        /// </summary>
        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-8f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        private static float Sq(float v) => v * v;

        /// <summary>
        /// V and U convert between Unity vectors and the V3 type that BodyMath takes and returns.
        /// </summary>
        private static V3 V(Vector3 v) => new V3(v.x, v.y, v.z);
        private static Vector3 U(V3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Only melee enemy or player hits with a known attacker count, and only while BlockMelee
        /// is on. The path from the attacker's centre point to the target is tested against
        /// blocking bubbles first, then disks. The first shield that blocks absorbs the whole
        /// damage at the crossing point and ends the search, so one hit feeds at most one shield.
        /// </summary>
        public static bool BlocksMelee(HitData hit, Vector3 target)
        {
            if (hit == null || hit.m_ranged || !PluginConfig.BlockMelee.Value) return false;
            if ((hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit)
                || (ManaShieldBubble.Instances.Count == 0 && ManaShieldDisk.Instances.Count == 0)) return false;
            var attacker = hit.GetAttacker();
            if (attacker == null) return false;
            var from = attacker.GetCenterPoint();
            float amount = hit.GetTotalDamage();

            foreach (var bubble in ManaShieldBubble.Instances)
                if (bubble != null && bubble.Blocking && BodyMath.SphereBlocksHit(V(from), V(target), V(bubble.Center), bubble.BlockRadius, out var hitAt))
                {
                    bubble.Absorb(amount, U(hitAt));
                    Log.Debug($"Bubble stopped {attacker.name}'s melee hit ({amount:0.#} damage)");
                    return true;
                }
            foreach (var disk in ManaShieldDisk.Instances)
                if (disk != null && disk.Blocking && BodyMath.DiskBlocksHit(V(from), V(target), V(disk.transform.position), V(disk.transform.forward), disk.BlockRadius, out var hitAt))
                {
                    disk.Absorb(amount, U(hitAt), attacker.name + "'s melee hit");
                    return true;
                }
            return false;
        }
    }
}
