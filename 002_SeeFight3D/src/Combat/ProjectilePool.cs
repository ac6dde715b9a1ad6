/*
 * Keeps a single persistent pool of cannonball spheres with smoke trails and fires them when the
 * prefab naval effects aren't available. Ensure creates the pool once, builds the shared materials
 * and pre-makes 16 inactive balls. Fire and FireAt hand off to NavalFx when they can; otherwise
 * FireInternal takes a ball from the queue, or makes a new one if it is empty, and plays the
 * muzzle flash and shot sound. It then launches the ball along an arc. The impact callback plays
 * the hit effects, shows any damage text, then deactivates the ball and puts it back in the queue.
 */
namespace SeeFight3D.Combat
{
    using SeeFight3D.Balance;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Pooled cannonball renderers, created on first use.</summary>
    public sealed class ProjectilePool : MonoBehaviour
    {
        private static ProjectilePool _instance;
        /// <summary>
        /// Holds inactive balls only: FireInternal dequeues one per shot and the impact callback
        /// enqueues it again.
        /// </summary>
        private readonly Queue<CannonProjectile> _pool = new Queue<CannonProjectile>();
        private Material _mat;
        private Material _trailMat;

        public static ProjectilePool Ensure()
        {
            // Unity's overloaded null check also treats a destroyed pool as null, so a fresh one
            // is built in that case.
            if (_instance != null) return _instance;
            var go = new GameObject("ProjectilePool");
            // The pooled balls are parented to this object, so keeping it across scene loads keeps
            // them too.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ProjectilePool>();
            _instance.Warm(16);
            return _instance;
        }

        private void Warm(int count)
        {
            // Must run before MakeOne, since every ball shares _mat and _trailMat by reference.
            RebuildMaterials();
            for (int i = 0; i < count; i++) _pool.Enqueue(MakeOne());
        }

        private void RebuildMaterials()
        {
            GameBalanceSettings balance = GameBalanceManager.Settings;
            _mat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            // Both colour properties are set because the URP Lit shader reads _BaseColor and the
            // Standard fallback reads _Color.
            if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", balance.cannonballColor);
            if (_mat.HasProperty("_Color")) _mat.SetColor("_Color", balance.cannonballColor);
            _mat.color = balance.cannonballColor;
            if (_mat.HasProperty("_Metallic")) _mat.SetFloat("_Metallic", 0.55f);
            if (_mat.HasProperty("_Smoothness")) _mat.SetFloat("_Smoothness", 0.35f);
            // Smoke: a grey wash that fades out over its length, soft-edged quad look.
            _trailMat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"));
            _trailMat.color = Color.white;
        }

        private CannonProjectile MakeOne()
        {
            GameBalanceSettings balance = GameBalanceManager.Settings;
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Cannonball";
            // The ball is visual only; hits are resolved by the Launch callback, not by physics.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.localScale = Vector3.one * balance.cannonballScale;
            var renderer = go.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = _mat;
            var trail = go.AddComponent<TrailRenderer>();
            trail.time = Mathf.Max(0.45f, balance.trailTime);
            trail.startWidth = Mathf.Max(0.35f, balance.trailStartWidth);
            trail.endWidth = 0.04f;
            trail.material = _trailMat;
            trail.startColor = new Color(0.45f, 0.45f, 0.45f, 0.65f);
            trail.endColor = new Color(0.6f, 0.6f, 0.6f, 0.0f);
            trail.minVertexDistance = 0.15f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var proj = go.AddComponent<CannonProjectile>();
            // Stays hidden until FireInternal activates it for a shot.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            return proj;
        }

        /// <summary>Fire at a fixed point. `impactFx` false = silent shot.</summary>
        public void Fire(Vector3 from, Vector3 to, float speedMetersPerSecond = -1f, bool impactFx = true,
            Transform firer = null)
        {
            // Prefab renderer when available.
            if (Fx.NavalFx.Available)
            {
                // This path bypasses the pool entirely and ignores impactFx.
                Fx.NavalFx.Ensure().FireAtPoint(from, to, firer, speedMetersPerSecond);
                return;
            }
            FireInternal(from, to, null, speedMetersPerSecond, impactFx, null, 0f, 3.5f, firer);
        }

        public void FireAt(Vector3 from, Transform target, float fallbackHeight, float speedMetersPerSecond = -1f,
            bool impactFx = true, float dealtDamage = 0f, Transform firer = null)
        {
            // A missing target produces no shot, no sound and no effects.
            if (target == null) return;
            // Prefab renderer: a broadside from the firer.
            if (firer != null && Fx.NavalFx.Available)
            {
                Fx.NavalFx.Ensure().FireBroadside(firer, target, dealtDamage, impactFx,
                    speedMetersPerSecond, null);
                return;
            }
            // Reached when there is no firer or no NavalFx; the ball aims at the located hit point
            // and then follows the target in flight.
            Vector3 to = ShipHitLocator.GetHitPoint(target, from, fallbackHeight);
            FireInternal(from, to, target, speedMetersPerSecond, impactFx, target, dealtDamage, fallbackHeight, firer);
        }

        private void FireInternal(Vector3 from, Vector3 to, Transform follow, float speedMetersPerSecond,
            bool impactFx, Transform damageFollow, float dealtDamage, float fallbackHeight = 3.5f,
            Transform firer = null)
        {
            GameBalanceSettings balance = GameBalanceManager.Settings;
            // The default of -1, or any non-positive speed, falls back to the balance setting.
            if (speedMetersPerSecond <= 0f) speedMetersPerSecond = balance.playerProjectileSpeed;
            float distance = Vector3.Distance(from, to);
            // With speed 30, a 60 m shot takes 2 s and a 10 m shot takes 0.33 s, clamped up to
            // 0.45 s. A speed below 8 counts as 8, so a 100 m shot at speed 5 gives 12.5 s,
            // clamped to 2.8 s.
            float duration = Mathf.Clamp(distance / Mathf.Max(8f, speedMetersPerSecond), 0.45f, 2.8f);

            // The pool grows when empty and never shrinks.
            CannonProjectile proj = _pool.Count > 0 ? _pool.Dequeue() : MakeOne();
            proj.gameObject.SetActive(true);
            // Scale and trail are reapplied so balance changes made since the ball was created
            // take effect.
            proj.transform.localScale = Vector3.one * balance.cannonballScale;
            var trail = proj.GetComponent<TrailRenderer>();
            if (trail != null)
            {
                // Without this, the trail would streak from the last impact point to the new
                // muzzle.
                trail.Clear();
                trail.time = Mathf.Max(0.45f, balance.trailTime);
                trail.startWidth = Mathf.Max(0.35f, balance.trailStartWidth);
                trail.startColor = new Color(0.45f, 0.45f, 0.45f, 0.65f);
                trail.endColor = new Color(0.6f, 0.6f, 0.6f, 0.0f);
            }

            // Muzzle blast at the barrel and report — every shot, even to nowhere.
            CannonMuzzleFx.Ensure().Spawn(from, to - from, 1.15f, firer);
            CombatAudio.Ensure().PlayShot();

            // The arc height scales with distance. With a factor of 0.05, a 100 m shot peaks 5 m
            // up; the result always stays within 1.2 to 10.
            float arc = Mathf.Clamp(distance * balance.projectileArcFactor, 1.2f, 10f);
            proj.Launch(from, to, duration, arc, hitPos =>
            {
                if (impactFx)
                {
                    CombatAudio.Ensure().PlayImpact();
                    CannonSplashFx.Ensure().Spawn(hitPos, 1.15f);
                    CombatFxPool.Ensure().SpawnSpark(hitPos, 0.9f, 0.22f);
                }
                // Damage text appears only for damage above 0.01, so silent shots with no damage
                // show nothing.
                if (dealtDamage > 0.01f)
                    CombatFxPool.Ensure().SpawnDamageText(hitPos, dealtDamage, 0.95f, damageFollow, from);
                // This callback is the only place a fired ball returns to the pool.
                proj.gameObject.SetActive(false);
                _pool.Enqueue(proj);
            }, follow, fallbackHeight);
        }
    }
}
