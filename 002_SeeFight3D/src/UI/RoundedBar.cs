using SeeFight3D.Net;
using UnityEngine;
using UnityEngine.UI;

namespace SeeFight3D.UI
{
    /// <summary>
    /// One UI.Image rounded to true circular ends with a gradient fill, via the
    /// SeeFight3D/UIRoundedBar shader. The Image keeps stretching to its own rect
    /// (Filled gives drain, stretches give expansion); the shader only shapes the
    /// perimeter and the colour. Radius 999 = fully round, which is what turns a
    /// rectangle into a capsule without us ever building a capsule mesh.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public sealed class RoundedBar : MonoBehaviour
    {
        static Shader _shader;

        Image _img;
        Material _mat;
        readonly Vector3[] _corners = new Vector3[4];
        float _radius = 999f;

        static readonly int RectId = Shader.PropertyToID("_Rect");
        static readonly int RectMinId = Shader.PropertyToID("_RectMin");
        static readonly int FillId = Shader.PropertyToID("_Fill");
        static readonly int FromRightId = Shader.PropertyToID("_FromRight");
        static readonly int RadiusId = Shader.PropertyToID("_Radius");

        /// <summary>Apply the shaping material to an Image. No-op when the shader is missing
        /// (headless builds, or the game running without the custom art) so callers can
        /// push bars unconditionally.</summary>
        public static RoundedBar Apply(Image img, float radius = 999f)
        {
            // Batch mode has no rendering, so no material is made and callers get null.
            if (img == null || Application.isBatchMode) return null;
            if (_shader == null) _shader = Shader.Find("SeeFight3D/UIRoundedBar");
            if (_shader == null) return null;

            var b = img.GetComponent<RoundedBar>();
            // Reusing an existing component keeps repeated Apply calls from stacking components or
            // materials.
            if (b == null) b = img.gameObject.AddComponent<RoundedBar>();
            b._radius = radius;
            b._img = img;

            // The material is created once per component; later calls only update the radius and
            // push.
            if (b._mat == null)
            {
                b._mat = new Material(_shader) { name = "RoundedBar" };
                img.material = b._mat;
            }
            b.Push();
            return b;
        }

        // — The authored frame ring (Clash "progress_bar_frame_round") ———————
        static Sprite _frame;
        static bool _frameTried;

        /// <summary>The shipped bar frame as a 9-slice Sprite, or null when the content pack
        /// doesn't provide it (yet).</summary>
        public static Sprite Frame
        {
            get
            {
                if (_frame == null && !_frameTried)
                {
                    // The flag is only set once content is ready (or in the editor), so early
                    // lookups before content loads are retried on later accesses.
                    _frameTried = GameContent.Ready || Application.isEditor;
                    _frame = GameContent.Load<Sprite>("UI/T_BarFrameRound");
                }
                return _frame;
            }
        }

        /// <summary>Give a frame Image the authored rounded ring as a 9-slice, scaled so its
        /// border matches the given pixel height. No-op when the ring isn't available, so the
        /// caller keeps its untextured fallback.</summary>
        public static void ApplyFrame(Image frame, float height)
        {
            var ring = Frame;
            if (frame == null || ring == null || height <= 0f) return;
            frame.sprite = ring;
            frame.type = Image.Type.Sliced;
            // The multiplier scales the 9-slice borders so the ring's full source height maps onto
            // the given height, e.g. a 64-pixel ring over a 32-pixel bar gives 2.
            frame.pixelsPerUnitMultiplier = ring.rect.height / height;
        }

        /// <summary>
        /// Pushing every frame follows layout, animation and fill changes without the callers
        /// having to notify.
        /// </summary>
        void LateUpdate() => Push();

        void Push()
        {
            if (_img == null || _mat == null) return;
            var canvas = _img.canvas;
            if (canvas == null) return;

            var rt = (RectTransform)transform;
            rt.GetWorldCorners(_corners); // BL, TL, TR, BR

            var ct = canvas.transform;
            // Corners are converted to canvas space, and the shader reads its rect in that space.
            Vector3 bl = ct.InverseTransformPoint(_corners[0]);
            Vector3 tr = ct.InverseTransformPoint(_corners[2]);

            // Taking min and abs keeps the rect valid when the transform is mirrored or flipped.
            var min = new Vector4(Mathf.Min(bl.x, tr.x), Mathf.Min(bl.y, tr.y), 0f, 0f);
            var size = new Vector4(Mathf.Abs(tr.x - bl.x), Mathf.Abs(tr.y - bl.y), 0f, 0f);

            bool filled = _img.type == Image.Type.Filled && _img.fillMethod == Image.FillMethod.Horizontal;
            // Only horizontal fills are passed through; any other image type or fill method is
            // drawn as full.
            float fill = filled ? _img.fillAmount : 1f;
            float fromRight = filled && _img.fillOrigin == (int)Image.OriginHorizontal.Right ? 1f : 0f;

            Set(_mat, min, size, fill, fromRight);

            // The Image's draw material can be a different (canvas-patched) instance; writing
            // whichever one is reported keeps this version-proof.
            var drawn = _img.materialForRendering;
            // Masks and similar modifiers can hand the renderer a copied material, which would not
            // see writes made to _mat alone.
            if (drawn != null && drawn != _mat) Set(drawn, min, size, fill, fromRight);
        }

        void Set(Material m, Vector4 min, Vector4 size, float fill, float right)
        {
            m.SetVector(RectMinId, min);
            m.SetVector(RectId, size);
            m.SetFloat(FillId, fill);
            m.SetFloat(FromRightId, right);
            m.SetFloat(RadiusId, _radius);
        }

        void OnDestroy()
        {
            // Destroy the instance, never sharedMaterial — the shader asset is shared.
            if (_mat != null) Destroy(_mat);
        }
    }
}
