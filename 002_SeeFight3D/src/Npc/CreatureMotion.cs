/*
 * Animates a generated creature each frame by rotating and offsetting named child transforms
 * around their rest pose. Awake scans all descendants once and turns those whose names match known
 * patterns into Part entries, each with a motion kind, phase and side. LateUpdate rebuilds every
 * part's local pose from sine waves of Time.time plus a per-instance seed. It adds the Strike
 * curve to the neck, claws and wings. Attack starts a strike from other code, and LastAttack
 * exposes its start time to observers such as the fight probe.
 */
using System.Collections.Generic;

using UnityEngine;

namespace SeeFight3D.Npc
{
    /// <summary>
    /// Attached to a generated creature's visual root: finds its parts by name and gives each a looping
    /// motion — humps bob, the neck sways, tails swish, legs paddle in alternation, claws and eye-stalks
    /// turn, wings beat — with a strike layered on the neck, claws and wings.
    /// </summary>
    public sealed class CreatureMotion : MonoBehaviour
    {
        enum Kind { Bob, Sway, Paddle, Claw, Wing, Swish, Stalks }

        sealed class Part
        {
            public Transform t;
            public Kind kind;
            /// <summary>
            /// Rest pose captured in Awake. Each frame's pose is built from it, so motion never
            /// accumulates.
            /// </summary>
            public Vector3 basePos;
            public Quaternion baseRot;
            /// <summary>
            /// Radians added inside the sine, staggering parts of the same kind.
            /// </summary>
            public float phase;
            /// <summary>
            /// Either +1 or -1. It mirrors paddle and wing angles and selects the claw phase.
            /// </summary>
            public float side;
        }

        readonly List<Part> _parts = new List<Part>();
        /// <summary>
        /// A random 0–10 s time offset, so creatures spawned together do not move in step.
        /// </summary>
        float _seed;
        Transform _root;
        /// <summary>
        /// Starting 10 s in the past makes Strike return 0 from the first frame.
        /// </summary>
        float _attack = -10f; // time of the last strike
        public float LastAttack => _attack;

        /// Starts a strike on the creature under npc. Returns false when there is nothing to strike.
        public static bool Attack(Transform npc)
        {
            // Searches npc and its children, so this works when the motion sits on a visual child
            // of the NPC. The first component found is used.
            var motion = npc != null ? npc.GetComponentInChildren<CreatureMotion>() : null;
            if (motion == null) return false;
            motion._attack = Time.time;
            return true;
        }

        /// <summary>
        /// Returns a weight over 1.1 s. It ramps from 0 to -0.4 by 0.25 s, rises to 1 by 0.4 s,
        /// then eases back to 0 by 1.1 s. For example, at e = 0.75 it is Lerp(1, 0, 0.5) = 0.5.
        /// Outside that window it is 0.
        /// </summary>
        float Strike()
        {
            // ~1.1 s: a wind-up, then a lunge that settles.
            float e = Time.time - _attack;
            if (e < 0f || e > 1.1f) return 0f;
            if (e < 0.25f) return -0.4f * (e / 0.25f);
            if (e < 0.4f) return Mathf.Lerp(-0.4f, 1f, (e - 0.25f) / 0.15f);
            return Mathf.Lerp(1f, 0f, (e - 0.4f) / 0.7f);
        }

        void Awake()
        {
            _seed = Random.value * 10f;
            _root = transform;
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                Kind? k = null;
                float phase = 0f;
                // For legs, side is -1 when "_L" appears after "_Leg_". Phase is the final digit
                // times 0.9, plus π on the left, so opposite legs alternate. For example, a name
                // such as Clawmaw_Leg_L2 gets 1.8 + π. Left claws start at phase 0 and right claws
                // at 1.7.
                float side = 1f;
                // The hump number is read from the last character. For example, Reefcoil_Hump3
                // gets phase 3.45, so the humps bob as a travelling wave. Fin children are left
                // out.
                if (n.StartsWith("Reefcoil_Hump") && !n.EndsWith("_Fin")) { k = Kind.Bob; phase = (n[n.Length - 1] - '0') * 1.15f; }
                else if (n == "Reefcoil_Neck") k = Kind.Sway;
                else if (n == "Reefcoil_Tail" || n == "Duskwing_Tail") k = Kind.Swish;
                else if (n.StartsWith("Clawmaw_Leg_") || n.StartsWith("Clawling_Leg_")) { k = Kind.Paddle; side = n.IndexOf("_L", n.IndexOf("_Leg_") + 4) >= 0 ? -1f : 1f; phase = (n[n.Length - 1] - '0') * 0.9f + (side < 0 ? Mathf.PI : 0f); }
                else if (n.StartsWith("Clawmaw_Claw_") || n.StartsWith("Clawling_Claw_")) { k = Kind.Claw; side = n.EndsWith("_L") ? -1f : 1f; phase = side < 0f ? 0f : 1.7f; }
                else if (n == "Clawmaw_EyeStalks" || n == "Clawling_EyeStalks") k = Kind.Stalks;
                else if (n.StartsWith("Duskwing_Wing_")) { k = Kind.Wing; side = n.EndsWith("_L") ? -1f : 1f; }
                // Only recognised names become parts. All other transforms are never touched.
                if (k.HasValue) _parts.Add(new Part
                {
                    t = t, kind = k.Value, basePos = t.localPosition, baseRot = t.localRotation,
                    phase = phase, side = side,
                });
            }
        }

        void LateUpdate()
        {
            // If the setting is turned off after animating, parts keep the pose from the last
            // frame instead of returning to rest.
            if (!UI.Settings.GameSettings.CreatureAnimation) return; // transform untouched
            float t = Time.time + _seed;
            float strike = Strike();
            // The creature's own axes.
            var fwd = _root.forward;
            var right = _root.right;
            var hu = _root.up;
            foreach (var p in _parts)
            {
                if (p.t == null) continue;
                switch (p.kind)
                {
                    case Kind.Bob:
                        // Moves along the creature's up axis, converted into the parent's space,
                        // by up to 0.55 units, plus a ±4° roll about forward.
                        p.t.localPosition = p.basePos + p.t.parent.InverseTransformDirection(hu)
                            * (Mathf.Sin(t * 1.25f + p.phase) * 0.55f);
                        p.t.localRotation = Around(p, fwd, Mathf.Sin(t * 0.9f + p.phase) * 4f);
                        break;
                    case Kind.Sway:
                        // A ±9° yaw about up, then a pitch about right that carries the strike.
                        // The strike is scaled 45° per unit in the wind-up and 38° in the lunge,
                        // so -0.4 tilts 18°.
                        p.t.localRotation = Quaternion.AngleAxis(Mathf.Sin(t * 0.7f) * 9f, p.t.parent.InverseTransformDirection(hu))
                            * Around(p, right, Mathf.Sin(t * 1.1f) * 3f + (strike < 0f ? strike * 45f : strike * 38f));
                        break;
                    case Kind.Swish:
                        p.t.localRotation = Around(p, hu, Mathf.Sin(t * 1.6f) * 14f);
                        break;
                    case Kind.Paddle:
                        // Around already includes baseRot, so the Inverse(baseRot) in the middle
                        // applies the rest pose only once. It combines a side-mirrored ±9° roll
                        // with a ±7° yaw that runs 1.2 rad ahead.
                        p.t.localRotation = Around(p, fwd, Mathf.Sin(t * 2.2f + p.phase) * 9f * p.side)
                            * Quaternion.Inverse(p.baseRot) * Around(p, hu, Mathf.Sin(t * 2.2f + p.phase + 1.2f) * 7f);
                        break;
                    case Kind.Claw:
                    {
                        // The wind-up is scaled at 150° per unit, up to 60°, while the lunge is
                        // scaled at only 28° per unit.
                        float a = Mathf.Sin(t * 0.8f + p.phase) * 6f + (strike < 0f ? strike * 150f : strike * 28f);
                        p.t.localRotation = Around(p, right, a);
                        break;
                    }
                    case Kind.Stalks:
                        p.t.localRotation = Around(p, hu, Mathf.Sin(t * 1.4f) * 12f);
                        break;
                    case Kind.Wing:
                    {
                        // Wings beat ±24° around a 6° bias, plus 18° at the strike peak. Side
                        // mirrors the angle for the left wing.
                        float a = Mathf.Sin(t * 1.5f) * 24f + 6f + strike * 18f;
                        p.t.localRotation = Around(p, fwd, a * p.side);
                        break;
                    }
                }
            }
        }

        Quaternion Around(Part p, Vector3 worldAxis, float deg)
        {
            // Expresses the world axis in the parent's space so it composes with the local rest
            // rotation. A part with no parent uses the world axis as it is.
            var local = p.t.parent != null ? p.t.parent.InverseTransformDirection(worldAxis) : worldAxis;
            return Quaternion.AngleAxis(deg, local) * p.baseRot;
        }
    }
}
