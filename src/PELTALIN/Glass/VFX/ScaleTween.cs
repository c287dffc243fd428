using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELTALIN.Glass.VFX {
    /// <summary>
    /// Scales the target (its own transform when unset) uniformly to a named profile's scale; the
    /// start value is read from the target on first use and again on Reset, and SetGlobalScale
    /// multiplies whatever the tween shows.
    /// </summary>
    public class ScaleTween : MonoBehaviour {
        public enum Kind { Main }

        [Serializable] public class Profile {
            public string name;
            public Kind kind;
            public float scale;
            public float time;
            public AnimationCurve curve;
        }

        public RectTransform target;
        public List<Profile> profiles;
        private Profile _pfl;
        private float _current;
        private float _source;
        private float _global = 1f;
        private float _time_started;
        private bool _seeded;
        private bool _active;
        private Action _onFinished;

        Transform Target() {
            return target != null ? target : transform;
        }

        /// <summary>
        /// Stops and takes the target's present scale as the start of the next tween, so a scale
        /// set by hand just before (e.g. zero or 20x) is where the tween starts.
        /// </summary>
        public void Reset() {
            _active = false;
            _seeded = true;
            _current = Target().localScale.x / _global;
        }

        public void ResetTo(float value) {
            _active = false;
            _seeded = true;
            _current = value;
            Apply();
        }

        public void SetGlobalScale(float value) {
            if (!_seeded) { Reset(); }
            _global = value;
            Apply();
        }

        public void Tween(string profile, Action onFinished = null) {
            if (!_seeded) { Reset(); }
            _pfl = profiles.FirstOrDefault(p => p.name == profile);
            _source = _current;
            _time_started = Time.time;
            _active = true;
            _onFinished = onFinished;

            // With no such profile there is nothing to animate: it counts as finished at once.
            if (_pfl == null) { Finish(); }
        }

        void Apply() {
            Target().localScale = Vector3.one * (_current * _global);
        }

        void Finish() {
            _active = false;
            var done = _onFinished;
            _onFinished = null;
            if (done != null) { done(); }
        }

        void Update() {
            if (!_active) { return; }

            var delta = _pfl.time > 0 ? Mathf.Clamp01((Time.time - _time_started) / _pfl.time) : 1f;
            _current = Mathf.LerpUnclamped(_source, _pfl.scale, _pfl.curve.Evaluate(delta));
            Apply();

            if (delta >= 1f) { Finish(); }
        }
    }
}
