/*
 * Computes where a shot lands on a ship by estimating its deck footprint from renderer bounds.
 * GetHitPoint asks TryGetDeckBounds for a world-space box joined from the largest eligible
 * renderers. From that box it takes clamped half-length, half-beam and a height near the deck top.
 * It then places the point astern of the origin along the flattened forward axis, nudged toward
 * the shooter's side; with no usable renderers it keeps fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// Works out where shots land on the *visible* hull of a ship, using its rendered deck meshes
    /// rather than the origin transform alone.
    /// </summary>
    public static class ShipHitLocator
    {
        /// <param name="fallbackHeight">Height above the ship origin used when no deck meshes are found.</param>
        public static Vector3 GetHitPoint(Transform ship, Vector3? from = null, float fallbackHeight = 3.5f)
        {
            // A null ship gives a point measured from the world origin, not from any ship.
            if (ship == null)
                return Vector3.up * fallbackHeight;

            var fwd = Flat(ship.forward);
            var side = Flat(ship.right);
            var length = 9f;
            var beam = 3.2f;
            var impactY = ship.position.y + fallbackHeight;

            if (TryGetDeckBounds(ship, out var deck))
            {
                // Extents are half-sizes, so a 20 by 6 deck gives length 10 and beam 3, each
                // within its clamp range.
                length = Mathf.Clamp(Mathf.Max(deck.extents.x, deck.extents.z), 6f, 16f);
                beam = Mathf.Clamp(Mathf.Min(deck.extents.x, deck.extents.z), 2.2f, 7f);
                // The impact sits 78% of the way up the joined box; with min 0 and max 5 that is
                // 3.9.
                impactY = Mathf.Lerp(deck.min.y, deck.max.y, 0.78f);
            }

            // Steps astern by half of length, so length 10 puts the point 5 units behind the
            // origin.
            var point = ship.position - fwd * (length * 0.5f);
            point.y = impactY;

            if (from.HasValue)
            {
                // The sign of the dot product picks the side facing the shooter; a shooter exactly
                // abeam of the origin gives zero, which counts as the right side.
                var incomingSide = Vector3.Dot(from.Value - ship.position, side) >= 0f ? 1f : -1f;
                point += side * incomingSide * (beam * 0.28f);
                point.y = impactY;
            }

            return point;
        }

        /// <summary>
        /// Bounds of the mounted hull; same as <see cref="TryGetDeckBounds"/>.
        /// </summary>
        public static bool TryGetHullBounds(Transform ship, out Bounds bounds)
            => TryGetDeckBounds(ship, out bounds);

        /// <summary>
        /// Union of the largest mounted deck meshes only (filters masts, spars, sails, etc.).
        /// </summary>
        public static bool TryGetDeckBounds(Transform ship, out Bounds bounds)
        {
            bounds = default;
            var candidates = new List<(float volume, Bounds box)>(16);

            foreach (var r in ship.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || r is SpriteRenderer)
                    continue;

                var name = r.gameObject.name.ToLowerInvariant();
                // Plain substring matches, so any name merely containing "rig" or "fx" is also
                // skipped.
                if (name.Contains("sail") || name.Contains("flag") || name.Contains("wake") ||
                    name.Contains("foam") || name.Contains("fx") || name.Contains("smoke") ||
                    name.Contains("crew") || name.Contains("bucanero") || name.Contains("spark") ||
                    name.Contains("mast") || name.Contains("yard") || name.Contains("spar") ||
                    name.Contains("rig") || name.Contains("rope") || name.Contains("pennant"))
                    continue;

                var b = r.bounds;
                var volume = b.size.x * b.size.y * b.size.z;
                if (volume < 6f)
                    continue;

                // Despite the names, both values span all three axes, height included.
                var maxHorizontal = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                var minHorizontal = Mathf.Min(b.size.x, Mathf.Min(b.size.y, b.size.z));
                // Drops tall, narrow parts whose height exceeds 10 but whose footprint stays under
                // 3.5.
                if (b.size.y > 10f && Mathf.Max(b.size.x, b.size.z) < 3.5f)
                    continue;
                // Drops long, thin parts such as a 15 by 1 by 1 box.
                if (maxHorizontal > 14f && minHorizontal < 1.1f)
                    continue;

                candidates.Add((volume, b));
            }

            if (candidates.Count == 0)
                return false;

            // Sorted largest volume first, so the union covers at most the five biggest parts.
            candidates.Sort((a, b) => b.volume.CompareTo(a.volume));
            var take = Mathf.Min(5, candidates.Count);
            bounds = candidates[0].box;
            for (var i = 1; i < take; i++)
                bounds.Encapsulate(candidates[i].box);
            return true;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A near-vertical input has no usable horizontal part, so world forward is used
            // instead.
            if (v.sqrMagnitude < 0.0001f)
                return Vector3.forward;
            return v.normalized;
        }
    }
}
