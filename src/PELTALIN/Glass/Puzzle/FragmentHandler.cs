/*
 * Controls one glass fragment of the puzzle. Setup rescales the fragment's mesh and outline around
 * their old bounds center and records where and how the fragment sits when solved, then adds drift
 * rotation, a boomerang scale effect, a glow and a touch collider. A needle holds the fragment
 * through AssignToNeedle, and the player drags it either with pointer drag events or in click
 * mode, where Update moves it and handles the drop. OnEndDrag either sticks the fragment to the
 * clock or animates it back to where the drag began. Setup must run before anything else, because
 * it fills _transform, _puzzleHandler, _bumer and the renderers that the other methods use.
 */
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.VFX;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PELTALIN.Glass.Puzzle {
	public class FragmentHandler :
	MonoBehaviour,
	IDragHandler,
	IBeginDragHandler,
	IEndDragHandler,
	IPointerClickHandler {
		/// <summary>
		/// Largest XY world distance between the drop point and _completedWorldPosition that
		/// OnEndDrag still accepts as a correct drop. Env.me.force_complete skips only this
		/// distance test.
		/// </summary>
		private const float COMPLETE_THRESHOLD_WORLD = 0.15f;
		private const float TOUCH_HANDLE_DISTANCE = 2.6f;
		private const float WORLD_SCALE_TEMPLATE = 0.0029249997f;
		/// <summary>
		/// Degrees per rotation step. rot_shift counts steps, so with 30 a full turn is 360/30 = 12
		/// steps, and rot_shift 12 or -24 counts as correctly rotated.
		/// </summary>
		private int rot_step = 30;
		/// <summary>
		/// Setup draws a drift speed uniformly between these two values and gives it a random sign,
		/// for example -3.4.
		/// </summary>
		private const float ROTATION_DRIFT_MIN = 2.6f;
		private const float ROTATION_DRIFT_MAX = 4.2f;
		private const float FRAGMENT_DRAG_BUM_TIME = 0.4f; // 0.4f
		private const float FRAGMENT_DRAG_RETURN_TIME = 0.5f;
		private const float FRAGMENT_DRAG_STICK_TIME = 0.25f; // 0.25f
		private const float DESKTOP_PUZZLE_ADJUST = 1.08f; // desktop: 1.08f

		private PuzzleHandler _puzzleHandler;
		private NeedleHandler _needleHandler;
		private Bounds _bounds;
		private MeshRenderer _meshr;
		private MeshRenderer _meshr_outline;
		private Mesh _mesh;
		private Transform _transform;
		private Transform _tfm_handle;
		/// <summary>
		/// World point of the mesh center before Setup recentered the vertices. OnEndDrag sets its
		/// z to the needle's depth before the stick animation.
		/// </summary>
		private Vector3 _completedWorldPosition;
		/// <summary>
		/// _before_drag_rwpos and _before_drag_rotation are saved in OnBeginDrag and are the target
		/// of the return animation.
		/// </summary>
		private Vector3 _before_drag_rwpos;
		private Quaternion _before_drag_rotation;
		/// <summary>
		/// Once set, drag events, ApplyHintVisibility and StickToClock return early. No shown code
		/// clears it.
		/// </summary>
		private bool _sticked = false;
		private bool _dragging = false;
		private bool _scrolling = false;
		/// <summary>
		/// Parent at Setup time, which ReleaseFromNeedle restores.
		/// </summary>
		private Transform _originParent;
		/// <summary>
		/// Share of the Curve mesh's bounds covered by the fragment's bounds, taken before
		/// rescaling.
		/// </summary>
		private Rect _relative_bounds; // in range [0, 1]

		private Vector3 _virtual_needle_wpos;
		private Quaternion _origin_w_rotation;
		private Vector3 _origin_l_rotation_euler;
		/// <summary>
		/// Larger of the rescaled bounds' height and width, multiplied by lossyScale.x.
		/// </summary>
		private float _origin_w_height;

		// local boom handler object to avoid shared usage corruption:
		private BumerangVFX _bumer;
		/// <summary>
		/// True while a BumerangVFX run started here is in progress. OnBeginDrag refuses to start a
		/// drag while it is set.
		/// </summary>
		private bool _booming = false;

		/// <summary>
		/// Mesh bounds center before recentering. Both the completed position and the anchor offset
		/// are derived from it.
		/// </summary>
		private Vector3 _prev_bounds_center;
		private Transform _anchor;

		// effect:
		private GameObject _glow;
		/// <summary>
		/// Touch shell on child 1. Its radius is remembered so that the return animation can
		/// restore it.
		/// </summary>
		private SphereCollider _touch_shell;
		private float _touch_shell_rad;
		/// <summary>
		/// Number of rot_step steps added on top of _origin_w_rotation.
		/// </summary>
		private int rot_shift;

		private const bool normalize_scale = false; // legacy
		private const bool NORMALIZE_HEIGHT = true;
		private bool opt_hide_cursor_when_dragging = true;

		private float _collider_scale = 1f;
		private bool _anchoredFragmentsVisible = false;
		private bool _hintFragmentsVisible = false;

		public string GetName() {
			return this.gameObject.name;
		}

		/// <summary>
		/// Losing focus mid-drag forces a drop through the return branch of OnEndDrag. Clearing
		/// click mode first stops Update from moving the fragment any further.
		/// </summary>
		private void OnApplicationFocus(bool focus) {
			if (_sticked == false &&
			_dragging &&
			focus == false) {
				_drag_by_click = false;
				this.OnEndDragWrapper(null, true); // drop on game lost focus
			}
		}

		public void Setup(PuzzleHandler puzzleHandler) {
			_puzzleHandler = puzzleHandler;
			_transform = this.transform;
			_tfm_handle = this.transform.Find(this.name + "_handle");
			_originParent = _transform.parent;
			_meshr = this.GetComponent<MeshRenderer>();
			_mesh = this.GetComponent<MeshFilter>().mesh;
			_bounds = _mesh.bounds;
			// Requires a sibling object named "Curve" with a MeshFilter. If it is missing, Find
			// returns null and the GetComponent call throws.
			var curve_mesh = _transform.parent.Find("Curve").GetComponent<MeshFilter>().mesh;
			var parent_bounds = curve_mesh.bounds;
			float parent_width = parent_bounds.max.x - parent_bounds.min.x;
			float parent_height = parent_bounds.max.y - parent_bounds.min.y;

			_relative_bounds = new Rect();
			// Example: Curve bounds x from -1 to 1 give width 2, so a fragment min.x of 0 maps to
			// (0 - -1) / 2 = 0.5.
			_relative_bounds.min = new Vector2((_bounds.min.x - parent_bounds.min.x) / parent_width, (_bounds.min.y - parent_bounds.min.y) / parent_height);
			_relative_bounds.max = new Vector2((_bounds.max.x - parent_bounds.min.x) / parent_width, (_bounds.max.y - parent_bounds.min.y) / parent_height);

			// keep scale to mesh initial:
			_prev_bounds_center = _bounds.center;

			var adj = WORLD_SCALE_TEMPLATE;
			if (_bounds.size.x > _bounds.size.y) {
				adj /= _bounds.size.x;
			}
			else {
				adj /= _bounds.size.y;
			}
			var base_scale_reverse = adj;

			// normalize mesh scale:
			adj = 1;
			if (normalize_scale) {
				adj = base_scale_reverse;
			}
			else {
				adj = GetGameScaleAdjust();
			}

			// MeshFilter.mesh gives this renderer its own mesh instance. Each vertex is shifted so
			// the old bounds center becomes the pivot, then scaled; for example, vertex (2,1) with
			// center (1,1) and adj 2 becomes (2,0).
			var new_vertices = _mesh.vertices;
			for (var i = 0; i < new_vertices.Length; ++i) {
				new_vertices[i] = (new_vertices[i] - _bounds.center) * adj;
			}
			_mesh.vertices = new_vertices;
			_mesh.RecalculateBounds();

			float adj2 = 1f;
			if (adj > 1f) {
				adj2 = 1f - 0.025f * adj;
			}
			else {
				adj2 = 1f + 0.06f / adj;
			}
			adj2 = 1f;
			// The outline is shifted by the main mesh's center, not its own, and scaled by the
			// same factor, so the two meshes stay aligned.
			var outline_mesh = _transform.Find(this.gameObject.name + "_outline").GetComponent<MeshFilter>().mesh;
			var new_vertices_outline = outline_mesh.vertices;
			for (var i = 0; i < new_vertices_outline.Length; ++i) {
				new_vertices_outline[i] = (new_vertices_outline[i] - _bounds.center) * adj * adj2;
			}
			outline_mesh.vertices = new_vertices_outline;
			outline_mesh.RecalculateBounds();

			// Reread the bounds, which are now centered on the local origin.
			_bounds = _mesh.bounds;

			// compute actual world height after scale fix:
			_origin_w_height = Mathf.Max(_bounds.size.y * _transform.lossyScale.x, _bounds.size.x * _transform.lossyScale.x);

			// Assumes child 0 carries the outline renderer.
			_meshr_outline = this.transform.GetChild(0).GetComponent<MeshRenderer>();

			SimplifyMesh(_meshr);
			SimplifyMesh(_meshr_outline);

			// Converts localPosition plus the old mesh center through this transform into a world
			// point.
			_completedWorldPosition = _transform.TransformPoint(_transform.localPosition + _prev_bounds_center);
			_origin_w_rotation = _transform.rotation;
			_origin_l_rotation_euler = this.transform.localEulerAngles;

			var rvfx = this.gameObject.AddComponent<PELTALIN.Glass.VFX.RotationVFX>();
			rvfx.velocity = Mathf.Sign(-1f + (float)Env.me.rnd.NextDouble() * 2f) * (ROTATION_DRIFT_MIN + (float)Env.me.rnd.NextDouble() * (ROTATION_DRIFT_MAX - ROTATION_DRIFT_MIN));
			rvfx.global_throttle_resist_ratio = 8f;
			rvfx.velocity_limit = 135f;
			_bumer = this.gameObject.AddComponent<BumerangVFX>();

			// The boomerang effect scales between the current scale and the current scale divided
			// by adj. StickToClock restores scale_max on a forced stick.
			_bumer.scale_max = _transform.localScale * (1f / adj);
			_bumer.scale_min = _transform.localScale;

			// effect that indicates error dropping:
			_glow = (GameObject)GameObject.Instantiate(Resources.Load("FragmentGlow"));
			_glow.transform.parent = _transform;
			_glow.transform.localPosition = new Vector3(0, 0, -0.001f);
			_glow.transform.localScale = _glow.transform.localScale * 1.5f;
			_glow.gameObject.AddComponent<RotationVFX>().velocity = 90f;

			SetOnNeedleMaterials();
			_collider_scale = 1.35f;
			// A temporary SphereCollider supplies a radius fitted to the mesh. That radius times
			// 10000 selects the enlargement: below 12 gives 2.2 (for example, radius 0.0011 gives
			// 11), below 15 gives 1.75, and anything else gives 1.35.
			var collider_orig = this.gameObject.AddComponent<SphereCollider>();
			if ((collider_orig.radius * 10000f) < 15f) {
				_collider_scale = 1.75f;
			}
			if ((collider_orig.radius * 10000f) < 12f) {
				_collider_scale = 2.2f;
			}

			collider_orig.radius *= _collider_scale;
			_touch_shell_rad = collider_orig.radius;
			// The enlarged radius moves to a collider on child 1, which becomes the hit area for
			// input.
			_touch_shell = _transform.GetChild(1).gameObject.AddComponent<SphereCollider>();
			_touch_shell.radius = _touch_shell_rad;
			GameObject.Destroy(collider_orig); // removes dependancy to IDrag* interfaces

			// initial rotation shift for Nightmare:
			if (_puzzleHandler.SpawnedPuzzle().diff == Diff.Nightmare)
				rot_shift = UnityEngine.Random.Range(0, 360 / rot_step);
			else
				rot_shift = 0;
		}

		// Actions for hotkeys:

		public void AddRotation(int v) {
			if (Env.me.options.GetInvertedRotation()) {
				v = -1 * v;
			}
			rot_shift += v;
			SyncWorldRotationInstantly();
		}

		private void SyncWorldRotationInstantly() {
			transform.rotation = GetTargetWorldRotation();
		}

		/// <summary>
		/// Example: rot_shift 3 adds 90 degrees around Z after the original world rotation.
		/// </summary>
		private Quaternion GetTargetWorldRotation() {
			return _origin_w_rotation * Quaternion.Euler(0, 0, rot_shift * rot_step);
		}

		private Quaternion GetTargetLocalRotation() {
			return Quaternion.Euler(0, 0, rot_shift * rot_step);
		}

		public static void SimplifyMesh(MeshRenderer mr) {
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			mr.receiveShadows = false;
		}

		/// <summary>
		/// Scales with the puzzle's fragment count; for example, 10 fragments give 0.82 * 10 * 0.87
		/// * 1.08 ≈ 7.70.
		/// </summary>
		private float GetGameScaleAdjust() {
			var Adj = 0.82f * _puzzleHandler.SpawnedEntry().fragments * 0.87f;
			Adj *= DESKTOP_PUZZLE_ADJUST;
			return Adj;
		}

		public bool HaveAnchor() {
			return (_anchor != null);
		}

		/// <summary>
		/// Resets rot_shift, rescales the anchor mesh with the same factor as the fragment, and
		/// parents the anchor to this fragment, offset by where its center lay relative to the
		/// fragment's old center.
		/// </summary>
		public void AssignAnchor(Transform anchor) {
			_anchor = anchor;
			this.rot_shift = 0;
			// hmm, we change mesh which is shared... risk of shared mesh bugs?
			var anchor_mesh = anchor.GetComponent<MeshFilter>().mesh;
			var bounds = anchor_mesh.bounds;
			var vertices = anchor_mesh.vertices;

			for (var i = 0; i < vertices.Length; ++i) {
				vertices[i] = (vertices[i] - bounds.center) * GetGameScaleAdjust() * 1f;
			}
			anchor_mesh.vertices = vertices;
			anchor_mesh.RecalculateBounds();

			var diff = _prev_bounds_center - bounds.center;
			diff.z = 0;

			anchor.parent = this.transform;

			var pos = anchor.transform.position;
			pos.z = this.transform.position.z + 0.02f;
			// Example: fragment center (1,0), anchor center (0.5,0) and adjust 2 give diff
			// (0.5,0), so the anchor's local position is (-1,0,0.001).
			pos = -diff * GetGameScaleAdjust();
			pos.z = 0.001f;
			anchor.transform.localPosition = pos;

			SetOnNeedleMaterials();
		}

		public Rect GetRelativeBounds() { // rect in uv space
			return _relative_bounds;
		}

		/// <summary>
		/// A forced stick snaps XY position, rotation, scale and materials directly. An unforced
		/// stick leaves those to the stick animation that OnEndDrag starts. Both paths release the
		/// fragment from the needle, remove the glow, the drift component and any SphereCollider,
		/// and notify the puzzle handler.
		/// </summary>
		public void StickToClock(bool forced) {
			if (_sticked)
				return;

			if (_anchor != null) {
				_anchor.gameObject.SetActive(false); // vanishes with any stick
			}

			GameObject.Destroy(_touch_shell.gameObject);

			SetLayer(PuzzleHandler.FragmentsLayer.Clock);
			_sticked = true;
			if (forced)
				SetOnClockMaterials();

			ReleaseFromNeedle(_before_drag_rwpos, forced);

			if (forced)
				_transform.position = new Vector3(_completedWorldPosition.x, _completedWorldPosition.y, _transform.position.z);
			_puzzleHandler.ShowVFXOnFragmentStick(this);

			if (forced) {
				DisableDrifting();
				_transform.rotation = _origin_w_rotation;
				_transform.localScale = _bumer.scale_max; // fix due to boom
			}

			if (_glow != null)
				GameObject.Destroy(_glow);

			GameObject.Destroy(this.GetComponent<RotationVFX>());
			GameObject.Destroy(this.GetComponent<SphereCollider>());

			_puzzleHandler.HandleFragmentStick(this);
		}

		private void Highlight() {
			if (_sticked) return; // do nothing on sticked fragments

		}

		private Material GetVFXMaterial(string name) {
			return GetVFX(name).GetMaterial();
		}
		private Material GetGlassVFXMaterial(string name) {
			return GetGlassVFX(name).GetMaterial();
		}
		private ShineVFX GetVFX(string name) {
			return _puzzleHandler.FindVFXMaterial<ShineVFX>(name);
		}
		private GlassVFX GetGlassVFX(string name) {
			return _puzzleHandler.FindVFXMaterial<GlassVFX>(name);
		}

		private void SetOnNeedleMaterials() {
			// The anchored material is used only when an anchor exists and anchored fragments are
			// currently shown.
			if (_anchor != null && _anchoredFragmentsVisible) {
				_meshr.material = GetVFXMaterial("frg_on_needle_anchored");
			}
			else {
				_meshr.material = GetVFXMaterial("frg_on_needle");
			}
			_meshr_outline.material = GetVFXMaterial("lead_on_needle");
		}

		/// <summary>
		/// Ignored after sticking. It shows or hides the anchor, tells the puzzle handler to match,
		/// and refreshes the materials.
		/// </summary>
		public void ApplyHintVisibility(bool anchoredFragmentsVisible, bool hintFragmentsVisible) {
			if (_sticked)
				return;
			_anchoredFragmentsVisible = anchoredFragmentsVisible;
			_hintFragmentsVisible = hintFragmentsVisible;
			if (_anchor != null) {
				_anchor.gameObject.SetActive(_anchoredFragmentsVisible);
				if (_anchoredFragmentsVisible) {
					_puzzleHandler.EnableAnchor(this);
				}
				else {
					_puzzleHandler.DisableAnchor(this);
				}
			}
			SetOnNeedleMaterials();
		}
		private void SetOnDragMaterials() {
			_meshr.material = GetGlassVFXMaterial("frg_on_drag");
			_meshr_outline.material = GetVFXMaterial("lead_on_drag");
		}
		private void SetOnClockMaterials() {
			_meshr.material = GetGlassVFXMaterial("frg_on_clock");
			_meshr_outline.material = GetVFXMaterial("lead_on_clock");
		}
		public void SetCompleteMaterials() {
			_meshr.material = GetGlassVFXMaterial("frg_complete");
			_meshr_outline.material = GetVFXMaterial("lead_complete");
			// The completed look hides the lead outline.
			_meshr_outline.gameObject.SetActive(false);
		}

		public void AssignToNeedle(NeedleHandler needleHandler, Transform newParent) {
			_needleHandler = needleHandler;
			// The random spin of 0–180 degrees is only visual. Rotation targets use
			// _origin_w_rotation from Setup, so the pick-up animation turns the fragment back.
			_transform.Rotate(new Vector3(0, 0, (float)Env.me.rnd.NextDouble() * 180f));
			_transform.parent = newParent;
			SetLayer(needleHandler.fragmentsLayer);
		}

		public void ReleaseFromNeedle(Vector3 before_release_rwpos, bool forced) {
			_transform.parent = _originParent;
			if (_needleHandler != null) {
				_needleHandler.ReleaseFragment(this, before_release_rwpos, forced);
			}
		}

		public Vector3 GetPosition() {
			return _transform.localPosition;
		}
		public Vector3 GetWorldPosition() {
			return _transform.position;
		}
		public Vector3 GetCompletedPosition() {
			return _transform.localPosition; // use local!!!, it have actual value from SetLocal...
		}

		public void SetPosition(Vector3 position) {
			_transform.localPosition = position;
		}

		// absolute, not used:
		public void SetWorldPosition(Vector3 position) {
			_transform.position = position;
		}

		// used for needle dragging
		public void SetRealWorldPosition(Vector3 position) {
			_transform.position = position;
		}

		public void SetVirutalNeedlePosition(Vector3 wpos) {
			_virtual_needle_wpos = wpos;
		}

		public Vector3 GetVirtualNeedlePosition() {
			return _virtual_needle_wpos;
		}

		public Vector3 GetRealWorldPosition() {
			return _transform.position;
		}

		public void SetWorldDepth(float z) {
			Vector3 pos = _transform.position;
			pos.z = z;
			_transform.position = pos;
		}

		public Boolean IsDragging() {
			return _dragging;
		}

		/// <summary>
		/// A null eventData means Update is calling in click mode, using _last_move_delta. The
		/// screen delta becomes a world move as the difference of two ScreenToWorldPoint results;
		/// only X and Y change, so depth is kept.
		/// </summary>
		public void OnDrag(PointerEventData eventData) {
			if (_drag_by_click && eventData != null) {
				return; // we drag to drop
			}
			if (_sticked) {
				return; // no drag for sticked fragment
			}

			if (_scrolling) {
				_needleHandler.ScrollNeedle(eventData.delta, false, false);
				return;
			}

			if (_dragging) {
				var puzzleCamera = _puzzleHandler.puzzleCamera;
				Vector3 prevMouseWorldPosition = puzzleCamera.ScreenToWorldPoint(new Vector3(0, 0, 0));

				var eventDataDelta = Vector2.zero;
				if (eventData == null) {
					eventDataDelta = _last_move_delta;
				}
				else {
					eventDataDelta = eventData.delta;
				}
				Vector3 mouseWorldPosition = puzzleCamera.ScreenToWorldPoint(eventDataDelta);

				Vector3 fragSceneWorldPos = _transform.position;
				var move = mouseWorldPosition - prevMouseWorldPosition;
				fragSceneWorldPos.x += move.x;
				fragSceneWorldPos.y += move.y;

				_transform.position = fragSceneWorldPos;
				return;
			}
		}
		/// <summary>
		/// Static, so all fragments share it: only one fragment can start a drag until OnEndDrag
		/// clears it.
		/// </summary>
		private static bool _something_in_drag = false;
		private const bool disable_quick_drag = false;

		public void OnBeginDrag(PointerEventData eventData) {
			if (_drag_by_click && eventData != null) {
				return; // we drag to drop
			}

			if (_sticked) {
				return; // no drag for sticked fragment
			}

			if (!Env.me.ux.InteractionsAllowed()) {
				return;
			}

			if (_booming)
				return; // one at a time

			if (Env.me.debug_dragging) {
				Debug.Log(string.Format("Evt 'OnBeginDrag' for {0}", this.name));
			}

			if (!_needleHandler.CanBeginDragActivity())
				return;

			Env.me.tutorial.Handle_FragmentDrag();

			// A right-button drag, or an initial drag at least three times more vertical than
			// horizontal while the needle is not stuck, scrolls the needle instead. For example,
			// delta (1,5) scrolls because 5 > 3. Click mode passes null and skips both checks.
			if (eventData != null && eventData.button == PointerEventData.InputButton.Right) {
				_needleHandler.StartScrollNeedle();
				_scrolling = true;
				return;
			}
			else {
				if (eventData != null && !_needleHandler.IsSticked()) {
					if (Mathf.Abs(eventData.delta.y) > 3f * Mathf.Abs(eventData.delta.x)) {
						_needleHandler.StartScrollNeedle();
						_scrolling = true;
						return;
					}
				}
			}

			// Checked only after the scroll cases, so a scroll can still start while this flag is
			// set.
			if (_something_in_drag)
				return;

			DisableDrifting();

			_booming = true;
			Env.me.sounds.PlaySound("glass_drag");
			var overbum = false;
			Vector3 rwpos = new Vector3();
			var hold_dragging_pos = false;
			_something_in_drag = true;
			// Pick-up animation toward the stepped target rotation. Its first callback switches to
			// the drag materials and its second clears _booming.
			_bumer.Run(GetTargetWorldRotation(), FRAGMENT_DRAG_BUM_TIME, overbum, rwpos, (_) => {
				SetOnDragMaterials();
			}, (_) => {
				_booming = false;
			}, ZoomDirection.In, dont_rotate: false, hold_dragging_pos: hold_dragging_pos);

			_needleHandler.InterruptScrolling();
			// Position and rotation saved here are where the return animation goes.
			_before_drag_rwpos = GetRealWorldPosition();
			_before_drag_rotation = _transform.localRotation;
			_puzzleHandler.BeginFragmentDrag(this);
			SetLayer(PuzzleHandler.FragmentsLayer.FragmentsOnDrag);
			_dragging = true;
			if (opt_hide_cursor_when_dragging)
				Env.me.HideCursor();
			_puzzleHandler.ShowVFXOnFragmentDrag(this);
		}

		private void DisableDrifting() {
			var rvfx = this.GetComponent<RotationVFX>();
			if (rvfx != null) rvfx.enabled = false;
		}
		private void EnableDrifting() {
			var rvfx = this.GetComponent<RotationVFX>();
			if (rvfx != null) rvfx.enabled = true;
		}

		private void SetLayer(PuzzleHandler.FragmentsLayer layer) {
			var new_layer = LayerMask.NameToLayer(layer.ToString());
			var parent_tfm = _transform;
			this.gameObject.layer = new_layer;
			var count = parent_tfm.childCount;
			for (var i = 0; i < count; ++i) {
				parent_tfm.GetChild(i).gameObject.layer = new_layer;
			}
		}

		private bool _forced_drop = false;

		/// <summary>
		/// The forced flag lasts only for this one OnEndDrag call.
		/// </summary>
		private void OnEndDragWrapper(PointerEventData eventData, bool forced_drop) {
			this._forced_drop = forced_drop;
			this.OnEndDrag(eventData);
			this._forced_drop = false;
		}

		public void OnEndDrag(PointerEventData eventData) {
			if (_drag_by_click && eventData != null) {
				return; // we drag to drop
			}

			if (_sticked) {
				return; // no drag for sticked fragment
			}

			if (Env.me.debug_dragging) {
				Debug.Log(string.Format("Evt 'OnEndDrag' for {0}", this.name));
			}

			if (_scrolling) {
				_needleHandler.EndScrollNeedle();
				_scrolling = false;
				return;
			}

			if (_dragging) {
				if (opt_hide_cursor_when_dragging)
					Env.me.ShowCursor();
				Vector2 targetPosition = new Vector2(_completedWorldPosition.x, _completedWorldPosition.y);
				Vector2 currentPosition = new Vector2(_transform.position.x, _transform.position.y);
				_something_in_drag = false;
				// Rotation is wrong when rot_shift is not a multiple of 12; for example, 3 fails
				// while 0, 12 and -12 pass.
				var fragment_bad_rotation = (rot_shift != 0 && rot_shift % (360 / rot_step) != 0);
				
				// A drop returns when it is too far away (unless force_complete), badly rotated,
				// or forced. force_complete does not override the last two conditions.
				if ((!Env.me.force_complete &&
					(currentPosition - targetPosition).magnitude > COMPLETE_THRESHOLD_WORLD) ||
					(fragment_bad_rotation || _forced_drop)
					) {
					// return to original position
					_booming = true;
					Env.me.sounds.PlaySound("glass_error");
					Env.me.puzzle.EndFragmentDrag(this);
					// When the return animation finishes, it restores the needle layer, drift and
					// the touch-shell radius, and clears _booming.
					_bumer.Run(_before_drag_rotation, FRAGMENT_DRAG_RETURN_TIME, true /* boomerang to origin */, _before_drag_rwpos, (_) => {
						SetOnNeedleMaterials();
					}, (_) => {
						SetLayer(_needleHandler.fragmentsLayer);
						_puzzleHandler.ShowVFXOnFragmentReturn(this);
						EnableDrifting();
						_booming = false;
						_touch_shell.radius = _touch_shell_rad;
					}, ZoomDirection.Out /*unboom direction */, dont_rotate: false, hold_dragging_pos: false);
				}
				else {
					// _booming is set before StickToClock so new drags stay blocked until the
					// stick animation destroys _bumer.
					_booming = true;
					StickToClock(forced: false);
					Env.me.sounds.PlaySound("glass_stick");
					Env.me.tutorial.Handle_FragmentStick(_anchor != null);
					Env.me.puzzle.EndFragmentDrag(this);
					// The stick animation ends at the needle's depth.
					_completedWorldPosition.z = _needleHandler.transform.position.z;

					_bumer.Run(_origin_w_rotation, FRAGMENT_DRAG_STICK_TIME, true /* boomerang to origin */, _completedWorldPosition,
						(_) => {
							SetOnClockMaterials();
						},
						(_) => {
							_puzzleHandler.UpdateStack(true);
							_booming = false;
							GameObject.Destroy(_bumer);
						}, ZoomDirection.None, dont_rotate: true, hold_dragging_pos: false);
				}

				_dragging = false;
				return;
			}
		}

		public float GetWorldHeight() {
			return _origin_w_height;
		}

		public Bounds GetBounds() { // local
			return _bounds;
		}

		public float GetWorldScaleAdjust() {
			return _transform.lossyScale.x;
		}
		/// <summary>
		/// Enters click mode. OnBeginDrag(null) may still refuse; in that case the next mouse press
		/// in Update ends the mode without a drop, because _dragging stays false.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData) {
			if (_dragging == false && _drag_by_click == false) {
				_drag_by_click = true;
				OnBeginDrag(null);
			}
		}

		/// <summary>
		/// Order matters. In Nightmare, a right press while dragging rotates and returns before the
		/// click-mode check, so it does not drop unless the exclusive-rotation option is on.
		/// Otherwise, in click mode any button press drops, with right and middle forcing a return,
		/// and between presses Env.mouse_delta drives OnDrag.
		/// </summary>
		void Update() {
			if (this._dragging && Input.GetMouseButtonDown(1) && !Env.me.options.GetExclusiveRotation()) {
				if (_puzzleHandler.SpawnedPuzzle().diff == Diff.Nightmare) {
					AddRotation(1);
					return;
				}
			}

			if (_drag_by_click) {
				if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) {
					this.OnEndDragWrapper(null, Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)); // quickdrop w/ right/middle click
					_drag_by_click = false;
					return;
				}
			}

			if (_dragging && _drag_by_click) {
				_last_move_delta = Env.mouse_delta;
				OnDrag(null);
			}
		}
		/// <summary>
		/// Delta that OnDrag uses when it is called with null eventData.
		/// </summary>
		private Vector2 _last_move_delta = default(Vector2);
		private bool _drag_by_click = false;
	}
}
