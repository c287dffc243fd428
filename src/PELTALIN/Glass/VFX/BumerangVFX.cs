/*
 * Plays a spin-then-settle animation on this transform. For the first 80% of the given time it
 * spins around Z, then for the last 20% it slerps from wherever the spin stopped to the target
 * rotation. Across the whole time it can also scale between scale_min and scale_max and fly from
 * its start position to a destination. Run arms it and registers it in Env.me.ux.active_bums.
 * Update drives it until Finish unregisters it and fires the callbacks, and TeleportAndFinalize
 * jumps straight to the end state.
 */
using System;
using UnityEngine;
using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.VFX {
  public class BumerangVFX : MonoBehaviour {
    const float BUM_RATIO = .80f;
    const float ADJ_RATIO = .20f;
    /// <summary>
    /// Peak spin speed in degrees per second, scaled each frame by the velocity curve.
    /// </summary>
    const float BUM_VELOCITY = 5000;

    enum State {
          Idle,
          Bum,
          Adjust,
      }

      public Vector3 scale_max = Vector3.one;
      public Vector3 scale_min = Vector3.one;

      Transform _tfm;
      Transform _tfm_drag;
      Quaternion _source;
      Quaternion _target;
      float _time;
      float _started;

      float _phase_time;
      float _phase_started;

      State _state;

      Action<BumerangVFX> _finish;
      Action<BumerangVFX> _inbetween;
      bool _inbetween_triggered;

      bool _skip_rotation;
      bool _hold_dragging_pos;

      // bum
      float _velocity;
      bool _fly;
      Vector3 _orig;
      Vector3 _dest;

      // zoom
      ZoomDirection _zoom_dir;

      void Awake() {
          _tfm = transform;
          // Expects a child named after this object plus _handle. When hold_dragging_pos is set,
          // that child is pinned to the start position.
          _tfm_drag = _tfm.Find( _tfm.name + "_handle" );
      }

      public void Run(Quaternion target, float time, bool animate_pos, Vector3 dest, Action<BumerangVFX> inbetween, Action<BumerangVFX> finish, ZoomDirection zoom, bool dont_rotate, bool hold_dragging_pos = false) {
        _target = target;
        _zoom_dir = zoom;
        _time = time;
        _finish = finish;
        _inbetween = inbetween;
        _velocity = BUM_VELOCITY;
        _fly = animate_pos;
        _dest = dest;
        _started = Time.time;
        _hold_dragging_pos = hold_dragging_pos;

        // The spin is skipped when the object already has the target rotation or the caller asks
        // for no rotation; zoom and fly still run.
        _skip_rotation = target == _tfm.localRotation || dont_rotate;

        _state = State.Bum;

        _phase_started = _started;
        // Phase lengths: with a time of 1, the spin lasts 0.8 s and the settle lasts 0.2 s.
        _phase_time = _time * BUM_RATIO;
        _orig = _tfm.position;
        _inbetween_triggered = false;

        if (!_hold_dragging_pos) {
            _tfm_drag.localPosition = Vector3.zero;
          }

        Env.me.ux.active_bums.Add(this);
      }

      private void Finish() {
        if( _hold_dragging_pos ) {
            _tfm_drag.position = _orig;
        }
        // Makes the inbetween callback fire exactly once, even when the run ends before the spin's
        // midpoint, as it does through TeleportAndFinalize.
        if (!_inbetween_triggered && _inbetween != null) {
          _inbetween(this);
        }
        Env.me.ux.active_bums.Remove(this);
        // The state becomes Idle before the finish callback, so a callback that calls Run again is
        // not undone afterwards.
        _state = State.Idle;
        if (_finish != null) {
          _finish(this);
        }
      }

      public void TeleportAndFinalize() {
        _state = State.Idle;
        if (!_skip_rotation) { _tfm.localRotation = _target; }

        if(_fly ) {
          _tfm.position = _dest;
          if(_hold_dragging_pos ) { _tfm_drag.position = _orig; }
        }
        Finish();
      }

      void Update() {
          if (_state == State.Idle) { return; }

          var delta = Mathf.Clamp01((Time.time - _started) / _time);

          // zoom
          if( _zoom_dir != ZoomDirection.None) {
            // Zoom In plays the curve forward, and Out plays it backwards from the end.
            var delta2 = _zoom_dir == ZoomDirection.In ? delta : 1 - delta;
            _tfm.localScale = scale_min + (scale_max - scale_min) * Env.me.ux.bum_zoom_curve.Evaluate(delta2);
        }

        // fly
        if(_fly) {
          _tfm.position = Vector3.Lerp(_orig, _dest, Env.me.ux.bum_fly_curve.Evaluate(delta));
        }

        var phase_delta = Mathf.Clamp01((Time.time - _phase_started) / _phase_time);

        switch (_state) {
          case State.Bum:
            var speed = _velocity * Env.me.ux.bum_velocity_curve.Evaluate(phase_delta);
            if (!_skip_rotation) { _tfm.Rotate(new Vector3(0, 0, Time.deltaTime * speed)); }

          // Inbetween fires at the spin's midpoint, 0.4 s into a 1 s run.
          if (phase_delta >= .5f && !_inbetween_triggered) {
            _inbetween_triggered = true;
            if (_inbetween != null) {
              _inbetween(this);
            }
          }
          break;
          case State.Adjust:
            var adjust_delta = Env.me.ux.bum_fade_curve.Evaluate(phase_delta);
          if (!_skip_rotation) { _tfm.localRotation = Quaternion.Slerp(_source, _target, adjust_delta); }
          break;
        }

        if (phase_delta >= 1) {
          switch (_state) {
            case State.Idle:
            break;

            case State.Bum:
            _state = State.Adjust;
            _phase_time = _time * ADJ_RATIO;
            _phase_started = Time.time;
            // Settling starts from whatever rotation the spin happened to stop at.
            _source = _tfm.localRotation;
            break;

            case State.Adjust:
            if (!_skip_rotation) { _tfm.localRotation = _target; }
            break;
          }
        }

        if(_hold_dragging_pos ) {
          _tfm_drag.position = _orig;
        }
        // Completion follows the total time, not the phase. The settle phase only begins on the
        // first frame after the spin ends, so it may not have reached the target yet, which is why
        // the rotation is snapped here.
        if (delta >= 1) {
          if (!_skip_rotation) {
            _tfm.localRotation = _target;
          }
          Finish();
        }
      }

      public void AdjustDragDelta(Vector3 delta) {
          // Shifts both endpoints so a flight in progress keeps its path relative to the drag.
          _orig += delta;
          _dest += delta;
          if (_hold_dragging_pos) {
              _tfm_drag.position = _orig;
          }
      }
    }
}
