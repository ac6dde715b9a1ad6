/*
 * Keeps a looping particle aura on the ship for each effect family with an active buff, and plays
 * a short cast effect when a buff newly switches on. Start caches the loadout and hull components
 * and sizes a per-item flag array to the catalog, or disables the component if there is no loadout
 * or ItemFx is unavailable. Update polls at most every quarter second. It first gathers the active
 * families from each item's buff state, then starts or stops each family's emitter, building one
 * on first need and reusing it afterwards. A sunk hull counts every buff as off.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Persistent atmosphere on the local ship while one of its buffs is up: a
    /// slow ribbon of sparks for the damage buff, motes for defence, dust-rings
    /// for speed, sun-glints for the wisdom buff, and so on. Polls the loadout
    /// a few times a second so it doesn't need a hook into every grant path.
    /// </summary>
    public sealed class ItemAuras : MonoBehaviour
    {
        readonly Dictionary<ItemFx.Family, ParticleSystem> _auras = new Dictionary<ItemFx.Family, ParticleSystem>();
        ShipLoadout _lo;
        ShipHullHealth _hull;
        bool[] _was;
        float _next;

        void Start()
        {
            _lo = GetComponent<ShipLoadout>();
            _hull = GetComponent<ShipHullHealth>();
            if (_lo == null || !ItemFx.Available) { enabled = false; return; }
            // _was is indexed by catalog id, so FamilyOf and BuffActive are called with every id
            // from 0 to Length-1.
            _was = new bool[LoadoutCatalog.All.Length];
        }

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            bool sunk = _hull != null && _hull.IsSunk;

            HashSet<ItemFx.Family> active = new HashSet<ItemFx.Family>();
            for (int id = 0; id < LoadoutCatalog.All.Length; id++)
            {
                ItemFx.Family fam = ItemFx.FamilyOf(id);
                if (fam == ItemFx.Family.None) continue;
                bool on = !sunk && _lo.BuffActive(id);
                // _was starts all false, so the first poll would treat every buff already up as a
                // fresh grant; the 3 s guard skips those puffs after a level load.
                if (on && !_was[id] && Time.timeSinceLevelLoad > 3f)
                    ItemFx.Ensure().Cast(transform, id);   // A fresh grant: a little puff.
                _was[id] = on;
                if (on) active.Add(fam);
            }
            foreach (ItemFx.Family f in System.Enum.GetValues(typeof(ItemFx.Family)))
            {
                // Time-family buffs get only the cast puff from the loop above, never a looping
                // aura.
                if (f == ItemFx.Family.None || f == ItemFx.Family.Time) continue;
                bool on = active.Contains(f);
                // An emitter is built only the first time its family turns on, and is then kept in
                // _auras and toggled on later polls.
                if (on && !_auras.ContainsKey(f)) _auras[f] = BuildAura(f);
                // A destroyed emitter compares equal to null, stays in the dictionary and is
                // skipped from then on rather than rebuilt.
                if (!_auras.TryGetValue(f, out ParticleSystem ps) || ps == null) continue;
                // Stopping only halts emission, so particles already alive finish their lifetime
                // instead of vanishing at once.
                if (on && !ps.isPlaying) ps.Play();
                else if (!on && ps.isPlaying) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        ParticleSystem BuildAura(ItemFx.Family f)
        {
            ItemFx fx = ItemFx.Ensure();
            string tex = f switch
            {
                ItemFx.Family.Damage => "fx_ember",
                ItemFx.Family.Defence => "fx_star",
                ItemFx.Family.Speed => "fx_wind",
                ItemFx.Family.Mending => "fx_heal",
                ItemFx.Family.Banner => "fx_star",
                _ => "fx_star",
            };
            bool add = f != ItemFx.Family.Speed;
            Color tint = f switch
            {
                ItemFx.Family.Damage => new Color(1f, 0.50f, 0.20f),
                ItemFx.Family.Defence => new Color(1f, 0.72f, 0.38f),
                ItemFx.Family.Speed => new Color(0.92f, 1f, 1f, 0.7f),
                ItemFx.Family.Wisdom => new Color(1f, 0.85f, 0.4f),
                ItemFx.Family.Mending => new Color(0.65f, 1f, 0.5f),
                _ => new Color(0.6f, 0.75f, 1f),
            };
            ParticleSystem ps = FxBuilder.Make(transform, "Aura_" + f, fx.Mat(tex, add), true);
            // Above the mast's middle, otherwise down in the hull and hidden.
            ps.transform.localPosition = Vector3.up * (f == ItemFx.Family.Speed ? 9f : 3f);
            var main = ps.main;
            // At 7 particles per second and up to 2 s of lifetime, about 14 are alive at once;
            // Speed at 5 per second gives about 10, both well under the 60 cap.
            main.loop = true; main.duration = 1f; main.maxParticles = 60;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
            main.startSize = f == ItemFx.Family.Speed
                ? new ParticleSystem.MinMaxCurve(3.0f, 5.0f)
                : new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            main.startColor = tint;
            var em = ps.emission;
            em.rateOverTime = f == ItemFx.Family.Speed ? 5f : 7f;
            FxBuilder.Shape(ps, ParticleSystemShapeType.Sphere, 25f,
                f == ItemFx.Family.Speed ? 8f : 7f);
            if (f == ItemFx.Family.Speed)
            {
                // Sideways dust-rings and a breeze — speed reads as wind.
                var vol = ps.velocityOverLifetime; vol.enabled = true;
                vol.space = ParticleSystemSimulationSpace.Local;
                // The -14 drift is applied in the ship's local space, so it stays along the ship's
                // own z axis as the ship turns.
                vol.z = new ParticleSystem.MinMaxCurve(-14f);
                FxBuilder.Stretch(ps, 0.05f, 1.4f);
            }
            else FxBuilder.Gravity(ps, -0.25f);
            FxBuilder.FadeOut(ps, tint, new Color(tint.r, tint.g, tint.b, 0f), 0.2f);
            return ps;
        }
    }
}
