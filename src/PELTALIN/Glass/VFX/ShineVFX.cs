using System;
using UnityEngine;
using UnityEngine.UI;

using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.VFX {
    /// <summary>
    /// A per-instance shine material on a RawImage and/or MeshRenderer (or just held for others to
    /// use): main texture, gloss map, relative bounds, and a highlight that sweeps _SHINE from 0 to 1.
    /// </summary>
    public class ShineVFX : MonoBehaviour {
        const float HIGHLIGHT_TIME = 1f;

        public Texture2D main_tex;
        public Texture2D gloss_map;

        Material _mat;
        float _started;
        bool _active;
        Action _onFinished;

        void Start() {
            GetMaterial();
        }

        /// <summary>
        /// Made on first call, so callers may ask for it before Start; an image's texture stands in
        /// for a missing main_tex.
        /// </summary>
        public Material GetMaterial() {
            if (_mat == null) {
                _mat = new Material(Env.me.default_runtime_material);
                _mat.shader = Shader.Find("Glass/Shine");

                var img = GetComponent<RawImage>();
                if (img != null) {
                    if (main_tex == null) { main_tex = img.texture as Texture2D; }
                    img.material = _mat;
                }

                var mr = GetComponent<MeshRenderer>();
                if (mr != null) { mr.material = _mat; }

                Reset();
            }
            return _mat;
        }

        public void Reset() {
            GetMaterial().SetTexture("_MAINTEX", main_tex);
            _mat.SetTexture("_GLOSS", gloss_map);
        }

        public void ChangeMainTexture(Texture tex, Texture gloss = null) {
            main_tex = tex as Texture2D;
            gloss_map = gloss as Texture2D;
            Reset();
        }

        /// <summary>
        /// The rect is passed as (xMin, yMin, xMax, yMax).
        /// </summary>
        public void SetRelativeBounds(Rect bounds) {
            GetMaterial().SetVector("_BOUNDS", new Vector4(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y));
        }

        public void Highlight(Action onFinished = null) {
            GetMaterial();
            _started = Time.time;
            _active = true;
            _onFinished = onFinished;
        }

        void Update() {
            if (!_active) { return; }

            var delta = Mathf.Clamp01((Time.time - _started) / HIGHLIGHT_TIME);
            _mat.SetFloat("_SHINE", delta);

            if (delta >= 1f) {
                _active = false;
                var done = _onFinished;
                _onFinished = null;
                if (done != null) { done(); }
            }
        }
    }
}
