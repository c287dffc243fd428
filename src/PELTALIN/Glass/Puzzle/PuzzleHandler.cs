/*
 * Drives one glass puzzle session on screen: SpawnPuzzle builds a puzzle prefab, turns its
 * children into fragment handlers, outlines, clock blanks and spinning anchors, shuffles the
 * fragments and deals them to the needles, and restores any fragments saved as stuck for the
 * current difficulty. After that, fragment handlers call back into BeginFragmentDrag,
 * EndFragmentDrag and HandleFragmentStick. Update counts play time and handles Nightmare rotation
 * keys for the dragged fragment. Sticking the last counted fragment runs HandlePuzzleComplete,
 * which records the result and plays the timed reveal of the name and record blocks. DespawnPuzzle
 * tears down the instance and the cached bounds before another SpawnPuzzle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.VFX;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static PELTALIN.Glass.Puzzle.PuzzleSetup;
using Object = UnityEngine.Object;
using Random = System.Random;
using Button = PELTALIN.Glass.UX.Button;

namespace PELTALIN.Glass.Puzzle
{
    public class PuzzleHandler : MonoBehaviour
    {
        /// <summary>
        /// Depth step between layers, measured from the first needle's z: the top dragged fragment
        /// sits one step above the needle depth, while blanks and fragment layers sit two steps
        /// below and anchors three steps below.
        /// </summary>
        public const float TOP_FRAGMENT_DEPTH_SHIFT = 0.1f;
        /// <summary>
        /// Spin speed handed to each anchor's RotationVFX when the anchors are built.
        /// </summary>
        public const float ANCHOR_ROTATION_VELOCITY = 70;

        public Camera puzzleCamera;
        public List<NeedleHandler> needles;
        public TextMeshProUGUI progress_indicator;
        public TextMeshProUGUI progress_indicator_pcnt;
        public RawImage backround_profile;

        public ShineVFX progress_plate;
        public ShineVFX stand_plate;
        
        public Material anchor_material;

        public RectTransform complete_name_block;
        public RectTransform complete_name_play_btn;
        public RectTransform record_block;
        public TextMeshProUGUI final_new_record_label;
        public TextMeshProUGUI puzzle_name_2;
        public TextMeshProUGUI puzzle_desc;
        /// <summary>
        /// Set by SpawnPuzzle to false and by HandlePuzzleComplete to true; while true, Update
        /// stops the once-per-second refresh of the running time label.
        /// </summary>
        private bool puzzle_completed = false;
        /// <summary>
        /// Reset on every spawn and then copied from the completion result, so it is true only if
        /// the puzzle most recently spawned was finished for the first time.
        /// </summary>
        public bool complete_puzzle_for_the_first_time_before_exit = false;

        public GameObject handle_stick;
        public GameObject desc_plate_block;

        public GameObject side_dial_golds;

        public GameObject btn_diff_normal;
        public GameObject btn_diff_nightmare;

        public GameObject btn_time_record;

        public GameObject diff_desc_plate;
        public TextMeshProUGUI diff_caption;
        public TextMeshProUGUI diff_desc;
        public Color diff_color1;
        public Color diff_color2;

        public TextMeshProUGUI diff_cur_time;
        public TextMeshProUGUI diff_1_time;
        public TextMeshProUGUI diff_2_time;

        public const float ANCHOR_SCALE = 1.0f;
        public const float ANCHOR_SCALE_CLOCK = 1.0f;

        /// <summary>
        /// Always false in the shown code; when set, the first copy of each anchor is hidden right
        /// after it is built.
        /// </summary>
        private bool single_anchoring = false;

        public enum FragmentsLayer
        {
            Clock,
            FragmentsOnDrag,
            FragmentsOnNeedle
        }

        #region PUZZLE CONFIGURATION

        /// <summary>
        /// Both setup and _setup receive the same PuzzleSetup in SpawnPuzzle; DespawnPuzzle clears
        /// only setup, and setup is what ApplyHintVisibility checks to decide whether a puzzle is
        /// loaded.
        /// </summary>
        private PuzzleSetup setup = null;
        /// <summary>
        /// Card for the spawned puzzle; it carries the difficulty, the per-difficulty stuck
        /// fragment names, time invested and record seconds that this class reads and writes.
        /// </summary>
        private PuzzleCard spawn = null;
        private PuzzleEntrySetup _spawned_entry = null;
        private PuzzleEntryAssets _spawned_entry_assets = null;
        private PuzzleSetup _setup = null;
        /// <summary>
        /// The "Anchors" child of the spawned prefab; FindAnchor and HandleFragmentStick look
        /// anchors up under it by name.
        /// </summary>
        private Transform _anchors_root = null;
        /// <summary>
        /// Gates play-time counting in Update; ActivatePuzzle and DeactivatePuzzle set it, and
        /// completion clears it.
        /// </summary>
        private bool _puzzle_active = false;

        #endregion

        #region FRAGMENTS

        /// <summary>
        /// Order matters: it is shuffled at spawn, it decides which fragment goes to which needle,
        /// and the last entry is the top of the stack that UpdateStack lifts.
        /// </summary>
        private List<FragmentHandler> _fragments = new List<FragmentHandler>();

        #endregion

        #region FRAGMENT DRAGGING

        /// <summary>
        /// Fragment currently held by the pointer, set by BeginFragmentDrag and cleared by
        /// EndFragmentDrag; Update rotates it on Nightmare.
        /// </summary>
        public FragmentHandler dragging;
        /// <summary>
        /// When true the time label shows the running seconds, otherwise a localized caption;
        /// toggled by ToggleTimer.
        /// </summary>
        private bool show_timer = false;

        #endregion

        #region PROGRESS

        /// <summary>
        /// Loaded once from a text asset on the first country-host spawn and kept across later
        /// spawns, since DespawnPuzzle does not clear it.
        /// </summary>
        private List<int> master_drop = null;
        /// <summary>
        /// Number of fragments stuck to the clock in this session; compared with the entry's
        /// fragment count to detect completion.
        /// </summary>
        private int _sticked = 0;

        #endregion

        #region ACTIONS

        /// <summary>
        /// Seconds since the time label was last refreshed; Update refreshes at one second.
        /// </summary>
        private float refresh_timer = 0.0f;
        /// <summary>
        /// Key-repeat state for Nightmare rotation: press_idle is the hold delay before repeats
        /// begin, press_timer the time since the last repeat.
        /// </summary>
        private float press_timer = 0.0f;
        private float press_idle = 0.0f;

        #endregion

        #region ZOOMING

        public bool zooming = false;

        #endregion

        #region RELATIVE BOUNDS

        private Rect _relative_bounds = new Rect();
        /// <summary>
        /// Caches the glass rect computed by GetGlassRelativeBounds; cleared in DespawnPuzzle so
        /// the next puzzle computes its own.
        /// </summary>
        private bool _bounds_known = false;

        #endregion

        #region UNITY EVENTS

        void Awake()
        {

        }

        void Start()
        {
            
        
        }

        void Update()
        {
            // Nothing runs while the options or escape panel is open, so neither play time nor
            // rotation advances behind those panels.
            if (Env.me.ux.options_screen.activeSelf)
                return;
            
            if (Env.me.ux.escape_panel.activeSelf)
                return;
            
            if (Env.me.ux.InteractionsAllowed() && _puzzle_active)
            {
                if (null != spawn)
                {
                    // Time only starts counting once at least one fragment is stuck for the
                    // current difficulty, so idle time before the first placement is not charged.
                    if (spawn.last_sticked[spawn.diff].Count > 0)
                    {
                        spawn.invested_current[spawn.diff] += Time.deltaTime;
                    }
                }
            }
            
            //fragment sprite adjustments
            if (null != dragging)
            {
                // Rotating a dragged fragment is only possible on Nightmare difficulty.
                if (SpawnedPuzzle().diff == Diff.Nightmare)
                {
                    float scroll = Input.GetAxis("Mouse ScrollWheel");
                    if (scroll != 0)
                    {
                        // Each scroll event turns one step, opposite to the wheel's sign:
                        // scrolling up (positive) gives -1.
                        dragging.AddRotation(-1 * Math.Sign(scroll));
                    }
                
                    if (Input.GetKeyDown(KeyCode.A))
                    {
                        dragging.AddRotation(-1);
                        // A fresh press turns once and arms a 0.25 s delay before auto-repeat
                        // starts.
                        press_idle = 0.25f;
                        press_timer = 0;
                    }
				
                    if (Input.GetKeyDown(KeyCode.D))
                    {
                        dragging.AddRotation(1);
                        press_idle = 0.25f;
                        press_timer = 0;
                    }
				
                    // While A or D stays held, after the 0.25 s delay a step is applied every 0.05
                    // s or more; holding D for 0.4 s gives the initial step plus about three
                    // repeats, depending on frame timing since press_timer restarts at zero
                    // instead of carrying over the excess.
                    if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.D))
                    {
                        press_idle -= Time.deltaTime;
                        if (press_idle <= 0)
                        {
                            press_timer += Time.deltaTime;
                            if (press_timer >= 0.05f)
                            {
                                if (Input.GetKey(KeyCode.A))
                                    dragging.AddRotation(-1);
						
                                if (Input.GetKey(KeyCode.D))
                                    dragging.AddRotation(1);
						
                                press_timer = 0;
                            }
                        }
                    }
                }
            }
            //fragment sprite adjustments
            
            //update time?
            refresh_timer += Time.deltaTime;
            // Refreshes the time label about once a second until the puzzle is completed;
            // ToggleTimer sets the timer to 1 so the switch shows on the next frame.
            if (refresh_timer >= 1 && !puzzle_completed)
            {
                refresh_timer = 0;
                UpdateTime_InPlay();
            }
        }

        /// <summary>
        /// Shows the stored record for both difficulties, formatted as a time span.
        /// </summary>
        void UpdateTime_Records()
        {
            diff_1_time.text = Localization.me.FormatSpan(spawn.record_sec[Diff.Normal]);
            diff_2_time.text = Localization.me.FormatSpan(spawn.record_sec[Diff.Nightmare]);
        }

        /// <summary>
        /// Either shows the seconds invested on the current difficulty, rounded to whole seconds,
        /// or the localized caption when the timer is hidden.
        /// </summary>
        void UpdateTime_InPlay()
        {
            if (show_timer)
            {
                diff_cur_time.text = Localization.me.FormatSpan(Mathf.RoundToInt(spawn.invested_current[spawn.diff]));
                refresh_timer = 0;                
            }
            else
            {
                diff_cur_time.text = Localization.me.Localize("STR_COMPLETE_TIME");
            }
        }

        /// <summary>
        /// Used right after a real completion to show the time this run took next to the records.
        /// </summary>
        void UpdateTime_Compeleted(int invested)
        {
            UpdateTime_Records();
            diff_cur_time.text = Localization.me.FormatSpan(invested);
        }

        /// <summary>
        /// Used when the puzzle is opened already complete for viewing: shows the current
        /// difficulty's record instead of a run time.
        /// </summary>
        void UpdateTime_CompeletedZoomed()
        {
            UpdateTime_Records();
            diff_cur_time.text = Localization.me.FormatSpan(spawn.record_sec[spawn.diff]);
        }

        void UpdateTimer()
        {
            if (show_timer)
            {
                diff_cur_time.text = Localization.me.FormatSpan(Mathf.RoundToInt(spawn.invested_current[spawn.diff]));
                refresh_timer = 0;
            }
            else
            {
                diff_cur_time.text = Localization.me.Localize("STR_COMPLETE_TIME");
            }
        }

        #endregion

        /// <summary>
        /// Does nothing before a puzzle is spawned; otherwise passes the current starter-hint
        /// option to every fragment.
        /// </summary>
        public void ApplyHintVisibility()
        {
            if (null == setup)
                return;
            
            void apply()
            {
                foreach (FragmentHandler fragment in _fragments)
                {
                    fragment.ApplyHintVisibility(Env.me.options.GetStartersHintSetting(), false);
                }
            }
            
            apply();
        }

        #region PUZZLE SPAWNING / DE-SPAWNING
        public PuzzleCard SpawnedPuzzle()
        {
            return this.spawn;
        }

        public PuzzleEntrySetup SpawnedEntry()
        {
            return _spawned_entry;
        }
        
        /// <summary>
        /// Shows the anchor bound to this fragment, if the puzzle setup lists a binding for it.
        /// </summary>
        public void EnableAnchor(FragmentHandler frg)
        {
            var anchorGo = FindAnchor(frg);
            if (null != anchorGo)
            {
                anchorGo.SetActive(true);
            }
        }
        
        public void DisableAnchor(FragmentHandler frg)
        {
            var anchorGo = FindAnchor(frg);
            if (null != anchorGo)
            {
                anchorGo.SetActive(false);
            }
        }

        /// <summary>
        /// Matches the fragment's GameObject name against the setup's anchor bindings and returns
        /// the anchor child of that name under the Anchors root, or null when the fragment has no
        /// binding.
        /// </summary>
        GameObject FindAnchor(FragmentHandler frg)
        {
            var anch = _setup.anchors.FirstOrDefault(i => i.fragment == frg.name);
            if (null != anch)
            {
                return _anchors_root.Find(anch.anchor).gameObject;
            }

            return null;
        }
        
        public void ShowHandleStick()
        {
            handle_stick.SetActive(true);
        }
        
        public void HideHandleStick()
        {
            handle_stick.SetActive(false);
        }

        /// <summary>
        /// Builds a whole puzzle from its id; with zooming true the puzzle opens with all fragments
        /// stuck and the difficulty and record buttons disabled, for viewing only.
        /// </summary>
        public void SpawnPuzzle(string puzzle_id, bool zooming)
        {
            Debug.Log("PuzzleHandler.SpawnPuzzle(" + puzzle_id + ")");
            // A puzzle already loaded is torn down first so fragments and needles start empty.
            if (null != setup)
            {
                DespawnPuzzle();
            }

            complete_puzzle_for_the_first_time_before_exit = false;

            spawn = Env.me.meta.FindPuzzleByName(puzzle_id);
            _spawned_entry = Env.me.meta.FindPuzzleByCard(spawn);

            // Assets come either from the entry found in the meta data or, when assets load
            // asynchronously, from a resource named after the puzzle id with a "_config" suffix.
            if (!App.AsyncAssets())
            {
                _spawned_entry_assets = _spawned_entry.assets;
            }
            else
            {
                _spawned_entry_assets = Resources.Load<PuzzleEntryAssets>(puzzle_id + "_config");
            }

            GameObject puzzle = Object.Instantiate(_spawned_entry_assets.prefab);

            Transform puzzleTransform = puzzle.transform;
            // Keeping world position means the prefab keeps where it was authored in world space
            // after becoming a child of this handler.
            puzzleTransform.SetParent(transform, true);
            
            Destroy(handle_stick);


            // Passing true includes inactive renderers, so hidden parts of the prefab are
            // simplified too.
            foreach (var renderer in puzzle.GetComponentsInChildren<MeshRenderer>(true))
            {
                FragmentHandler.SimplifyMesh(renderer);
            }
            
            // The prefab must contain children named Fragments, Outlines and Blanks; Anchors and
            // Anchors2 are used only when Anchors exists and the country is not a shard host.
            Transform pivot = puzzleTransform.Find("Pivot");
            Transform fragments = puzzleTransform.Find("Fragments");
            Transform sketches = puzzleTransform.Find("Outlines");
            Transform blanks = puzzleTransform.Find("Blanks");

            Transform anchors = puzzleTransform.Find("Anchors");
            Transform anchors2 = puzzleTransform.Find("Anchors2");
            _anchors_root = anchors;

            _setup = puzzle.GetComponent<PuzzleSetup>();
            this.setup = _setup;
            puzzle_completed = false;
            
            float bindSurfaceDepth = needles[0].transform.position.z;
            // Example: if the first needle sits at z 5, blanks are placed at 4.8 and anchors at
            // 4.7.
            float fragmentsDepth = bindSurfaceDepth - TOP_FRAGMENT_DEPTH_SHIFT - TOP_FRAGMENT_DEPTH_SHIFT;

            var countryHost = spawn.Country().shardhost;

            int all = 0;
            
            // Each child of Fragments except "Curve" becomes a fragment handler, unless a
            // country-host filter below destroys it.
            for (int i = 0; i < fragments.childCount; i++)
            {
                var fragment = fragments.GetChild(i).gameObject;
                if (fragment.name == "Curve")
                    continue;
                
                
                // On shard-host countries only collected fragments are built: the number after the
                // first dot in the fragment name must appear among the first "collected" entries
                // of the master drop list.
                if (countryHost)
                {
                    var fragnum = int.Parse(fragment.name.Split('.')[1]);
                    
                    if (null == master_drop)
                    {
                        //load clock drop list data
                        master_drop =
                            Resources.Load<TextAsset>("Master/MasterDrops").text.Split(new string[] {"\n"},
                                StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                        // The drop list must hold exactly 88 distinct numbers, one per line;
                        // anything else throws and stops the spawn.
                        if (master_drop.Count != 88)
                        {
                            throw new Exception("Invalid master drop setup");
                        }
                            
                        if (master_drop.Distinct().Count() != 88)
                        {
                            throw new Exception("Invalid master drop setup - not distinct");
                        }
                    }

                    int collected = spawn.collected;
                    if (spawn.collected > 88)
                        spawn.collected = 88;

                    // Example: with collected 3, only fragments whose numbers are the first three
                    // list entries survive; collected above 88 is capped at the full list.
                    var masterlist = master_drop.GetRange(0, Math.Min(collected, 88));
                        
                    if (!masterlist.Contains(fragnum))
                    {
                        Destroy(fragment);
                        continue;
                    }
                }
                    
                
                // The outline with the same name as the fragment moves under it so it follows the
                // fragment, sits 0.01 further along z, and is renamed so it no longer carries the
                // fragment's exact name.
                var outline = sketches.Find(fragment.name);
                outline.parent = fragment.transform;
                Vector3 outlinePos = outline.transform.position; outlinePos.z += 0.01F;
                outline.transform.position = outlinePos;
                outline.name += "_outline";

                // An empty child at the fragment's own origin with identity rotation and unit
                // scale, named with a "_handle" suffix.
                var drag_proxy = new GameObject();
                drag_proxy.name = fragment.name + "_handle";
                drag_proxy.transform.parent = fragment.transform;
                drag_proxy.transform.localPosition = Vector3.zero;
                drag_proxy.transform.localRotation = Quaternion.identity;
                drag_proxy.transform.localScale = Vector3.one;

                // Setup is called before the handler is listed, and the list order here is only
                // temporary because it is shuffled below.
                FragmentHandler fragmentHandler = fragment.AddComponent<FragmentHandler>();
                fragmentHandler.Setup(this);
                _fragments.Add(fragmentHandler);
                all++;
            }
            
            //preconfigure clock overlay
            for (int i = 0; i < blanks.childCount; i++)
            {
                var blank = blanks.GetChild(i).gameObject;
                var meshRen = blank.GetComponent<MeshRenderer>();

                if (blank.name == "Overlay")
                {
                    meshRen.material = GetVFXMaterial("Overlay");
                }

                if (blank.name == "Blank")
                {
                    meshRen.material = GetVFXMaterial("Clock");
                }

                var blankPos = blank.transform.position;
                blankPos.z = fragmentsDepth;
                blank.transform.position = blankPos;
            }
            
            //preconfigure fragments overlay
            for (int i = 0; i < blanks.childCount; i++)
            {
                var blank = blanks.GetChild(i).gameObject;

                if (blank.name == "Blank")
                {
                }
            }
            //preconfigure

            if (null != anchors && !countryHost)
            {
                anchors2.Find("Curve").gameObject.SetActive(false);
                anchors.Find("Curve").gameObject.SetActive(false);
                
                for (int i = 0; i < anchors.childCount; i++)
                {
                    var anchor = anchors.GetChild(i).gameObject;
                    if (anchor.name == "Curve")
                        continue;
                    
                    var anchor2 = anchors2.Find(anchor.name).gameObject;
                    
                    // Both copies grow by 30 percent, get a spinning RotationVFX and the shared
                    // anchor material.
                    anchor.transform.localScale *= 1.3f;
                    anchor2.transform.localScale *= 1.3f;

                    foreach (var anchorCopy in new []{anchor, anchor2})
                    {
                        RotationVFX rotator = anchorCopy.AddComponent<RotationVFX>();
                        rotator.velocity = ANCHOR_ROTATION_VELOCITY;
                        rotator.global_throttle_resist_ratio = 0;
                        MeshRenderer meshRenderer = anchorCopy.GetComponent<MeshRenderer>();
                        meshRenderer.material = anchor_material;
                        Mesh mesh = anchorCopy.GetComponent<MeshFilter>().mesh;
                        Vector3[] vertices = mesh.vertices;
                        var bounds = mesh.bounds;
                        
                        // Only the Anchors copy gets its first four vertices rewritten as offsets
                        // from the mesh bounds center, keeping their z, and is then moved by the
                        // bounds center scaled by 100 minus its current local position, again
                        // keeping its z.
                        if (anchorCopy == anchor) //radar scale and repos factor
                        {
                            //adjust bounds
                            var z = anchorCopy.transform.localPosition.z;
                            for (int j = 0; j < 4; j++)
                            {
                                var dist = (bounds.center - vertices[j]) * ANCHOR_SCALE;
                                vertices[j] = new Vector3(dist.x, dist.y, vertices[j].z);
                            }
                            var pos = (bounds.center * 100) - anchorCopy.transform.localPosition;
                            anchorCopy.transform.localPosition = new Vector3(pos.x, pos.y, z);

                            if (single_anchoring)
                            {
                                anchorCopy.SetActive(false);
                            }
                        }

                        

                        // The fixed four-entry UV array means each anchor mesh must have exactly
                        // four vertices for the assignment to match.
                        Vector2[] uv = {
                            new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0)
                        };
                        mesh.uv = uv;
                        mesh.vertices = vertices;
                        // Bounds are recomputed because the vertices of the first copy were moved.
                        mesh.RecalculateBounds();
                    }
                
                    var anchorPos = anchor.transform.position;
                    anchorPos.z = fragmentsDepth - TOP_FRAGMENT_DEPTH_SHIFT;
                    anchor.transform.position = anchorPos;

                    // The fragment bound to this anchor receives the Anchors2 copy's transform;
                    // the Anchors copy is the one that gets hidden when the fragment is stuck.
                    if (null != _setup.anchors)
                    {
                        var bind = _setup.anchors.FirstOrDefault(p => p.anchor == anchor.name);
                        if (null != bind)
                        {
                            var fragment = FindFragment(bind.fragment);
                            fragment.AssignAnchor(anchor2.transform);
                        }
                    }
                }
                
            }

            // The glass rect is built from the fragments on the first call for this puzzle and then
            // kept until it is despawned, so it must come after all fragment handlers exist.
            Rect glassRect = GetGlassRelativeBounds();
            // The clock blank gets the entry's blank and gloss textures and a fixed render queue
            // of 2000; the overlay gets the portal texture with no gloss.
            GetVFX("Clock").main_tex = _spawned_entry_assets.blank;
            GetVFX("Clock").gloss_map = _spawned_entry_assets.gloss;
            GetVFX("Clock").Reset();

            GetVFX("Clock").GetMaterial().renderQueue = 2000;
            GetVFX("Overlay").main_tex = _spawned_entry_assets.portal;
            GetVFX("Overlay").gloss_map = null;
            GetVFX("Overlay").Reset();

            // All three glass layers share the entry's mask and glass textures.
            Texture2D glass_frag = _spawned_entry_assets.glass;
            GetGlassVFX("frg_on_clock").mask = _spawned_entry_assets.mask;
            GetGlassVFX("frg_on_clock").glass = glass_frag;
            GetGlassVFX("frg_on_clock").ApplyTextures();

            GetGlassVFX("frg_on_drag").mask = _spawned_entry_assets.mask;
            GetGlassVFX("frg_on_drag").glass = glass_frag;
            GetGlassVFX("frg_on_drag").ApplyTextures();

            GetGlassVFX("frg_complete").mask = _spawned_entry_assets.mask;
            GetGlassVFX("frg_complete").glass = glass_frag;
            GetGlassVFX("frg_complete").ApplyTextures();
            

            // Lead and needle VFX receive the rect that encloses all fragments, in relative
            // coordinates.
            GetVFX("frg_on_needle").SetRelativeBounds(glassRect);
            GetVFX("lead_on_needle").SetRelativeBounds(glassRect);

            GetVFX("lead_on_drag").SetRelativeBounds(glassRect);
            GetVFX("lead_on_clock").SetRelativeBounds(glassRect);
            GetVFX("lead_complete").SetRelativeBounds(glassRect);
            
            // All fragments start at the same depth; only later drags lift one above the others.
            UpdateStack(true);
            
            // 10,000 random swaps of two indices, which may be equal, shuffle the fragment order
            // that drives both stacking and needle dealing.
            Random random = new Random();
            int times = 10000;
            while (times-- > 0)
            {
                int i = random.Next(0, _fragments.Count);
                int j = random.Next(0, _fragments.Count);

                FragmentHandler swapper = _fragments[i];
                _fragments[i] = _fragments[j];
                _fragments[j] = swapper;
            }

            // Fragment names saved as stuck for the current difficulty are restored to the clock
            // before the rest is dealt.
            var new_prepositions = spawn.last_sticked[spawn.diff];
            
            Debug.Log("PuzzleHandler.SpawnPuzzle().prepositions=" + new_prepositions.Count);
            
            var fragment_prepositions = new_prepositions.Select(f => FindFragment(f)).ToList();

            // The stuck count restarts at zero for the new puzzle before saved fragments are stuck
            // back.
            _sticked = 0;
            foreach (var pre_fragment in new_prepositions)
            {
                FindFragment(pre_fragment).StickToClock(true);
            }
            
            foreach (var needle in needles)
            {
                needle.BeginSpawning();
            }
            
            // Anchored fragments are those named in the setup's anchor bindings, none on
            // shard-host countries; both groups drop fragments already restored to the clock.
            IEnumerable<FragmentHandler> anchored_fragments = countryHost ? new List<FragmentHandler>() : new List<FragmentHandler>(_setup.anchors.Select(f => FindFragment(f.fragment)));
            var other_fragments = _fragments.Where(f => !anchored_fragments.Contains(f));
            anchored_fragments = anchored_fragments.Except(fragment_prepositions);
            other_fragments = other_fragments.Except(fragment_prepositions);
            
            // Fragments are dealt round-robin over the first four needles, anchored ones first and
            // the counter continuing into the rest, skipping names the setup lists as
            // prepositions; with five anchored fragments they go to needles 0, 1, 2, 3, 0 and the
            // first other fragment goes to needle 1.
            int needleCount = 4;
            int dst = 0;
            foreach (var frg in anchored_fragments)
            {
                if (!_setup.prepositions.Contains(frg.name))
                {
                    needles[dst++ % needleCount].AssignFragment(frg);
                }
            }
            
            foreach (var frg in other_fragments)
            {
                if (!_setup.prepositions.Contains(frg.name))
                {
                    needles[dst++ % needleCount].AssignFragment(frg);
                }
            }
            
            // Every needle is bracketed by BeginSpawning and EndSpawning around the assignments.
            foreach (var needle in needles)
            {
                needle.EndSpawning();
            }

            UpdateProgressIndicator();

            record_block.gameObject.SetActive(false);
            complete_name_block.gameObject.SetActive(false);
            complete_name_play_btn.gameObject.SetActive(false);
            
            // A puzzle without its own background texture falls back to the PLACEHOLDER_back
            // resource.
            Texture2D back = _spawned_entry_assets.back;
            if (null == back)
            {
                back = Resources.Load<Texture2D>("PLACEHOLDER_back");
            }
            backround_profile.texture = back;
            
            ApplyHintVisibility();
            
            this.zooming = zooming;
            if (zooming)
            {
                // Viewing mode sticks every fragment and disables the difficulty and record
                // buttons so nothing changes the saved state.
                ForcePuzzleCompleted();
                
                btn_diff_normal.GetComponent<Button>().SetEnable(false);
                btn_diff_nightmare.GetComponent<Button>().SetEnable(false);
                
                btn_time_record.GetComponent<Button>().SetEnable(false);
            }
            else
            {
                btn_time_record.GetComponent<Button>().SetEnable(true);
                btn_diff_normal.GetComponent<Button>().SetEnable(true);
                btn_diff_nightmare.GetComponent<Button>().SetEnable(true);
            }
            
            // Localization keys come from the difficulty name in upper case, for example
            // Diff.Nightmare gives STR_DIFF_NIGHTMARE and STR_DIFF_NIGHTMARE_DESC.
            diff_caption.text = Localization.me.Localize("STR_DIFF_" + spawn.diff.ToString().ToUpper());
            diff_desc.text = Localization.me.Localize("STR_DIFF_" + spawn.diff.ToString().ToUpper()+"_DESC");
            diff_caption.color = (spawn.diff == Diff.Normal) ?  diff_color1 : diff_color2;
            
            // Only the button of the current difficulty is shown, so it acts as a toggle.
            btn_diff_normal.SetActive(spawn.diff == Diff.Normal);
            btn_diff_nightmare.SetActive(spawn.diff == Diff.Nightmare);
            
            diff_desc_plate.SetActive(false);
            
            UpdateTime_Records();
            if (zooming)
            {
                UpdateTime_CompeletedZoomed();
            }
            
            Debug.Log("PuzzleHandler.SpawnPuzzle().finished");
        }

        internal void HideDescription()
        {
            complete_name_block.gameObject.SetActive(false);
            complete_name_play_btn.gameObject.SetActive(true);
        }

        /// <summary>
        /// Switches the card's difficulty and swaps which of the two difficulty buttons is visible.
        /// </summary>
        public void ToggleDiff()
        {
            spawn.ToggleDiff();
            
            btn_diff_normal.SetActive(spawn.diff == Diff.Normal);
            btn_diff_nightmare.SetActive(spawn.diff == Diff.Nightmare);
        }

        /// <summary>
        /// Setting refresh_timer to 1 makes the next Update refresh the label at once with the new
        /// mode.
        /// </summary>
        public void ToggleTimer()
        {
            show_timer = !show_timer;
            refresh_timer = 1.0f;
        }

        public void ActivatePuzzle()
        {
            _puzzle_active = true;
        }

        public void DeactivatePuzzle()
        {
            _puzzle_active = false;
        }

        /// <summary>
        /// Needles release their fragments and the spawned prefab instance is destroyed; clearing
        /// the bounds cache lets the next puzzle compute its own glass rect.
        /// </summary>
        public void DespawnPuzzle()
        {
            Debug.Log("PuzzleHandler.DespawnPuzzle()");
            _fragments.Clear();
            foreach (var needle in needles)
            {
                needle.DespawnFragments();
            }

            Object.DestroyObject(setup.gameObject);
            setup = null;

            _spawned_entry_assets = null;
            _bounds_known = false;

            Env.me.ux.active_bums.Clear();
            
            Debug.Log("PuzzleHandler.DespawnPuzzle().finished");
        }
        
        #endregion
        #region PUZZLE COMPLETE

        /// <summary>
        /// Shows the count as stuck over total, for example "12/40".
        /// </summary>
        void UpdateProgressIndicator()
        {
            progress_indicator.text = Localization.me.LocalizeAndUpper("STR_PERCENT_COMPLETE");
            progress_indicator_pcnt.text = _sticked.ToString() + "/" + _fragments.Count.ToString();
        }

        /// <summary>
        /// Called when a fragment lands on the clock; outside viewing mode the name is saved once
        /// per difficulty and the total recorded, so a later spawn can restore it.
        /// </summary>
        public void HandleFragmentStick(FragmentHandler fragment)
        {
            if (!zooming)
            {
                if (!spawn.last_sticked[spawn.diff].Contains(fragment.name))
                {
                    spawn.last_sticked[spawn.diff].Add(fragment.name);
                    spawn.last_total = _fragments.Count;
                }
            }

            // The count rises on every call, while the saved name list ignores duplicates.
            this._sticked += 1;
            
            progress_plate.Highlight(null);
            stand_plate.Highlight(null);

            // The counter text updates after a 0.25 s delay.
            new ActionSequence(new ActionDelay(0.25f), new ActionCall(()=>{
                UpdateProgressIndicator();
            })).Start();
            
            GetVFX("frg_on_needle").Highlight(null);
            GetVFX("lead_on_needle").Highlight(null);

            GetVFX("lead_on_clock").Highlight(null);
            
            // The anchor bound to the stuck fragment is hidden, since it is no longer a target.
            var bind = setup.anchors.FirstOrDefault(i => i.fragment == fragment.name);
            if(bind != null)
                _anchors_root.Find(bind.anchor).gameObject.SetActive(false);

            // Completion compares against the entry's declared fragment count, not the number of
            // handlers built for this spawn.
            if (this._sticked >= this._spawned_entry.frags_count)
            {
                HandlePuzzleComplete();
            }
        }

        /// <summary>
        /// Stops time counting, locks the difficulty and record buttons and hides the result blocks
        /// before the timed reveal below shows them again.
        /// </summary>
        public void HandlePuzzleComplete()
        {
            DeactivatePuzzle();
            
            puzzle_completed = true;
            
            btn_diff_normal.GetComponent<Button>().SetEnable(false);
            btn_diff_nightmare.GetComponent<Button>().SetEnable(false);
            
            btn_time_record.GetComponent<Button>().SetEnable(false);

            record_block.gameObject.SetActive(false);
            complete_name_block.gameObject.SetActive(false);
            complete_name_play_btn.gameObject.SetActive(false);

            int old_record_sec = spawn.record_sec[spawn.diff];
            float invested = spawn.invested_current[spawn.diff];

            // Only a real run reports completion to the meta data and shows the run time; in
            // viewing mode the result stays as constructed and nothing is saved.
            CompleteResolution res = new CompleteResolution();
            if (!zooming)
            {
                res = Env.me.meta.CompletePuzzle(_spawned_entry.puzzle_name, true, false);
                
                UpdateTime_Compeleted(Mathf.RoundToInt(invested));

                complete_puzzle_for_the_first_time_before_exit = res.complete_puzzle_for_the_first_time;
            }

            foreach (var f in _fragments)
            {
                f.SetCompleteMaterials();
            }

            // If localizing the puzzle name yields a string starting with "?", the caption falls
            // back to "Untitled Puzzle".
            var puzzleName = Localization.me.Localize("STR_" + _spawned_entry.puzzle_name);
            if (puzzleName.StartsWith("?"))
                puzzleName = "Untitled Puzzle";
            puzzle_name_2.text = CountryHandler.CapSentence(puzzleName);
            puzzle_name_2.color = Env.me.lobby.CalcCaptionColor(_spawned_entry.color);
            
            var puzzleDesc = Localization.me.Localize("STR_" + _spawned_entry.puzzle_name + "_DESC");
            // The description is wrapped in double quotes, and for dlc values 1 and 2 it is
            // prefixed with the colored localized _NAME string and a colon.
            puzzleDesc = '"' + puzzleDesc + '"';
            if (_spawned_entry.dlc == 1 || _spawned_entry.dlc == 2)
            {
                puzzleDesc = "<color=#d7d6d1>" + Localization.me.Localize("STR_" + _spawned_entry.puzzle_name + "_NAME") +
                    "</color>: " + puzzleDesc;
            }

            puzzle_desc.text = puzzleDesc;
            puzzle_desc.color = Env.me.lobby.CalcDescriptionColor(_spawned_entry.color);

            if (!zooming)
            {
                // The record label shows the card's record for the current difficulty as read
                // after completion.
                if (res.beaten_record)
                {
                    this.final_new_record_label.text = Localization.me.Localize("STR_COMPLETE_NEW_RECORD") + " - " +
                                                       Localization.me.FormatSpan(spawn.record_sec[spawn.diff]);
                }
            }
            
            
            //play_complete_snd
            if (!zooming)
            {
                Env.me.sounds.PlaySound("puzzle_complete");
            }


            desc_plate_block.SetActive(true);
            
            (new ActionSequence(
                new ActionDelay(1.65f),
                new ActionAccord(
                    new ActionSequence(
                        new ActionDelay(0.75f),
                        new ActionCall(()=> {
                            //record
                            if (res.beaten_record)
                            {
                                record_block.gameObject.SetActive(true);
                                record_block.GetComponent<ScaleTween>().ResetTo(0);
                                record_block.GetComponent<ScaleTween>().Tween("Up", null);
                            }
                        }
                        )
                    ),
                    new ActionSequence(
                        new ActionDelay(4.35f),
                        new ActionCall(()=> {
                            //record
                            if (res.beaten_record)
                            {
                                record_block.GetComponent<ScaleTween>().Tween("Down", null);
                            }
                        }
                        )
                    ),
                    new ActionSequence(
                        new ActionDelay(0f),
                        new ActionCall(() =>
                        {
                            //name
                            complete_name_block.gameObject.SetActive(true);
                            complete_name_block.GetComponent<ScaleTween>().ResetTo(0);
                            complete_name_block.GetComponent<ScaleTween>().Tween("Up", null);
                        })
                    ),
                    new ActionSequence(
                        new ActionDelay(2f),
                        new ActionCall(() =>
                        {
                            // The achievement id is "ACH_" plus the entry's country tag in upper
                            // case, stored through Steamworks user stats.
                            Steamworks.SteamUserStats.SetAchievement("ACH_" + _spawned_entry.country_tag.ToUpper());
                            Steamworks.SteamUserStats.StoreStats();
                        })
                    )
                )
            )).Start();
        }
        
        /// <summary>
        /// Sticks every fragment of the handler found under the puzzle screen, with the same true
        /// argument used when restoring saved fragments.
        /// </summary>
        private void ForcePuzzleCompleted()
        {
            Env.me.ux.puzzle_screen.GetComponentInChildren<PuzzleHandler>().AllFragments()
                .ForEach(f => { f.StickToClock(true); });
        }
        
        #endregion

        #region ACCESS HELPERS

        GlassVFX GetGlassVFX(string name)
        {
            return FindVFXMaterial<GlassVFX>(name);
        }

        ShineVFX GetVFX(string name)
        {
            return FindVFXMaterial<ShineVFX>(name);
        }

        Material GetVFXMaterial(string name)
        {
            return FindVFXMaterial<ShineVFX>(name).GetMaterial();
        }

        /// <summary>
        /// Searches this object and its active children for the first component of type T whose
        /// GameObject has the given name; returns null when none matches.
        /// </summary>
        public T FindVFXMaterial<T>(string name) where T:MonoBehaviour
        {
            return this.GetComponentsInChildren<T>().FirstOrDefault(i => i.name == name);
        }

        /// <summary>
        /// Returns the live list, so callers see and affect the current stacking order.
        /// </summary>
        public List<FragmentHandler> AllFragments()
        {
            return _fragments;
        }

        /// <summary>
        /// Matches on the fragment's GetName result; returns null if no fragment has that id.
        /// </summary>
        public FragmentHandler FindFragment(string fragmentId)
        {
            return _fragments.FirstOrDefault(i => i.GetName() == fragmentId);
        }

        /// <summary>
        /// All fragments sit at the first needle's depth; with all_equal false the last entry is
        /// lifted one depth step above the rest.
        /// </summary>
        public void UpdateStack(bool all_equal)
        {
            float bindSurfaceDepth = needles[0].transform.position.z;
            for (int i = 0; i < _fragments.Count; i++)
            {
                _fragments[i].SetWorldDepth(i == _fragments.Count-1 && !all_equal
                    ? bindSurfaceDepth + TOP_FRAGMENT_DEPTH_SHIFT
                    : bindSurfaceDepth);
            }
        }

        /// <summary>
        /// Pulls the dragged fragment to the top of the stack at once.
        /// </summary>
        public void BeginFragmentDrag(FragmentHandler fragment)
        {
            dragging = fragment;
            MoveToTop(fragment);
        }

        public void EndFragmentDrag(FragmentHandler fragment)
        {
            dragging = null;
        }

        /// <summary>
        /// Shifts later fragments down by one and puts the given one last; the fragment must be in
        /// the list. Example: [A, B, C, D] with B gives [A, C, D, B].
        /// </summary>
        public void MoveToTop(FragmentHandler fragment)
        {
            var index = _fragments.IndexOf(fragment);
            
            for (int i = index; i < _fragments.Count - 1; i++)
            {
                _fragments[i] = _fragments[i + 1];                
            }

            _fragments[_fragments.Count - 1] = fragment;
            UpdateStack(false);
        }

        #endregion

        #region GLASS RECT

        /// <summary>
        /// Computed once per spawned puzzle as the union of the fragments' relative bounds,
        /// starting from min (1, 1) and max (0, 0) so values are expected in the 0 to 1 range.
        /// Example: fragments spanning (0.2, 0.3) to (0.5, 0.6) and (0.4, 0.1) to (0.9, 0.5) give x
        /// 0.2, y 0.1, width 0.7, height 0.5.
        /// </summary>
        Rect GetGlassRelativeBounds()
        {
            if (!_bounds_known)
            {
                Vector4 bounds = new Vector4(1, 1, 0, 0);
                foreach (var fragment in _fragments)
                {
                    var fb = fragment.GetRelativeBounds();
                    if (bounds.x > fb.min.x)
                    {
                        bounds.x = fb.min.x;
                    }

                    if (bounds.y > fb.min.y)
                    {
                        bounds.y = fb.min.y;
                    }

                    if (bounds.z < fb.max.x)
                    {
                        bounds.z = fb.max.x;
                    }

                    if (bounds.w < fb.max.y)
                    {
                        bounds.w = fb.max.y;
                    }
                }

                _relative_bounds = new UnityEngine.Rect(bounds.x, bounds.y, bounds.z - bounds.x, bounds.w - bounds.y);
                _bounds_known = true;
            }

            return _relative_bounds;
        }

        #endregion

        #region SCREEN HELPERS

        bool UseWideResolution()
        {
            return true;
        }

        #endregion

        #region BREAKER HELPERS

        public void ShowVFXOnFragmentStick(FragmentHandler fragmentHandler)
        {
            return;
        }

        public void ShowVFXOnFragmentDrag(FragmentHandler fragmentHandler)
        {
            return;
        }

        public void ShowVFXOnFragmentReturn(FragmentHandler fragmentHandler)
        {
            return;
        }

        #endregion
    }
}
