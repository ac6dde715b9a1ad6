using System.Collections;
using System.Collections.Generic;
using SeeFight3D.UI;
using UnityEngine;

namespace SeeFight3D.Combat
{
    /// <summary>
    /// Cheap pooled combat effects: an impact spark flash and a floating "-X" marker,
    /// the marker billboarded towards Camera.main.
    /// </summary>
    public sealed class CombatFxPool : MonoBehaviour
    {
        private static CombatFxPool _instance;
        private readonly Queue<GameObject> _sparks = new Queue<GameObject>();
        private readonly Queue<GameObject> _texts = new Queue<GameObject>();
        private Material _sparkMat;

        public static CombatFxPool Ensure()
        {
            // The pool is created lazily on first use and survives scene loads, so every later
            // call reuses the same instance and its warmed queues.
            if (_instance != null) return _instance;
            var go = new GameObject("CombatFxPool");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CombatFxPool>();
            // Twelve sparks and twelve labels are built up front; beyond that, spawns create new
            // objects, which then join the pool when they return.
            _instance.Warm(12, 12);
            return _instance;
        }

        private void Warm(int sparks, int texts)
        {
            // Falls back to the sprite shader when the URP unlit shader is absent from the build;
            // all sparks share this one material.
            _sparkMat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default"));
            _sparkMat.color = new Color(1f, 0.82f, 0.3f, 1f);
            for (int i = 0; i < sparks; i++) _sparks.Enqueue(MakeSpark());
            for (int i = 0; i < texts; i++) _texts.Enqueue(MakeText());
        }

        private GameObject MakeSpark()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "PooledSpark";
            // The collider is removed so a spark can never block or trigger physics at the impact
            // point.
            Destroy(go.GetComponent<Collider>());
            var r = go.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = _sparkMat;
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            return go;
        }

        private GameObject MakeText()
        {
            var go = new GameObject("PooledDmgText");
            var tm = go.AddComponent<TextMesh>();
            tm.fontSize = 48;
            tm.characterSize = 0.12f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = new Color(1f, 0.9f, 0.4f, 1f);
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            return go;
        }

        /// <summary>Small impact spark (pooled cube).</summary>
        public void SpawnSpark(Vector3 worldPos, float scale = 1.8f, float life = 0.35f)
        {
            // An empty queue is not an error: a fresh spark is made and later enqueued, so the
            // pool grows to the peak number alive at once.
            var go = _sparks.Count > 0 ? _sparks.Dequeue() : MakeSpark();
            go.transform.position = worldPos;
            go.transform.localScale = Vector3.one * scale;
            go.SetActive(true);
            // Each spawn starts its own coroutine on this object; if the pool object were
            // disabled, spawned objects would never return.
            StartCoroutine(ReturnAfter(go, _sparks, life));
        }

        /// <summary>Floating damage number.
        /// - A hit ON THE LOCAL PLAYER: reports the attacker's bearing to the HitIndicator and
        ///   shows the icon of the local ship's active combat item.
        /// - A hit from a source close to the local ship: shows the icon of the local ship's
        ///   selected combat item.
        /// Headless builds fall back to a plain pooled "-X" label.</summary>
        public void SpawnDamageText(Vector3 worldPos, float dealt, float life = 0.9f, Transform follow = null,
                                    System.Nullable<Vector3> source = default)
        {
            if (!Application.isBatchMode)
            {
                // The marker counts as "mine" only when the followed transform sits under the
                // locally owned player object.
                bool mine = follow != null && IsLocalPlayer(follow);
                if (mine && source.HasValue) HitIndicator.Report(source.Value);
                string icon = null;       // ammo icon path shown on the marker
                bool open = false;
                if (mine)
                {
                    var ld = follow.GetComponentInParent<ShipLoadout>();
                    int a = ld != null ? ld.ActiveCombatItem(false) : -1;
                    // For hits on the local ship the icon comes from ActiveCombatItem(false) and
                    // the marker is flagged open; a negative index means no item and no icon.
                    if (a >= 0) { icon = LoadoutCatalog.All[a].Icon; open = true; }
                }
                else if (source.HasValue)
                {
                    var ship = LocalShip();
                    // Squared distance avoids a square root: 30f * 30f = 900, so only sources
                    // within 30 units of the local ship show its selected item icon.
                    if (ship != null && (ship.transform.position - source.Value).sqrMagnitude < 30f * 30f)
                    {
                        int a = ship.ActiveCombatItem(true);
                        if (a >= 0) icon = LoadoutCatalog.All[a].Icon;
                    }
                }
                // Outside batch mode the world-space UI handles the marker, and the pooled
                // TextMesh path below is skipped entirely.
                FloatingCombatText.Ensure().ShowDamage(worldPos, dealt, follow, mine, icon, open);
                return;
            }
            // Headless path: damage is rounded to a whole number, so 12.6 shows as "-13".
            SpawnLabel(worldPos, "-" + Mathf.RoundToInt(dealt), new Color(1f, 0.9f, 0.4f, 1f), life, follow);
        }

        /// <summary>Floating text label over a world position, optionally following a target.</summary>
        public void SpawnLabel(Vector3 worldPos, string label, Color color, float life = 0.9f, Transform follow = null)
        {
            // World-space UI outside batch mode; headless builds have no GL, so the
            // pooled TextMesh path stays there.
            if (!Application.isBatchMode)
            {
                FloatingCombatText.Ensure().ShowLabel(worldPos, label, color, follow);
                return;
            }
            var go = _texts.Count > 0 ? _texts.Dequeue() : MakeText();
            // Labels start 2 units above the hit point so they do not overlap the hull.
            go.transform.position = worldPos + Vector3.up * 2f;
            var tm = go.GetComponent<TextMesh>();
            tm.text = label;
            tm.color = color;
            go.SetActive(true);
            StartCoroutine(FloatAndReturn(go, life, follow));
        }

        private IEnumerator ReturnAfter(GameObject go, Queue<GameObject> pool, float life)
        {
            yield return new WaitForSeconds(life);
            // The object may have been destroyed during the wait; enqueuing a destroyed object
            // would hand a dead reference to the next spawn.
            if (go == null) yield break;
            go.SetActive(false);
            pool.Enqueue(go);
        }

        private IEnumerator FloatAndReturn(GameObject go, float life, Transform follow)
        {
            float t = 0f;
            float rise = 0f;
            Vector3 basePos = go.transform.position;
            while (t < life)
            {
                t += Time.deltaTime;
                // Rise grows linearly to 2.5 units at the end of the life; since t can overshoot
                // life on the last frame, it may slightly exceed 2.5.
                rise = 2.5f * (t / life);
                // When following, the base is re-read every frame 4 units above the target,
                // overriding the initial 2-unit offset.
                if (follow != null) basePos = follow.position + Vector3.up * 4f;
                go.transform.position = basePos + Vector3.up * rise;

                // Billboard the text towards the main camera
                var cam = Camera.main;
                if (cam != null)
                {
                    var lookDir = go.transform.position - cam.transform.position;
                    // Skips the rotation when the label sits on the camera, where LookRotation
                    // would get a zero direction.
                    if (lookDir.sqrMagnitude > 0.0001f)
                        go.transform.rotation = Quaternion.LookRotation(lookDir.normalized, Vector3.up);
                }

                var tm = go.GetComponent<TextMesh>();
                if (tm != null)
                {
                    var c = tm.color;
                    // Alpha stays 1 for the first 55% of the life, then fades linearly to 0; at
                    // t/life = 0.775 it is 0.5.
                    c.a = 1f - Mathf.Clamp01((t / life - 0.55f) / 0.45f);
                    tm.color = c;
                }
                yield return null;
            }
            if (go == null) yield break;
            go.SetActive(false);
            _texts.Enqueue(go);
        }

        /// <summary>True when the transform belongs to the locally owned player object.</summary>
        private static bool IsLocalPlayer(Transform t)
        {
            var no = t.GetComponentInParent<Unity.Netcode.NetworkObject>();
            // Both IsPlayerObject and IsOwner are needed: owned non-player objects and other
            // clients' players must not count as local.
            return no != null && no.IsPlayerObject && no.IsOwner;
        }

        /// <summary>The local player's ship loadout, or null.</summary>
        private static ShipLoadout LocalShip()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Returns null before networking starts or when the local client has no player object
            // yet.
            var player = nm != null && nm.LocalClient != null ? nm.LocalClient.PlayerObject : null;
            return player != null ? player.GetComponent<ShipLoadout>() : null;
        }
    }
}
