/*
 * Keeps a vertical strip of puzzle fragments under a container that scrolls in world space, and
 * bends each fragment sideways along an arc curve. Fragments are added alternately below and above
 * the strip, and _cape_bottom and _cape_top track its extent. Pointer drags and wheel input become
 * world deltas fed into a momentum force; LateUpdate drains that force through
 * ScrollContainerInWorld, and each scroll is mirrored onto opposite_needle with its sign reversed.
 * Until a soft balance has happened, each scroll moves edge fragments to the other end so the
 * counts above and below the centre differ by at most one. Releasing a fragment splits the rest
 * between buffer1 and buffer2, which LateUpdate slides together to close the gap before handing
 * them back to the container.
 */
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.UX;
using PELTALIN.Libraries;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PELTALIN.Glass.Puzzle {

    public class NeedleHandler : MonoBehaviour,  IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IScrollHandler {

        /// <summary>
        /// These serve both as edge selectors and as direction signs. AssignFragment passes Count %
        /// 2, so parity 1 matches EDGE_UP and parity 0 falls through to the bottom branch.
        /// </summary>
        private const float EDGE_UP     =  1f;
        private const float EDGE_DOWN   = -1f;

        /// <summary>
        /// Duration in seconds of the buffer slide; LateUpdate's shrink factor reaches 1 once this
        /// much time has passed since time_started.
        /// </summary>
        private const float SHRINK_TIME = 0.75f;
        private const float DECAY_TIME = 0.5f;
        private const float DECAY_VELOCITY = 1f;
        private const float ANGLE_SCALE_VELOCITY = 0f;
        /// <summary>
        /// Base multiplier from screen-derived world delta to force; ScrollContainerOnScreen bends
        /// it by the sensitivity option.
        /// </summary>
        private const float DRAG_SENSITIVITY = 0.1f;

        /// <summary>
        /// Its ToString() is looked up as a layer name and applied to every assigned fragment.
        /// </summary>
        [SerializeField]
        public PuzzleHandler.FragmentsLayer fragmentsLayer;

        [SerializeField]
        public float rotation_vel_corner = 5f;
        [SerializeField]
        public float rotation_vel_gold = 5f;
        [SerializeField]
        public float rotation_vel_needle = 5f;

        /// <summary>
        /// World gap between neighbouring fragments, used both when placing them at an edge and
        /// when closing the gap after a release.
        /// </summary>
        [SerializeField]
        public float worldSpacing;

        /// <summary>
        /// Converts screen drag deltas into world units.
        /// </summary>
        [SerializeField]
        public Camera dragCamera;

        /// <summary>
        /// Receives every direct scroll of this needle with the delta negated.
        /// </summary>
        [SerializeField]
        public NeedleHandler opposite_needle;

        /// <summary>
        /// Normal parent of the fragments; scrolling moves it, and the caps are measured from its
        /// local position.
        /// </summary>
        [SerializeField]
        public Transform container;

        /// <summary>
        /// Temporary parent during a shrink for the fragments above the release point; buffer2
        /// holds those below.
        /// </summary>
        [SerializeField]
        public Transform buffer1;

        [SerializeField]
        public Transform buffer2;

        /// <summary>
        /// Only its x offset from this needle is read, and that offset scales arc_curve into a
        /// sideways shift.
        /// </summary>
        [SerializeField]
        public Transform arc;

        /// <summary>
        /// Height of the visible window, which starts at this transform's y. Half of it marks the
        /// centre used for balancing.
        /// </summary>
        [SerializeField]
        public float worldHeight;

        /// <summary>
        /// Sampled at a fragment's height above the needle divided by worldHeight; it gives the
        /// fraction of the arc offset to apply.
        /// </summary>
        [SerializeField]
        public AnimationCurve arc_curve;

        [SerializeField]
        public AnimationCurve scale_curve;

        /// <summary>
        /// Tag of the rotation effects turned by scrolling and by shrink movement.
        /// </summary>
        [SerializeField]
        public string rotation_tag_corner;

        [SerializeField]
        public string rotation_tag_needle;

        /// <summary>
        /// Easing applied to the 0..1 shrink factor before the buffers are interpolated.
        /// </summary>
        [SerializeField]
        public AnimationCurve shrink_curve;

        private List<FragmentHandler> _fragments = new List<FragmentHandler>();

        private FallingState _shrink = new FallingState();

        /// <summary>
        /// Set on each scroll to 0.05 times the absolute y delta; drift_force_dir holds that
        /// delta's sign.
        /// </summary>
        public float drift_force;
        public float drift_force_dir;


        private Transform _transform;

        /// <summary>
        /// While zero, every world scroll runs Rebalance. After a SoftBalance it holds the fragment
        /// count, which stops those rebalances until DespawnFragments resets it.
        /// </summary>
        private int _last_balanced_count = 0;

        /// <summary>
        /// Lower and upper extent of the strip, as y offsets from the needle position plus
        /// container.localPosition. They start at 0, and placing fragments pushes the bottom down
        /// and the top up.
        /// </summary>
        private float _cape_bottom = 0f;
        private float _cape_top    = 0f;

        private bool _sticked_cached = false;

        private RollingState _rolling = new RollingState();
        private ScrollState _scroll = new ScrollState();

        #region Unity
        private void Awake() {
            _transform = transform;

            // Built here rather than in a field initializer because it reads the decay curve from
            // the global UX environment.
            _rolling.force = new ForceMomento(0.8f, 1f, Globals.Env.me.ux.decay_curve);
        }

        private void Start() { }
        #endregion

        #region Public Interface
        /// <summary>
        /// Always returns true. TeleportFragmentToEdge runs before the Add, so it reads the old
        /// count for both edge parity and spacing.
        /// </summary>
        public bool AssignFragment(FragmentHandler fragment) {
            float fragment_height       = fragment.GetWorldHeight();

            // Container and buffers take the scale of the fragment's current parent, so fragments
            // keep their size when moved between them.
            container.localScale        = fragment.transform.parent.localScale;
            buffer1.localScale          = fragment.transform.parent.localScale;
            buffer2.localScale          = fragment.transform.parent.localScale;


            fragment.AssignToNeedle(this, container);
            fragment.gameObject.layer   = LayerMask.NameToLayer(fragmentsLayer.ToString());

            TeleportFragmentToEdge(fragment, _fragments.Count % 2);

            _fragments.Add(fragment);

            return true;
        }

        /// <summary>
        /// Returns every piece of state to empty so the next AssignFragment starts a fresh strip
        /// with caps at zero.
        /// </summary>
        public void DespawnFragments() {
            _fragments.Clear();

            _shrink.active = false;
            _shrink.fragments1.Clear();
            _shrink.fragments2.Clear();
            _shrink.active = false;

            _scroll.Reset();
        
            _rolling.active = false;
            _rolling.force.Clear();

            _cape_top = 0f;
            _cape_bottom = 0f;

            _last_balanced_count = 0;

            // Destroy only takes effect after the current update, so childCount stays fixed while
            // each loop walks it by index.
            for (int i = 0; i < buffer1.childCount; i++) { Destroy(buffer1.GetChild(i).gameObject); }
            for (int i = 0; i < buffer2.childCount; i++) { Destroy(buffer2.GetChild(i).gameObject); }
            for (int i = 0; i < container.childCount; i++) { Destroy(container.GetChild(i).gameObject); }
            // Container and buffers go back to rest so new caps are measured from the needle
            // origin again.
            container.localPosition = new Vector3(0f, 0f, 0f);
            buffer1.localPosition = new Vector3(0f, 0f, 0f);
            buffer2.localPosition = new Vector3(0f, 0f, 0f);

            _sticked_cached = false;
        }

        internal void BeginSpawning() {
            // The last puzzle's ejection may have moved the container after DespawnFragments:
            // EndSpawning counts its offset from a container at rest.
            container.localPosition = new Vector3(0f, 0f, 0f);
        }

        internal void EndSpawning() {
            // Lifts the container by three quarters of worldHeight minus three spacings; for
            // example, worldHeight 10 and spacing 0.5 give 7.5 - 1.5 = 6 world units.
            ScrollContainerInWorld(worldHeight / 2f + worldHeight / 4f - worldSpacing * 3f);
            container.GetComponent<Ejectable>().distance = 20f;
        }
        #endregion

        #region Events
        public void OnDrag(PointerEventData eventData) {
            if (!Globals.Env.me.ux.InteractionsAllowed()) {
                return;
            }

            // Raw screen delta; the opposite needle is driven from inside ScrollNeedle.
            ScrollNeedle(eventData.delta, false);
        }

        public void OnBeginDrag(PointerEventData eventData) {
            if (!Globals.Env.me.ux.InteractionsAllowed()) {
                return;
            }

            StartScrollNeedle();
        }

        /// <summary>
        /// Has no interaction guard, so a drag always ends and drag_active is cleared.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData) {
            EndScrollNeedle();
        }

        public void OnPointerEnter(PointerEventData eventData) { }
        public void OnPointerExit(PointerEventData eventData) { }

        /// <summary>
        /// Wheel input is ignored while a shrink runs or a fragment is being dragged; the delta is
        /// capped to EDGE_DOWN..EDGE_UP (-1..1) and scaled by 30 as if it were a screen drag.
        /// </summary>
        public void OnScroll(PointerEventData eventData) {
            if (!Globals.Env.me.ux.InteractionsAllowed()) {
                return;
            }

            if (_shrink.active) {
                return;
            }

            if (Globals.Env.me.puzzle.dragging != null) {
                return;
            }

            float delta = eventData.scrollDelta.y;
            if (Globals.Env.me.options.GetInvertedScrolling()) {
                delta = -delta;
            }

            StartScrollNeedle();
            // The wheel runs a whole drag in one call. For example, a scrollDelta.y of 3 is
            // clamped to 1 and sent as a screen delta of (0, 30).
            ScrollNeedle(new Vector3(0f, Mathf.Clamp(delta, EDGE_DOWN, EDGE_UP)) * 30f, false, mouse_wheel: true);
            EndScrollNeedle();
        }

        /// <summary>
        /// A new drag activity is refused while a shrink animates or a scroll drag is in progress.
        /// </summary>
        public bool CanBeginDragActivity() {
            return !_shrink.active && !_scroll.drag_active;
        }

        public void StartScrollNeedle() {
            _scroll.Reset();
            _scroll.drag_active = true;
        }

        /// <summary>
        /// Does nothing when every fragment already fits on screen, which includes having no
        /// fragments, or while a shrink runs. The direct call forwards the unmodified delta with
        /// opposite set, so the mirrored needle negates it and does not call back.
        /// </summary>
        public void ScrollNeedle(Vector2 eventDelta, bool opposite, bool mouse_wheel = false) {

            if (IsSticked()) {
                return;
            }

            if (_shrink.active) {
                return;
            }

            // Pending boomerang effects on this needle's fragments are completed first, so they
            // settle before the strip moves.
            FinalizeAllFragmentBumerangs();

            Vector2 delta = eventDelta;
            if (opposite) {
                delta = -delta;
            }

            ScrollContainerOnScreen(delta * 1.5f, mouse_wheel: mouse_wheel);

            if (_scroll.scrollJournal.Count > 0) {
                ScrollRecord last = _scroll.scrollJournal[_scroll.scrollJournal.Count - 1];
                // Clears the journal on a change of direction, so it only holds the current
                // same-direction run. A zero y delta gives Math.Sign 0, which never equals
                // Mathf.Sign's ±1, so it clears as well.
                if (Mathf.Sign(last.delta.y) != Math.Sign(delta.y)) {
                    _scroll.scrollJournal.Clear();
                }
            }

            _scroll.scrollJournal.Add(new ScrollRecord { time = Time.time, delta = delta });

            drift_force_dir = Mathf.Sign(delta.y);
            drift_force = Mathf.Abs(delta.y) * 0.05f;

            if (!opposite) {
                float side = gameObject.name.Contains("left") ? -1f : 1f;
                side *= gameObject.name.Contains("1") ? -1f : 1f;

                side = gameObject.name.Contains("left") ? 1f : -1f;
            }

            if (!opposite) {
                opposite_needle.ScrollNeedle(eventDelta, opposite: true);
            }
        }

        /// <summary>
        /// Moves the container directly in world space and then realigns every fragment to the arc.
        /// It also turns the tagged corner effects by 60 per world unit, in a direction set by the
        /// scroll sign and the needle's name.
        /// </summary>
        private void ScrollContainerInWorld(float world_delta) {
            FinalizeAllFragmentBumerangs();

            Vector3 pos = container.position;
            pos.y += world_delta;
            container.position = pos;

            AdjustToArcAll();

            List<VFX.RotationVFX> targets = Globals.Env.me.vfx_supervisor.GetRotationsByTag(rotation_tag_corner);
            foreach (VFX.RotationVFX corner in targets) {
                // 60f was felt by hand using value 2f at first and checking xf.localScale on given VFX
                corner.Rotate(Mathf.Abs(world_delta) * 60, Mathf.Sign(world_delta) * GetWheelsRotationDir() * -1);
            }

            // Edge fragments wrap to the other end only until a soft balance has fixed the layout.
            if (_last_balanced_count == 0) {
                Rebalance();
            }
        }

        /// <summary>
        /// Derived from the object name: "left" gives -1, and a "1" in the name flips the sign, so
        /// "needle_left_1" yields 1.
        /// </summary>
        private float GetWheelsRotationDir() {
            float rotation_dir = gameObject.name.Contains("left") ? -1f : 1f;
            rotation_dir *= gameObject.name.Contains("1") ? -1f : 1f;

            return rotation_dir;
        }

        /// <summary>
        /// Subtracting the world point of the screen origin leaves only the world-space length of
        /// the delta, of which the y part is used.
        /// </summary>
        private void ScrollContainerOnScreen(Vector3 screen_delta, bool mouse_wheel) {

            Vector3 worldTouchZero = dragCamera.ScreenToWorldPoint(new Vector3(0, 0, 0)); 
            Vector3 worldTouchDelta = dragCamera.ScreenToWorldPoint(screen_delta); 
            float world_delta = (worldTouchDelta - worldTouchZero).y;

            _rolling.active = true;

            float sensitivity_ui = Globals.Env.me.options.GetSensitivity() - 0.5f;
            // With the option at 0.5 the sensitivity is 0.1. At 0 it is 0.1 - 0.5 * 0.1 * 1.9 =
            // 0.005, and at 1 it is 0.1 + 0.1 * 0.5 * 7 = 0.45, so the upper half of the range
            // scales much more steeply.
            float sensitivity = sensitivity_ui <= 0 ? DRAG_SENSITIVITY + sensitivity_ui * DRAG_SENSITIVITY * 1.9f : DRAG_SENSITIVITY + DRAG_SENSITIVITY * sensitivity_ui * 7f;

            // Wheel input uses AddForcePush and drags use AddForce.
            if (mouse_wheel) {
                _rolling.force.AddForcePush(new Vector2(0f, world_delta * sensitivity));
            }
            else {
                _rolling.force.AddForce(new Vector2(0f, world_delta * sensitivity));
            }
        }

        /// <summary>
        /// Stops momentum at once and discards drag state and the journal.
        /// </summary>
        public void InterruptScrolling() {
            _rolling.force.Clear();
            _rolling.active = false;

            _scroll.Reset();
        }

        /// <summary>
        /// Marks when the drag ended; the momentum already queued keeps rolling in LateUpdate.
        /// </summary>
        public void EndScrollNeedle() {
            _scroll.drag_active = false;
            _scroll.decay_active = true;
            _scroll.decay_started = Time.time;
        }

        /// <summary>
        /// True when all fragments are fully inside the window, including when there are none.
        /// </summary>
        public bool IsSticked() {
            if (FragmentsCountOnScreen() == _fragments.Count) {
                return true;
            }

            return false;
        }

        private void FinalizeAllFragmentBumerangs() {
            // Iterates over an array copy of the active boomerangs. Null entries are skipped, and
            // only those on a fragment owned by this needle are finalized.
            VFX.BumerangVFX[] bums = Globals.Env.me.ux.active_bums.ToArray();
            foreach (VFX.BumerangVFX bum in bums) {
                if (bum == null) {
                    continue;
                }

                FragmentHandler fragment = bum.GetComponent<FragmentHandler>();

                if (_fragments.Contains(fragment)) {
                    bum.TeleportAndFinalize();
                }
            }
        }

        /// <summary>
        /// Repeatedly moves the outermost fragment from the heavier side to the other end until the
        /// counts differ by at most one. For example, 5 above and 1 below becomes 4/2 and then 3/3.
        /// After 101 moves it logs an error and gives up.
        /// </summary>
        private void Rebalance() {

            int time_out = 100;

            while (true) {

                int up_count = GetFragmentsCountBehindCursor(EDGE_UP);
                int down_count = GetFragmentsCountBehindCursor(EDGE_DOWN);

                if (up_count - down_count > 1) {
                    ScrollEdge(EDGE_DOWN);
                }
                else if (down_count - up_count > 1) {
                    ScrollEdge(EDGE_UP);
                }
                else {
                    break; // Balanced
                }

                if (time_out-- == 0) {
                    Debug.LogError("Invalid case. Seems we hang here..");
                    break;
                }
            }
        }

        private int GetFragmentsCountBehindCursor(float edge) {

            // Centre of the visible window; a fragment exactly at this height is counted on
            // neither side.
            Vector3 pos_needle = _transform.position + new Vector3(0f, worldHeight / 2f, 0f); // Center moving in world

            int count = 0;
            foreach (FragmentHandler f in _fragments) {
                Vector3 pos_fragment = f.GetRealWorldPosition();
                if (edge == EDGE_UP && (pos_fragment.y > pos_needle.y)) {
                    count++;
                }
                if (edge == EDGE_DOWN && (pos_fragment.y < pos_needle.y)) {
                    count++;
                }
            }
            return count;
        }

        public void ReleaseFragment(FragmentHandler fragment, Vector3 prev_needle_rwpos, bool forced) {
            ReleaseFragmentInternal(fragment, prev_needle_rwpos, forced);
        }

        /// <summary>
        /// A fragment counts only if its whole height lies within needle y to needle y +
        /// worldHeight. With the needle at 0 and worldHeight 10, a fragment of height 2 centred at
        /// 9.5 spans 8.5 to 10.5 and is not counted.
        /// </summary>
        private int FragmentsCountOnScreen() {
            int count = 0;

            float world_start = _transform.position.y;

            float world_end = world_start + worldHeight;

            foreach (FragmentHandler f in _fragments) {
                float frg_height = f.GetWorldHeight();
                float frg_position = f.GetRealWorldPosition().y; // This is the center of fragment (meshes are pivoted on world center).

                if (frg_position + frg_height / 2f <= world_end && frg_position - frg_height / 2f >= world_start) {
                    count++; // Single is fully allocated - ie. visible.
                }
            }

            return count;
        }

        /// <summary>
        /// A forced release only drops the fragment and leaves the caps and layout as they are.
        /// Otherwise the gap of height plus spacing is closed 70% from above and 30% from below;
        /// height 2 and spacing 0.5 give 1.75 down and 0.75 up, which together make 2.5.
        /// </summary>
        private void ReleaseFragmentInternal(FragmentHandler frg, Vector3 prev_needle_rwpos, bool forced) {
            _fragments.Remove(frg);

            if (forced) {
                return;
            }

            _scroll.Reset();

            _shrink.active = true;

            _rolling.active = false;
            _rolling.force.Clear();

            float frg_height = frg.GetWorldHeight();

            float delta_down = (frg_height + worldSpacing) * 0.7f;
            float delta_up = (frg_height + worldSpacing) * 0.3f;

            _shrink.sourcePosition1 = buffer1.position;
            _shrink.targetPosition1 = buffer1.position - new Vector3(0f, delta_down, 0f);

            _shrink.sourcePosition2 = buffer2.position;
            _shrink.targetPosition2 = buffer2.position + new Vector3(0f, delta_up, 0f);

            _shrink.time_started = Time.time;

            // The caps shrink by the same amounts the buffers will move, so they still describe
            // the strip once the animation ends.
            _cape_top -= delta_down;

            _cape_bottom += delta_up;

            _shrink.fragments1.Clear();
            _shrink.fragments2.Clear();

            // Fragments are split by their height relative to prev_needle_rwpos. Setting
            // transform.parent keeps world positions, so nothing jumps when reparented.
            foreach (FragmentHandler f in _fragments) {
                if (f.GetRealWorldPosition().y > prev_needle_rwpos.y) {
                    _shrink.fragments1.Add(f);
                    f.transform.parent = buffer1;
                }
                else {
                    _shrink.fragments2.Add(f);
                    f.transform.parent = buffer2;
                }
            }
        }

        /// <summary>
        /// A running shrink takes priority over momentum and cancels it. Otherwise queued momentum
        /// is applied until its decayed delta reaches zero.
        /// </summary>
        private void LateUpdate() {
            if (_shrink.active) {
                if (_rolling.active) {
                    _rolling.active = false;
                    _rolling.force.Clear();
                }

                // Clamp01 returns exactly 1 once SHRINK_TIME has passed, which the equality test
                // below depends on.
                float factor = Mathf.Clamp01((Time.time - _shrink.time_started) / SHRINK_TIME);

                Vector3 before = buffer1.position;
                buffer1.position = Vector3.Lerp(_shrink.sourcePosition1, _shrink.targetPosition1, GetShrinkCurveAdjust(factor));
                buffer2.position = Vector3.Lerp(_shrink.sourcePosition2, _shrink.targetPosition2, GetShrinkCurveAdjust(factor));
                Vector3 after = buffer1.position;

                // The per-frame distance buffer1 moved, scaled by 350, turns the corner effects as
                // the strip closes up.
                float speed = (after - before).magnitude;

                List<VFX.RotationVFX> targets = Globals.Env.me.vfx_supervisor.GetRotationsByTag(rotation_tag_corner);
                foreach (VFX.RotationVFX corner in targets) {
                    corner.Rotate(speed * 350f, 0f);
                }

                if (factor == 1f) {
                    _shrink.active = false;

                    foreach (FragmentHandler f in _shrink.fragments1) {
                        f.transform.parent = container;
                    }

                    foreach (FragmentHandler f in _shrink.fragments2) {
                        f.transform.parent = container;
                    }

                    // If the strip fits within the window and no soft balance has happened yet, it
                    // is centred once. A strip taller than the window is rebalanced every time.
                    if (_cape_top - _cape_bottom <= worldHeight) {
                        if (_last_balanced_count == 0) {
                            SoftBalance();
                            _last_balanced_count = _fragments.Count;
                        }
                    }
                    else {
                        FinalizeAllFragmentBumerangs();
                        Rebalance();
                    }
                }

                AdjustToArcAll();
                return;
            }
            else if (_rolling.active) {

                Vector3 delta = _rolling.force.CalculateDecayedDelta(Time.deltaTime);
                if (delta == Vector3.zero) {
                    _rolling.active = false;
                    _rolling.force.Clear();
                }
                else {
                    ScrollContainerInWorld(delta.y);
                }
            }

            // While any fade is running, fragments are realigned to the arc each frame even when
            // nothing scrolls.
            if (Globals.Env.me.ux.fading_count > 0) {
                AdjustToArcAll();
            }
        }

        /// <summary>
        /// Centres the strip in the window by reusing the shrink animation with only buffer1
        /// moving. For example, caps -3..5 (midpoint 1) with worldHeight 10 and the container at
        /// rest give a shift of 4, and the caps become 1..9.
        /// </summary>
        private void SoftBalance() {
            Vector3 strip_center = _transform.position + container.localPosition + new Vector3(0f, _cape_bottom + (_cape_top - _cape_bottom) / 2f, 0f);
            Vector3 needle_center = _transform.position + new Vector3(0f, worldHeight / 2f, 0f);

            float dist = (needle_center - strip_center).y;

            _cape_top += dist;
            _cape_bottom += dist;

            // buffer1 is moved to the strip centre while still empty, before fragments are
            // parented to it, so they keep their world positions and then travel with it.
            buffer1.position = strip_center;

            _shrink.sourcePosition1 = strip_center;
            _shrink.targetPosition1 = needle_center;

            // Source and target are equal, so buffer2 stays put during this pass.
            _shrink.sourcePosition2 = buffer2.position;
            _shrink.targetPosition2 = buffer2.position;

            _shrink.time_started = Time.time;

            _shrink.fragments1.Clear();
            _shrink.fragments2.Clear();

            foreach (FragmentHandler f in _fragments) {
                _shrink.fragments1.Add(f);
                f.transform.parent = buffer1;
            }

            // Restarting the shrink makes LateUpdate animate the centring. When it ends
            // _last_balanced_count is already set, so it does not centre again.
            _shrink.active = true;
        }

        private float GetShrinkCurveAdjust(float f) {
            return shrink_curve.Evaluate(f);
        }

        /// <summary>
        /// First fragment uses no spacing. For example, heights 2 and spacing 0.5: the first goes
        /// to the bottom centred at -1 with _cape_bottom -2, and the second goes to the top centred
        /// at 1.5 with _cape_top 2.5.
        /// </summary>
        private void TeleportFragmentToEdge(FragmentHandler frg, float edge) {

            float frg_height = frg.GetWorldHeight();

            Vector3 pos_needle = _transform.position;

            float spacing = _fragments.Count == 0 ? 0f : worldSpacing;
            if (edge == EDGE_UP) {
                frg.SetRealWorldPosition(pos_needle + container.localPosition + new Vector3(0f, _cape_top + spacing + frg_height / 2f, 0f));
                _cape_top += spacing + frg_height;
            }
            else {
                frg.SetRealWorldPosition(pos_needle + container.localPosition + new Vector3(0f, _cape_bottom - spacing - frg_height / 2f, 0f));
                _cape_bottom -= spacing + frg_height;
            }

            AdjustToArc(frg);
        }

        /// <summary>
        /// Undoes an edge's growth by the fragment height plus spacing, before the fragment is
        /// re-placed on the other edge.
        /// </summary>
        private void ReleaseFragmentSpaceOnEdge(FragmentHandler frg, float edge) {
            float frg_height = frg.GetWorldHeight();

            if (edge == EDGE_UP) {
                _cape_top = _cape_top - (worldSpacing + frg_height);
            }
            else {
                _cape_bottom = _cape_bottom + (worldSpacing + frg_height);
            }
        }

        /// <summary>
        /// A positive dir moves the lowest fragment to the top; otherwise the highest moves to the
        /// bottom.
        /// </summary>
        private void ScrollEdge(float dir) {
            // Sticked
            if (dir > 0f) {
                FragmentHandler _e_down = GetEdgeFragment(EDGE_DOWN);
                ReleaseFragmentSpaceOnEdge(_e_down, EDGE_DOWN);
                TeleportFragmentToEdge(_e_down, EDGE_UP);
            }
            else {
                FragmentHandler _e_up = GetEdgeFragment(EDGE_UP);
                ReleaseFragmentSpaceOnEdge(_e_up, EDGE_UP);
                TeleportFragmentToEdge(_e_up, EDGE_DOWN);
            }
        }

        /// <summary>
        /// Returns the fragment with the highest y for a positive dir or the lowest for a negative
        /// one, keeping the first on ties, and null when there are none.
        /// </summary>
        private FragmentHandler GetEdgeFragment(float dir) {
            float top_world = (dir > 0) ? float.MinValue : float.MaxValue;
            FragmentHandler top_frg = null;
            foreach (FragmentHandler f in _fragments) {
                Vector3 fpos = f.GetRealWorldPosition();
                if ((dir > 0 && fpos.y > top_world) || (dir < 0 && fpos.y < top_world)) {
                    top_world = fpos.y;
                    top_frg = f;
                }
            }
            return top_frg;
        }

        private void AdjustToArcAll() {
            foreach (FragmentHandler frg in _fragments) {
                AdjustToArc(frg);
            }
        }

        /// <summary>
        /// Fragments being dragged are left alone. Only x changes: the needle x plus
        /// arc_curve(height / worldHeight) times the arc offset. A curve value of 0.5 with the arc
        /// 2 units to the right shifts the fragment 1 unit.
        /// </summary>
        private void AdjustToArc(FragmentHandler frg) {
            if (frg.IsDragging())
                return;

            if (arc_curve != null) {
                Vector3 origon_pos = _transform.position;

                Vector3 frg_pos = frg.GetRealWorldPosition();
                
                float frg_y_dist = frg_pos.y - origon_pos.y;
                float frg_x_dist = arc.position.x - _transform.position.x;

                frg_pos.x = origon_pos.x + arc_curve.Evaluate(frg_y_dist / worldHeight) * frg_x_dist;

                frg.SetRealWorldPosition(frg_pos);

            }
        }

        /// <summary>
        /// Shrink animation state. Pair 1 and fragments1 belong to buffer1, pair 2 and fragments2
        /// to buffer2; SoftBalance reuses it for centring.
        /// </summary>
        [Serializable]
        private class FallingState {
            public bool active;
            public float time_started;
            public Vector3 sourcePosition1;
            public Vector3 targetPosition1;
            public Vector3 sourcePosition2;
            public Vector3 targetPosition2;

            public List<FragmentHandler> fragments1 = new List<FragmentHandler>();
            public List<FragmentHandler> fragments2 = new List<FragmentHandler>();
        }

        [Serializable]
        private class RollingState {
            public ForceMomento force;
            public bool active;
        }

        /// <summary>
        /// Reset clears the flags and journal but leaves decay_started unchanged.
        /// </summary>
        [Serializable]
        private class ScrollState {
            public bool drag_active = false;
            public bool decay_active = false;
            public float decay_started = 0f;

            public List<ScrollRecord> scrollJournal = new List<ScrollRecord>();

            public void Reset() {
                drag_active  = false; 
                decay_active = false;

                scrollJournal.Clear();
            }
        }

        /// <summary>
        /// One scroll sample; the journal only compares the sign of the last delta.
        /// </summary>
        private struct ScrollRecord {
            public float time;
            public Vector2 delta;
        }
        #endregion

    }
}
