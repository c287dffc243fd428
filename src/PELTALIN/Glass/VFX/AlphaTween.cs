/*
 * Animates one float from a named profile's source to its target over the profile's time, shaped
 * by its curve. The value goes to the first target that is set: RawImage alpha, then Image alpha,
 * then BlendVFX power. Tween only arms the run. Update advances it each frame, applies the value
 * and calls the optional callback once progress reaches the end.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELTALIN.Glass.VFX {
    public class AlphaTween : MonoBehaviour {
        public enum Kind { Main }

	[Serializable] public class Profile {
	    public string name;
	    public Kind kind;
	    public AnimationCurve curve;
	    public float source;
	    public float target;
	    public float time;
	}

        public RawImage target;
        public Image target_img;
        public BlendVFX target_vfx;
        public List<Profile> profiles;
        private Profile _pfl;
        private float _current;
        private float _time_started;
        private bool _active;
        private Action _onFinished;

        /// <summary>
        /// Uses the same priority order as Apply, so the stored value starts out matching what that
        /// target already shows.
        /// </summary>
        void Awake() {
            if (target != null) {
                _current = target.color.a;
            } else if( target_img != null ) {
                _current = target_img.color.a;
            } else if( target_vfx != null ) {
                _current = target_vfx.power;
            }
        }

        public void Tween(string profile, Action onFinished = null) {
            // Profiles are matched by exact name, and when two share a name the first in the list
            // wins.
            _pfl = profiles.FirstOrDefault( p => p.name == profile);
            _time_started = Time.time;
            _active = true;
            _onFinished = onFinished;
        }

        /// <summary>
        /// Takes effect immediately, but an active tween overwrites it on its next Update.
        /// </summary>
        public void ResetTo(float value){
            _current = value;
            Apply();
        }

	void Apply() {
            if (target != null) {
                target.color = new Color( target.color.r, target.color.g, target.color.b, _current );
            } else if( target_img != null ) {
                target_img.color = new Color( target_img.color.r, target_img.color.g, target_img.color.b, _current );
            } else {
                target_vfx.SetPower( _current );
            }
	}

	void Update() {
	    if (!_active) { return; }

	    // Normalized progress: with a time of 2 and 1 second elapsed, delta is 0.5. Clamping makes
	    // late frames land exactly on the target value.
	    var delta = Mathf.Clamp01((Time.time - _time_started) / _pfl.time);
	    _current = Mathf.Lerp(_pfl.source, _pfl.target, _pfl.curve.Evaluate(delta));

	    Apply();
            if( delta >= 1.0f ) {
                _active = false;
                if( _onFinished != null ) {
                  _onFinished();
                }
            }
	}
    }
}
