using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.VFX {
    /// <summary>
    /// Moves the selective colour pair of the scene's colour post-effect (Env.fx_color) to a new
    /// key and colour, at once or along a named profile.
    /// </summary>
    public class PostFxTween : MonoBehaviour {
        [Serializable] public class Profile {
            public string name;
            public float time;
            public AnimationCurve curve;
        }

        public List<Profile> profiles;
        private Profile _pfl;
        private Color _from_key, _from_color, _to_key, _to_color;
        private float _time_started;
        private bool _active;
        private Action _onFinished;

        public void Force(Color colorKey, Color color) {
            _active = false;
            Apply(colorKey, color);
        }

        public void Tween(Color colorKey, Color color, string profile, Action onFinished) {
            var fx = Env.me.fx_color;
            _from_key = fx.selectiveFromColor;
            _from_color = fx.selectiveToColor;
            _to_key = colorKey;
            _to_color = color;
            _pfl = profiles.FirstOrDefault(p => p.name == profile);
            _time_started = Time.time;
            _active = true;
            _onFinished = onFinished;
        }

        void Apply(Color key, Color color) {
            Env.me.fx_color.selectiveFromColor = key;
            Env.me.fx_color.selectiveToColor = color;
        }

        void Update() {
            if (!_active) { return; }

            // An unknown profile or a zero time jumps to the end in one frame.
            var delta = _pfl != null && _pfl.time > 0 ? Mathf.Clamp01((Time.time - _time_started) / _pfl.time) : 1f;
            var k = _pfl != null ? _pfl.curve.Evaluate(delta) : 1f;
            Apply(Color.Lerp(_from_key, _to_key, k), Color.Lerp(_from_color, _to_color, k));

            if (delta >= 1f) {
                _active = false;
                var done = _onFinished;
                _onFinished = null;
                if (done != null) { done(); }
            }
        }
    }
}
