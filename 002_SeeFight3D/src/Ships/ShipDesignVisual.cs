using SeeFight3D.Combat;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Net;
using SeeFight3D.Net.Profiles;
using UnityEngine;

namespace SeeFight3D.Ships
{
    /// <summary>
    /// Shows the elite design behind <see cref="CaptainProfile.Design"/> instead of the
    /// built-in Visual_Elite pair. Presentation only: the hull mass, the cannon points and
    /// everything that moves the ship live on the root and never change, so a design can swap
    /// its whole body without the shield, chase or cannons noticing.
    /// </summary>
    public sealed class ShipDesignVisual : MonoBehaviour
    {
        private CaptainProfile _cp;
        private string _shown;
        private Transform _builtIn;
        private GameObject _current;

        private void Start()
        {
            if (Application.isBatchMode) { enabled = false; return; }

            _cp = GetComponent<CaptainProfile>();
            foreach (Transform child in transform)
            {
                if (child.name.StartsWith("Visual_Elite")) { _builtIn = child; break; }
            }

            if (_cp == null)
            {
                enabled = false;
            }
        }

        private void Update()
        {
            // An empty design falls back to "elite_1", so the model is applied at least once.
            var id = _cp.Design;
            if (string.IsNullOrEmpty(id)) id = "elite_1";
            if (id == _shown) return;
            // Only a change after the first applied design counts as a celebration.
            Apply(id, _shown != null);
        }

        public void Apply(string id, bool celebrate)
        {
            _shown = id;

            // Drop the previous design's model before the next one goes in.
            if (_current != null)
            {
                Destroy(_current);
                _current = null;
            }

            // A design whose model is missing falls back to the built-in Elite rather than
            // leaving the ship with no picture at all.
            bool fallback = false;
            var prefab = GameContent.Load<GameObject>(DesignCatalog.Get(id).Visual);
            if (prefab == null)
            {
                Debug.LogWarning("[SeeFight3D] Design visual missing for " + id + "; keeping the built-in Elite");
                fallback = true;
            }

            // The built-in model shows only when the design prefab fails to load, so two models
            // never show at once.
            if (_builtIn != null) _builtIn.gameObject.SetActive(fallback);
            if (!fallback)
            {
                _current = Instantiate(prefab, transform, false);
                _current.name = "Visual_Design_" + id;
            }
            // The model swap can move gun port positions, so cached ports for this ship are
            // dropped.
            GunPorts.Invalidate(transform);

            // Some designs carry an effect of their own; add or drop it to match.
            var ghost = GetComponent<SeeFight3D.Combat.Fx.GhostShipFx>();
            bool wantGhost = id == "admin_wraith";
            if (wantGhost && ghost == null && !Application.isBatchMode) gameObject.AddComponent<SeeFight3D.Combat.Fx.GhostShipFx>();
            else if (!wantGhost && ghost != null) Destroy(ghost);

            var frost = GetComponent<SeeFight3D.Combat.Fx.FrostAuraFx>();
            bool wantFrost = id == "admin_frostbyte";
            if (wantFrost && frost == null && !Application.isBatchMode) gameObject.AddComponent<SeeFight3D.Combat.Fx.FrostAuraFx>();
            else if (!wantFrost && frost != null) Destroy(frost);

            var dust = GetComponent<SeeFight3D.Combat.Fx.GoldDustFx>();
            bool wantDust = id == "admin_galley";
            if (wantDust && dust == null && !Application.isBatchMode) gameObject.AddComponent<SeeFight3D.Combat.Fx.GoldDustFx>();
            else if (!wantDust && dust != null) Destroy(dust);

            var damage = GetComponent<SeeFight3D.Combat.Fx.ShipDamageVisuals>();
            // Damage visuals are rebound to the renderers of the new model.
            if (damage != null) damage.Rebind();

            // Celebration only when the player *changes* design, not when a design is
            // loaded from the world state at join time.
            if (celebrate && NavalFx.Available)
            {
                AmmoFx.Ensure().LevelUp(transform, DesignCatalog.Get(id).Kind == DesignKind.Elite);
                NavalFx.Ensure().Splash(transform.position + transform.right * 8f, 1.4f);
                NavalFx.Ensure().Splash(transform.position - transform.right * 8f, 1.4f);
            }
        }
    }
}
