using UnityEngine;

namespace SeeFight3D.Combat.Fx
{
    /// <summary>
    /// Layered one-burst fire from the pack's prefabs (Resources/FxFire), in three sizes,
    /// with or without smoke.
    /// </summary>
    public static class PackFire
    {
        public enum Size { Small, Medium, Big }

        /// <summary>Instantiate one layered burst under <paramref name="parent"/>. Returns the
        /// instance (caller owns the lifetime); null if the prefab is unavailable.</summary>
        public static GameObject Spawn(Size size, Transform parent, Vector3 localPos,
                                       float scale, bool withSmoke = true, bool loop = false)
        {
            if (Application.isBatchMode) return null;
            // The prefab path is built from the enum name, for example
            // FxFire/VFX_Fire_01_Big_Smoke, so renaming an enum member breaks the load.
            var prefab = Resources.Load<GameObject>($"FxFire/VFX_Fire_01_{size}{(withSmoke ? "_Smoke" : "")}");
            if (prefab == null) return null;
            var inst = Object.Instantiate(prefab, parent, false);
            inst.name = "PackFire_" + size;
            inst.transform.localPosition = localPos;
            inst.transform.localRotation = Quaternion.identity;
            // `scale` is a WORLD size; undo the parent's own scale so a scaled parent
            // gets neither an oversized nor a tiny burst.
            Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
            // The 0.001 floor keeps a zero-scale parent from causing a division by zero.
            inst.transform.localScale = new Vector3(scale / Mathf.Max(0.001f, ps.x),
                                                    scale / Mathf.Max(0.001f, ps.y),
                                                    scale / Mathf.Max(0.001f, ps.z));

            foreach (var particles in inst.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Scale the particles with the hierarchy.
                var main = particles.main;
                // Without Hierarchy mode the particles would ignore the transform scale set above.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                if (loop) main.loop = true; // the burst repeats, so the fire keeps burning
                // The pack's heat-haze layers read as a white panel; switch them off.
                var r = particles.GetComponent<ParticleSystemRenderer>();
                if (r != null && r.sharedMaterial != null && r.sharedMaterial.name.Contains("Heat_Haze"))
                    particles.gameObject.SetActive(false);
            }
            // The pack's fire loops play at full volume; make them quieter, fully 3D and
            // rolling off linearly between 6 m and 70 m.
            foreach (var src in inst.GetComponentsInChildren<AudioSource>(true))
            {
                // Volume is multiplied, not set, so each source's own balance in the prefab is
                // kept.
                src.volume *= 0.35f;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 6f;
                src.maxDistance = 70f;
            }
            return inst;
        }
    }
}
