/*
 * Moves a shot along a sine-height arc from start to end over a set duration, and can re-aim each
 * frame at a ship's current hit point. On arrival it invokes the callback once with the final
 * point and deactivates itself. Launch must run before Update for the path to be set.
 */
using System;
using UnityEngine;

namespace SeeFight3D.Combat
{
    // v25: Projétil de canhão visível (substitui o tiro instantâneo)
    // Bala em arco; impacto ao chegar no ponto do servidor, alinhado ao tempo de chegada.
    public sealed class CannonProjectile : MonoBehaviour
    {
        Vector3 _start, _end;
        Transform _follow; Vector3 _aimFrom; float _fallbackHeight;
        float _duration, _t, _arcHeight;
        Action<Vector3> _onArrive;

        public void Launch(Vector3 start, Vector3 end, float duration, float arcHeight, Action<Vector3> onArrive, Transform follow = null, float fallbackHeight = 3.5f)
        {
            _start = start; _end = end; _follow = follow; _aimFrom = start; _fallbackHeight = fallbackHeight;
            // The duration floor of 0.05 s keeps the progress division finite.
            _duration = Mathf.Max(0.05f, duration); _arcHeight = arcHeight; _onArrive = onArrive;
            _t = 0f;
            transform.position = start;
        }

        void Update()
        {
            // While following, the end point is recomputed every frame from the fixed launch
            // point, so the shot lands on a moving ship.
            if (_follow != null) _end = ShipHitLocator.GetHitPoint(_follow, _aimFrom, _fallbackHeight);
            _t += Time.deltaTime;
            float k = Mathf.Clamp01(_t / _duration);
            Vector3 p = Vector3.Lerp(_start, _end, k);
            p.y += Mathf.Sin(k * Mathf.PI) * _arcHeight;
            transform.position = p;
            // Looks 0.05 ahead on the same arc to set facing; at k = 1 the lookahead equals p and
            // the last rotation is kept.
            Vector3 ahead = Vector3.Lerp(_start, _end, Mathf.Min(1f, k + 0.05f));
            ahead.y += Mathf.Sin(Mathf.Min(1f, k + 0.05f) * Mathf.PI) * _arcHeight;
            Vector3 dir = ahead - p;
            if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
            if (k >= 1f)
            {
                // The callback is cleared before it is invoked, so it fires only once per Launch,
                // and deactivating the object stops further updates.
                var pos = _end; var cb = _onArrive; _onArrive = null; _follow = null; cb?.Invoke(pos);
                gameObject.SetActive(false);
            }
        }
    }
}
