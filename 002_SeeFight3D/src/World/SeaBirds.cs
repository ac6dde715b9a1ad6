/*
 * Spawns and animates decorative seabirds: Create or CreateFlock builds shared materials and
 * meshes first, then spawns flocks of gulls as child objects, then adds one audio source with
 * three generated calls. Each gull is a small hierarchy: a body and beak, and a wing pivot per
 * side holding an inner panel and an outer pivot that bends separately. Update reads the birds
 * setting, moves circling gulls along wobbling circles and follower gulls toward offsets around
 * the local ship, then drives wingbeats, heading, bank and pitch from the frame's step. Every few
 * seconds a gull close to the camera plays a call. The file also declares two serializable data
 * classes with spot and message fields.
 */
using System.Collections.Generic;
using SeeFight3D;
using SeeFight3D.UI;
using UnityEngine;

namespace SeeFight3D.World
{
    /// <summary>Seabirds circling the open sea in lazy flocks: a few wander the islands, a few hang above
    /// the player's ship. They have no physics and no say in the game: geometry only, a few simple meshes
    /// per bird (root wingbeat + an outer-wing group that bends into the downstroke), plus a synthesised
    /// gull call played now and then from a bird near the camera.</summary>
    public sealed class SeaBirds : MonoBehaviour
    {
        /// <summary>
        /// Shared by every part of every gull; the meshes and materials are made once in Materials
        /// and assigned as sharedMesh and sharedMaterial, so each bird adds no new assets.
        /// </summary>
        Material _white;
        Material _grey;
        Material _dark;
        Material _beak;
        Mesh _body;
        Mesh _inner;
        Mesh _outer;
        /// <summary>
        /// Holds both circling and follower gulls; Update walks this list, not the transform's
        /// children, to move them.
        /// </summary>
        readonly List<Gull> _gulls = new List<Gull>();
        AudioClip[] _calls;
        AudioSource _voice;
        /// <summary>
        /// Time.time at which the next call may play; it starts 3 s after Voice and is then pushed
        /// 5 to 13 s ahead after each attempt.
        /// </summary>
        float _nextCall;
        /// <summary>
        /// Looked up lazily in Update and looked up again whenever it is null, so followers hide
        /// until a local ship exists.
        /// </summary>
        Transform _ship;

        public static SeaBirds Create(Vector3 harbour)
        {
            // Returns null in batch mode, so callers must accept no birds when running headless.
            if (Application.isBatchMode) return null;
            var go = new GameObject("SeaBirds");
            var sb = go.AddComponent<SeaBirds>();
            sb.Build(harbour);
            return sb;
        }

        /// <summary>A single survey/demo flock over a chosen centre, with no ship-following gulls.</summary>
        public static SeaBirds CreateFlock(Vector3 centre, float radius, int count, float height)
        {
            if (Application.isBatchMode) return null;
            var go = new GameObject("SeaBirds");
            var sb = go.AddComponent<SeaBirds>();
            sb.Materials();
            // A fixed seed, so the same arguments give the same flock every time.
            var rng = new System.Random(4321);
            // Passing height as minHeight skips the terrain-based height rule, and the spread of 6
            // keeps the birds within 6 units above that height.
            sb.Flock(centre, radius, count, rng, height, 6f);
            sb.Voice();
            return sb;
        }

        /// <summary>
        /// Materials must run before any flock is built, because NewGull and Pivot read the shared
        /// meshes and materials it fills.
        /// </summary>
        void Build(Vector3 harbour)
        {
            Materials();
            // The seed depends only on the harbour's x, so one harbour always gives the same
            // layout.
            var rng = new System.Random(1234 + (int)harbour.x);
            BuildFlocks(harbour, rng);
            Voice();
        }

        void Materials()
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            _white = Mat(sh, new Color(0.96f, 0.96f, 0.94f));
            _grey = Mat(sh, new Color(0.62f, 0.66f, 0.70f));
            _dark = Mat(sh, new Color(0.12f, 0.12f, 0.13f));
            _beak = Mat(sh, new Color(0.95f, 0.75f, 0.20f));
            _body = BodyMesh();
            // Inner panel is 1 unit long with chord narrowing from 0.50 to 0.44; its length
            // matches the x = ±1 where Pivot places the outer pivot.
            _inner = WingMesh(0.0f, 1.0f, 0.50f, 0.44f);
            _outer = WingMesh(0.0f, 0.95f, 0.44f, 0.10f);
        }

        void BuildFlocks(Vector3 harbour, System.Random rng)
        {
            // a big flock over the harbour...
            Flock(harbour + new Vector3(10, 0, 30), 45f, 6, rng);

            // ...a few small flocks over the islands...
            int taken = 0;
            foreach (var c in IslandCentres())
            {
                // Post-increment lets counts 0 to 4 through and breaks at the sixth centre, so at
                // most five island flocks are made.
                if (taken++ >= 5) break;
                // Radius 38 to 63 and 3 to 5 birds per island; Next(3) returns 0, 1 or 2.
                Flock(c, 38f + (float)rng.NextDouble() * 25f, 3 + rng.Next(3), rng);
            }

            // ...a couple of wandering ones over open water...
            for (int i = 0; i < 2; i++)
            {
                // Centre drawn uniformly in a square of ±380 on x and z; y is 0, so Flock gives
                // these birds a height of 16 plus spread.
                var centre = new Vector3((float)(rng.NextDouble() * 2 - 1) * 380f, 0, (float)(rng.NextDouble() * 2 - 1) * 380f);
                Flock(centre, 60f, 3, rng);
            }

            // ...and two who follow the player's ship (placed around it once we know it).
            for (int i = 0; i < 2; i++)
            {
                var g = NewGull(rng);
                g.Follower = true;
                // Offsets are in the ship's yaw frame: one bird off to the left and one to the
                // right, both ahead and above, the second a little higher and farther forward.
                g.FollowOffset = new Vector3(i == 0 ? -11f : 12f, 7f + i * 1.5f, 10f + i * 6f);
                // Different phases keep the two followers from swinging and flapping in step.
                g.Phase = i * 1.7f;
                _gulls.Add(g);
            }
        }

        /// Call voices: three synthesised gull calls of different length, played by one spatial
        /// audio source that fades out linearly with distance.
        void Voice()
        {
            _calls = new[] { MakeCall(0, 2), MakeCall(1, 3), MakeCall(2, 1) };
            _voice = gameObject.AddComponent<AudioSource>();
            // Mostly 3D but partly 2D, so a call stays audible a little past the linear fall-off.
            _voice.spatialBlend = 0.75f;
            _voice.rolloffMode = AudioRolloffMode.Linear;
            _voice.minDistance = 30f;
            _voice.maxDistance = 260f;
            _voice.volume = 0.32f;
            _voice.playOnAwake = false;
            _nextCall = Time.time + 3f;
        }

        /// <summary>A position above each island's top, for a flock to hover over.</summary>
        static IEnumerable<Vector3> IslandCentres()
        {
            var seen = new List<Vector3>();
            // Takes every mesh renderer in the scene and keeps only those whose bounds look like
            // an island: at least 45 wide on x and z, at least 4 tall, at most 900 on x.
            foreach (var r in Object.FindObjectsByType<MeshRenderer>())
            {
                if (r == null || !r.enabled) continue;
                var b = r.bounds;
                if (b.size.x < 45f || b.size.z < 45f || b.size.y < 4f || b.size.x > 900f) continue;
                // Water and networked objects such as ships are skipped even when their bounds
                // pass the size test.
                if (r.GetComponentInParent<OceanWaterSetup>() != null) continue;
                if (r.GetComponentInParent<Unity.Netcode.NetworkObject>() != null) continue;
                // The centre sits on the top face of the bounds, so a flock circles above the
                // island's highest point.
                var c = new Vector3(b.center.x, b.max.y, b.center.z);
                bool dup = false;
                // 8100 is 90 squared: a top within 90 units of one already kept counts as the same
                // island, so overlapping renderers yield one centre.
                foreach (var s in seen) if ((s - c).sqrMagnitude < 8100f) { dup = true; break; }
                if (!dup)
                {
                    seen.Add(c);
                    yield return c;
                }
            }
        }

        void Flock(Vector3 centre, float radius, int count, System.Random rng, float minHeight = -1f, float spread = 14f)
        {
            // Without an explicit height the flock sits 16 units above the centre's y, taken as at
            // least 0; e.g. an island top at 22 gives a base of 38, plus 0 to spread.
            float baseH = minHeight >= 0f ? minHeight : Mathf.Max(centre.y, 0f) + 16f;
            for (int i = 0; i < count; i++)
            {
                var g = NewGull(rng);
                g.Centre = new Vector3(centre.x, 0, centre.z);
                // Each bird's radius varies from 0.7 to 1.3 times the flock radius, so one flock
                // spreads into several rings.
                g.Radius = radius * (0.7f + (float)rng.NextDouble() * 0.6f);
                g.Height = baseH + (float)rng.NextDouble() * spread;
                g.Angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                float speed = 8f + (float)rng.NextDouble() * 3f; // real gulls soar slowly
                // Angular speed is linear speed over radius, e.g. 9 / 45 = 0.2 rad/s; one bird in
                // four circles the other way.
                g.AngSpeed = speed / g.Radius * (rng.Next(4) == 0 ? -1 : 1);
                _gulls.Add(g);
            }
        }

        Gull NewGull(System.Random rng)
        {
            var root = new GameObject("Gull").transform;
            root.SetParent(transform, false);
            // Birds vary from 0.6 to 0.75 of mesh size.
            float scale = 0.6f + (float)rng.NextDouble() * 0.15f;
            root.localScale = Vector3.one * scale;
            Part(root, "Body", _body, _white, Vector3.zero, Quaternion.identity);
            // The beak reuses the body mesh, shrunk and pushed forward to the head end at z 0.5.
            Part(root, "Beak", _body, _beak, new Vector3(0f, 0.02f, 0.5f), Quaternion.identity).localScale = new Vector3(0.18f, 0.18f, 0.22f);
            // Phase 0 to 10 offsets every sine the bird uses, so birds do not flap or wobble in
            // step.
            var g = new Gull { Root = root, Phase = (float)rng.NextDouble() * 10f };
            g.WingL = Pivot(root, "WingL", new Vector3(-0.10f, 0.05f, 0.05f), false, out g.OuterL);
            g.WingR = Pivot(root, "WingR", new Vector3(0.10f, 0.05f, 0.05f), true, out g.OuterR);
            return g;
        }

        Transform Pivot(Transform root, string name, Vector3 at, bool right, out Transform outer)
        {
            var p = new GameObject(name).transform;
            p.SetParent(root, false);
            p.localPosition = at;
            var inner = Part(p, "Inner", _inner, _grey, Vector3.zero, Quaternion.identity);
            // The left wing is mirrored with a negative x scale; the wing mesh has faces on both
            // sides, so the flipped winding still shows.
            if (!right) inner.localScale = new Vector3(-1, 1, 1);
            var op = new GameObject("OuterPivot").transform;
            op.SetParent(p, false);
            // The outer pivot sits at the inner panel's far end, so rotating it bends the wing at
            // that joint.
            op.localPosition = new Vector3(right ? 1f : -1f, 0f, -0.02f);
            var o = Part(op, "Outer", _outer, _grey, Vector3.zero, Quaternion.identity);
            if (!right) o.localScale = new Vector3(-1, 1, 1);
            // The dark tip reuses the outer mesh, starting at 0.62 and scaled 0.36 along x, so it
            // ends near 0.96, just past the outer panel's 0.95.
            Part(op, "Tip", _outer, _dark, new Vector3(right ? 0.62f : -0.62f, 0.002f, -0.04f), Quaternion.identity).localScale = new Vector3(right ? 0.36f : -0.36f, 1f, 0.75f);
            outer = op;
            return p;
        }

        static Transform Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rot)
        {
            // Adding MeshFilter and MeshRenderer in the constructor makes the GetComponent calls
            // below find them.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows = false;
            return go.transform;
        }

        void Update()
        {
            bool on = UI.Settings.GameSettings.Birds;
            // The voice is muted rather than stopped when birds are off, and scaled by the
            // ambience gain when on.
            if (_voice != null) _voice.volume = on ? 0.32f * UI.Settings.GameSettings.AmbienceGain : 0f;
            // Each child, birds and wings included, is switched to match the setting every frame,
            // so turning birds off hides them at once.
            for (int i = 0; i < transform.childCount; i++)
            {
                var go = transform.GetChild(i).gameObject;
                if (go.activeSelf != on) go.SetActive(on);
            }
            if (!on) return;

            // The step is capped at 0.05 s, so a long frame does not make birds jump or overshoot.
            float t = Time.time, dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (_ship == null)
            {
                var sh = World.Maps.MapRuntime.LocalShip();
                _ship = sh != null ? sh.transform : null;
            }
            foreach (var g in _gulls)
            {
                Vector3 step;
                if (g.Follower)
                {
                    if (_ship == null) { g.Root.gameObject.SetActive(false); continue; }
                    // A follower root found inactive here is placed 30 units above the ship before
                    // it resumes steering.
                    if (!g.Root.gameObject.activeSelf) { g.Root.gameObject.SetActive(true); g.Pos = _ship.position + Vector3.up * 30f; }
                    // The offset swings up to ±35 degrees around the ship's heading, so followers
                    // drift from side to side.
                    var off = Quaternion.Euler(0, _ship.eulerAngles.y + Mathf.Sin(t * 0.21f + g.Phase) * 35f, 0) * g.FollowOffset;
                    off += new Vector3(Mathf.Sin(t * 0.7f + g.Phase) * 3f, Mathf.Sin(t * 0.9f + g.Phase * 2f) * 1.5f, Mathf.Cos(t * 0.5f + g.Phase) * 3f);
                    var want = _ship.position + off - g.Pos;
                    // Velocity eases toward 1.4 times the gap, with a factor from 1 - exp(-dt·2.2)
                    // that gives the same easing at any frame rate; the next line caps speed at
                    // 22.
                    g.Vel = Vector3.Lerp(g.Vel, want * 1.4f, 1f - Mathf.Exp(-dt * 2.2f));
                    g.Vel = Vector3.ClampMagnitude(g.Vel, 22f);
                    g.Pos += g.Vel * dt;
                    // Below 1 unit/s the heading comes from the ship's forward, which keeps a
                    // hovering bird facing the way the ship goes.
                    step = g.Vel.sqrMagnitude > 1f ? g.Vel : _ship.forward * 6f;
                }
                else
                {
                    g.Angle += g.AngSpeed * dt;
                    // The radius breathes ±25 percent and the height ±4 units on slow sines, so
                    // circles never repeat exactly.
                    float r = g.Radius + Mathf.Sin(t * 0.13f + g.Phase) * g.Radius * 0.25f;
                    float hgt = g.Height + Mathf.Sin(t * 0.37f + g.Phase) * 4f;
                    var newPos = g.Centre + new Vector3(Mathf.Cos(g.Angle) * r, hgt, Mathf.Sin(g.Angle) * r);
                    // The step is a velocity in units per second; on the first frame Pos is still
                    // zero, so a plain forward vector stands in for the jump from the origin.
                    step = g.Pos == Vector3.zero ? Vector3.forward : (newPos - g.Pos) / Mathf.Max(dt, 0.0001f);
                    g.Pos = newPos;
                }

                // wingbeats in bouts: flap-flap-flap, glide a while, flap again
                if (t > g.GlideUntil)
                {
                    // A bout flaps for 0.9 to 2.2 s and then glides 2 to 5 s more, with both
                    // lengths derived from the phase and a slow drift of time.
                    float flapT = 0.9f + Mathf.Abs(Mathf.Sin(g.Phase * 7.1f + t * 0.03f)) * 1.3f;
                    g.FlapUntil = t + flapT;
                    g.GlideUntil = g.FlapUntil + 2f + Mathf.Abs(Mathf.Sin(g.Phase * 3.3f + t * 0.05f)) * 3f;
                }
                // A bird climbing faster than 2.5 units/s flaps even during its glide.
                bool flapping = t < g.FlapUntil || step.y > 2.5f;
                // Wingbeat at 3.1 cycles per second; wing runs from -1 to 1.
                float wing = flapping ? Mathf.Sin((t + g.Phase) * 2f * Mathf.PI * 3.1f) : 0f;
                float wingUp = 6f + Mathf.Sin(t * 0.8f + g.Phase) * 3f; // gliding: wings level, a touch drooped
                // Flapping lifts the wing between -18 and 34 degrees; gliding holds it at 3 to 9
                // degrees.
                float wingLift = flapping ? wing * 26f + 8f : wingUp;
                float wingTipBend = flapping ? wing * 14f - 6f : -10f;
                // Opposite signs mirror the roll so both wings rise and fall together.
                g.WingL.localRotation = Quaternion.Euler(0, 0, -wingLift);
                g.WingR.localRotation = Quaternion.Euler(0, 0, wingLift);
                g.OuterL.localRotation = Quaternion.Euler(0, 0, -wingTipBend);
                g.OuterR.localRotation = Quaternion.Euler(0, 0, wingTipBend);

                var flat = new Vector3(step.x, 0, step.z);
                // Heading is only updated for a clear horizontal step; otherwise just the position
                // is set.
                if (flat.sqrMagnitude > 0.01f)
                {
                    var look = Quaternion.LookRotation(flat.normalized);
                    // Yaw rate in degrees per second from the angle between the current forward
                    // and the step; turning left gives a positive bank through the minus sign.
                    float yawRate = Vector3.SignedAngle(g.Root.forward, flat, Vector3.up) / Mathf.Max(dt, 0.001f);
                    // E.g. a yaw rate of 60 gives a target bank of -21 degrees, eased toward at
                    // rate 3 and clamped to ±40.
                    g.Bank = Mathf.Lerp(g.Bank, Mathf.Clamp(-yawRate * 0.35f, -40f, 40f), 1f - Mathf.Exp(-dt * 3f));
                    // Climbing noses up and descending noses down, at 3 degrees per unit/s, capped
                    // at 20.
                    float pitch = Mathf.Clamp(-step.y * 3f, -20f, 20f);
                    g.Root.SetPositionAndRotation(g.Pos, Quaternion.Slerp(g.Root.rotation, look * Quaternion.Euler(pitch, 0, g.Bank), 1f - Mathf.Exp(-dt * 5f)));
                }
                else g.Root.position = g.Pos;
            }

            // a call now and then: see MakeCall.
            if (Time.time > _nextCall && _calls != null)
            {
                // The timer moves on even when no bird is chosen, so the search runs at most once
                // per 5 to 13 s.
                _nextCall = Time.time + Random.Range(5f, 13f);
                var cam = Camera.main;
                if (cam != null && _gulls.Count > 0)
                {
                    // emote from a bird near the camera
                    Gull chosen = null;
                    float best = float.MaxValue;
                    foreach (var g in _gulls)
                    {
                        if (!g.Root.gameObject.activeSelf) continue;
                        // Squared distance is jittered by 0.6 to 1.4, so the nearest bird is
                        // favoured but not always picked.
                        float d2 = (g.Root.position - cam.transform.position).sqrMagnitude * Random.Range(0.6f, 1.4f);
                        if (d2 < best) { best = d2; chosen = g; }
                    }
                    // 260 matches the source's maxDistance, so no call plays from a bird too far
                    // to be heard.
                    if (chosen != null && best < 260f * 260f)
                    {
                        _voice.transform.position = chosen.Root.position;
                        _voice.pitch = Random.Range(0.9f, 1.12f);
                        _voice.PlayOneShot(_calls[Random.Range(0, _calls.Length)]);
                    }
                }
            }
        }

        static Material Mat(Shader sh, Color c)
        {
            var m = new Material(sh);
            // _BaseColor, _Smoothness and _Metallic are property names of the URP Lit shader.
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", 0.25f);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// Long and slim: a tube from tail to head, widest through the body and tapering at both ends,
        /// with a small tail fan behind.
        static Mesh BodyMesh()
        {
            // Ten rings of 8 vertices each give 80 body vertices and 9·8·2 = 144 triangles.
            const int seg = 9, ring = 8;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int s = 0; s <= seg; s++)
            {
                float u = s / (float)seg;                              // 0 = tail, 1 = head
                float z = Mathf.Lerp(-0.55f, 0.55f, u);
                // wide barrel through the body, tapering forward to a neck and at the tail
                float w = Mathf.Sin(Mathf.Pow(u, 0.8f) * Mathf.PI) * 0.13f + (u < 0.15f ? 0.02f : 0);
                for (int r = 0; r < ring; r++)
                {
                    float a = r / (float)ring * Mathf.PI * 2f;
                    // Rings are 15 percent flatter than wide.
                    verts.Add(new Vector3(Mathf.Cos(a) * w, Mathf.Sin(a) * w * 0.85f, z));
                }
            }
            for (int s = 0; s < seg; s++)
                for (int r = 0; r < ring; r++)
                {
                    // a and b are neighbours on ring s, c and d the same two on the next ring; the
                    // modulo wraps the last vertex back to the first.
                    int a = s * ring + r, b = s * ring + (r + 1) % ring, c = a + ring, d = b + ring;
                    tris.AddRange(new[] { a, c, b, b, c, d });
                }
            // tail fan
            int n = verts.Count;
            verts.Add(new Vector3(-0.12f, 0, -0.5f));
            verts.Add(new Vector3(0.12f, 0, -0.5f));
            verts.Add(new Vector3(0, 0.01f, -0.78f));
            // The tail fan is listed with both windings, so it shows from above and below.
            tris.AddRange(new[] { n, n + 2, n + 1, n, n + 1, n + 2 });
            var m = new Mesh { name = "GullBody" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// Flat wing panel: x0..x1 along the wing, chord going from chordRoot to chordTip, double-sided,
        /// with its own up/down normals so it catches the light as it bends.
        static Mesh WingMesh(float x0, float x1, float chordRoot, float chordTip)
        {
            var v = new[]
            {
                new Vector3(x0, 0, 0.12f),
                new Vector3(x1, 0, 0.06f - (chordRoot - chordTip) * 0.2f),
                new Vector3(x1, 0, 0.06f - chordTip - (chordRoot - chordTip) * 0.2f),
                new Vector3(x0, 0, 0.12f - chordRoot),
            };
            var m = new Mesh { name = "GullWing" };
            // The four corners are listed twice: the first four get up normals and the copies down
            // normals.
            m.SetVertices(new List<Vector3>(v) { v[0], v[1], v[2], v[3] });
            // The second pair of triangles reverses the winding over the copied vertices, so the
            // back face renders with its own normals.
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6 }, 0);
            m.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.down, Vector3.down, Vector3.down, Vector3.down });
            m.RecalculateBounds();
            return m;
        }

        // ---------------------------- calls ----------------------------

        /// <summary>A gull call: a harmonic stack sweeping from a high note down to a lower one in each
        /// syllable, with a little noise on top. A few repeats back to back, kyow-kyow.</summary>
        static AudioClip MakeCall(int seed, int repeats)
        {
            const int rate = 22050;
            float dur = 0.26f + seed * 0.03f;     // per syllable, seconds
            float gap = 0.07f;                    // pause between syllables
            // E.g. seed 0 with 2 repeats: 22050 · (2 · 0.33 + 0.10) = 16758 samples, the last 0.1
            // s a silent tail.
            int total = (int)(rate * (repeats * (dur + gap) + 0.10f));
            var d = new float[total];
            var rng = new System.Random(seed * 77 + 5);
            // The phase carries across syllables and is advanced by the instantaneous frequency,
            // so pitch sweeps stay smooth.
            float ph = 0f;
            for (int rep = 0; rep < repeats; rep++)
            {
                int start = (int)(rate * rep * (dur + gap));
                // For seed 0 the first syllable sweeps 1450 to 820 Hz and the second starts 80 Hz
                // lower.
                float f0 = 1450f - rep * 80f + seed * 60f;       // each syllable a touch lower
                float f1 = 820f + seed * 40f;
                int n = (int)(rate * dur);
                for (int i = 0; i < n && start + i < total; i++)
                {
                    float k = i / (rate * dur);
                    // pitch sweeps down, with light vibrato
                    float f = Mathf.Lerp(f0, f1, Mathf.SmoothStep(0, 1, k)) * (1f + 0.04f * Mathf.Sin(k * 90f));
                    ph += 2f * Mathf.PI * f / rate;
                    // The envelope rises and falls over the first 87 percent of the syllable and
                    // is silent after it; later syllables are 15 percent quieter.
                    float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(k * 1.15f)) * (rep == 0 ? 1f : 0.85f);
                    // a harmonic stack
                    float tone = Mathf.Sin(ph) * 0.55f + Mathf.Sin(ph * 2f) * 0.30f + Mathf.Sin(ph * 3f) * 0.18f + Mathf.Sin(ph * 4f) * 0.08f;
                    float atk = ((float)rng.NextDouble() * 2f - 1f) * 0.12f;   // a little noise, scaled by the tone
                    // Noise is multiplied by the tone's magnitude, so it is heard only while the
                    // tone sounds; the final 0.5 scales the mix down.
                    d[start + i] += (tone + atk * Mathf.Abs(tone)) * env * 0.50f;
                }
            }
            // Mono, uncompressed, not streamed.
            var c = AudioClip.Create("GullCall" + seed, total, 1, rate, false);
            c.SetData(d, 0);
            return c;
        }

        sealed class Gull
        {
            /// <summary>
            /// Root is the whole bird; WingL and WingR roll the full wing, OuterL and OuterR bend
            /// only the outer part.
            /// </summary>
            public Transform Root, WingL, WingR, OuterL, OuterR;
            public Vector3 Centre;
            /// <summary>
            /// Centre, Radius, Height, Angle and AngSpeed drive circling birds; FlapUntil and
            /// GlideUntil are Time.time deadlines; Bank is eased degrees.
            /// </summary>
            public float Radius, Height, Angle, AngSpeed, Phase, FlapUntil, GlideUntil, Bank;
            public bool Follower;
            public Vector3 FollowOffset;
            /// <summary>
            /// Pos is the bird's world position; Vel is used only by followers.
            /// </summary>
            public Vector3 Pos, Vel;
        }
    }

    [System.Serializable]
    public sealed class GlitterSpot
    {
        /// <summary>
        /// A spot with an id, a position on the horizontal x, z plane and a one-byte kind.
        /// </summary>
        public int id;
        public float x, z;
        public byte kind;
    }

    [System.Serializable]
    internal sealed class GlitterMsg
    {
        public string op;
        public int id;
        public string label;
        /// <summary>
        /// Starts as an empty list, not null, in a newly constructed message.
        /// </summary>
        public List<GlitterSpot> spots = new List<GlitterSpot>();
    }
}
