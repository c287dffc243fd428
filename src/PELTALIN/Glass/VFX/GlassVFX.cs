using UnityEngine;
using UnityEngine.UI;

using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.VFX {
    /// <summary>
    /// A per-instance glass material on a RawImage and/or MeshRenderer (or just held for others to
    /// use), with the glass and mask textures.
    /// </summary>
    public class GlassVFX : MonoBehaviour {
        public Texture2D glass;
        public Texture2D mask;

        Material _mat;

        void Start() {
            GetMaterial();
        }

        /// <summary>
        /// Made on first call, so callers may ask for it before Start; an image's texture stands in
        /// for a missing glass.
        /// </summary>
        public Material GetMaterial() {
            if (_mat == null) {
                _mat = new Material(Env.me.default_runtime_material);
                _mat.shader = Shader.Find("Glass/Glass");

                var img = GetComponent<RawImage>();
                if (img != null) {
                    if (glass == null) { glass = img.texture as Texture2D; }
                    img.material = _mat;
                }

                var mr = GetComponent<MeshRenderer>();
                if (mr != null) { mr.material = _mat; }

                ApplyTextures();
            }
            return _mat;
        }

        public void ApplyTextures() {
            GetMaterial().SetTexture("_GLASS", glass);
            _mat.SetTexture("_MASK", mask);
        }

        public void ChangeMainTexture(Texture2D glass, Texture2D mask, Texture2D gloss) {
            this.glass = glass;
            this.mask = mask;
            ApplyTextures();
            _mat.SetTexture("_GLOSS", gloss);
        }
    }
}
