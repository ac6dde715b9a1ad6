/*
 * Tracks two picks for one ship. The first is an automatic nearest visible hull within lockRange,
 * recomputed every refreshInterval. The second is a manual pick that lasts until that hull sinks
 * or its LifeId changes. Current narrows the manual pick to what fog shows within 200 units, while
 * Selected ignores both limits. Picks of other player ships are also remembered as Friend.
 */
using System.Collections.Generic;
using UnityEngine;
using SeeFight3D.CameraFx;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Net.Profiles;
using SeeFight3D.Ships;
namespace SeeFight3D.Combat
{
    public sealed class ShipTargeting : MonoBehaviour
    {
        [SerializeField] private float lockRange = 90f;
        [SerializeField] private float refreshInterval = 0.25f;
        private float _timer;
        private ShipHullHealth _target;
        private ShipHullHealth _manual;
        /// <summary>
        /// LifeId at pick time; a different LifeId later makes Live fail, so a respawned hull is
        /// not kept.
        /// </summary>
        private uint _manualLife;
        private static bool Live(ShipHullHealth h, uint life)
            => h != null && !h.IsSunk && h.LifeId == life;
        private uint _friendLife;
        private ShipHullHealth _friend;
        public ShipHullHealth Current
        {
            get
            {
                if (!Live(_manual, _manualLife)) return null;
                if (!World.FogOfWar.CanSee(_manual)) return null;
                // 40000 is 200 squared.
                if ((_manual.transform.position - transform.position).sqrMagnitude >= 40000f)
                    return null;
                return _manual;
            }
        }
        /// <summary>
        /// Read between refreshes this can be up to one interval old; the sunk check runs again on
        /// each read.
        /// </summary>
        public ShipHullHealth Nearest => _target != null && !_target.IsSunk ? _target : null;
        // The manual pick, whether or not it is currently visible.
        public ShipHullHealth Selected => Live(_manual, _manualLife) ? _manual : null;
        // The other player ship most recently picked.
        public ShipHullHealth Friend => Live(_friend, _friendLife) ? _friend : null;
        public void SetManual(ShipHullHealth h)
        {
            var self = GetComponent<ShipHullHealth>();
            // A PvP-blocked pick leaves the manual target unchanged. Only a player ship is noted
            // as Friend, and when FX are available a label floats 8 units above it.
            if (h != null && h.PvpBlockedFrom(self))
            {
                if (h.IsPlayerShip && h != self)
                {
                    _friend = h;
                    _friendLife = h.LifeId;
                }
                if (NavalFx.Available)
                    CombatFxPool.Ensure().SpawnLabel(h.transform.position + Vector3.up * 8f,
                        h.IsPlayerShip ? "Fellow captain" : "PvE waters",
                        new Color(0.6f, 0.95f, 1f), 1f);
                return;
            }
            if (h != null && h.IsPlayerShip && h != self)
            {
                _friend = h;
                _friendLife = h.LifeId;
            }
            _manual = h;
            // Null clears the pick with life 0.
            _manualLife = h != null ? h.LifeId : 0u;
        }
        public void ClearManual()
        {
            _manual = null;
            _friend = null;
        }
        // Cycles through visible hostiles within fog range, nearest first.
        public ShipHullHealth CycleHostile()
        {
            var all = new List<ShipHullHealth>();
            var me = transform.position;
            float over = SeeFight3D.World.FogOfWar.Range;
            foreach (var h in Object.FindObjectsByType<ShipHullHealth>())
            {
                if (h == null || h.gameObject == gameObject || h.IsSunk) continue;
                if (h.IsPlayerShip || !World.FogOfWar.CanSee(h)) continue;
                if (h.name.StartsWith("Npc_Merchant")) continue;
                if ((h.transform.position - me).sqrMagnitude > over * over) continue;
                all.Add(h);
            }
            if (all.Count == 0) return null;
            all.Sort((a, b) =>
            {
                float da = (a.transform.position - me).sqrMagnitude;
                float db = (b.transform.position - me).sqrMagnitude;
                return da.CompareTo(db);
            });
            // No selection, or one not in the list, gives -1, so the nearest comes first. With
            // three hostiles and the third selected, (2 + 1) % 3 wraps back to the nearest.
            int width = Selected != null ? all.IndexOf(Selected) : -1;
            var target = all[(width + 1) % all.Count];
            // SetManual can refuse a blocked hull, and that hull is still returned.
            SetManual(target);
            return target;
        }
        private void Update()
        {
            // Dead picks are dropped every frame, ahead of the timer.
            if (_manual != null && !Live(_manual, _manualLife)) _manual = null;
            if (_friend != null && !Live(_friend, _friendLife)) _friend = null;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = refreshInterval;
            Refresh();
        }
        public void Refresh()
        {
            ShipHullHealth best = null;
            // Starting at lockRange excludes anything at or beyond it. Refresh has no side filter,
            // so player ships can become Nearest.
            float bestDist = lockRange;
            var all = Object.FindObjectsByType<ShipHullHealth>();
            var me = transform.position;
            foreach (var health in all)
            {
                if (health == null || health.gameObject == gameObject || health.IsSunk) continue;
                // Fog hides targets: never retarget onto something unseen.
                if (!World.FogOfWar.CanSee(health)) continue;
                float d = Vector3.Distance(me, health.transform.position);
                if (d >= bestDist) continue;
                bestDist = d;
                best = health;
            }
            _target = best;
        }
    }
}
