/*
 * Drives a zoomable, draggable world-map globe that shows country bulbs and the roads between
 * them. SpawnBulbs first turns spline children of RoadsRoot into chains of point objects. It then
 * places a bulb prefab under each "c_" node that has a puzzle, and turns each "r_A_B" chain into
 * RawImages stored under both direction keys. Road looks come from ResolveRoadStatus, which reads
 * puzzle completion. The Animate methods only fill the shared ZoomState and RollState records;
 * Update advances them each frame in UpdateTweens and otherwise applies decaying drag momentum
 * from the static ForceMomento. Update does nothing until a country tag is set, and rolling
 * de-focuses the previous tag, so AnimateIntro is expected to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.VFX;
using PELTALIN.Libraries;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace PELTALIN.Glass.Meta
{
    /// <summary>
    /// One component owns the globe transforms, the bulb and road lookup tables and the tween
    /// state. All lookups are keyed by bare country tags, which are node names with the "c_" prefix
    /// removed.
    /// </summary>
    public class GlobeHandler : MonoBehaviour
    {
        public List<RegionSetup> regions;
        
        [Serializable]
        public class RegionSetup
        {
            public string name;
            public float scale_adjust;
            public float scale_out_adjust;
        }

        private const float GLOBE_SHRINKED_SCALE = 1f;
        private const float FOCUS_OFFSET = 0f;
        /// <summary>
        /// Base drag multiplier; AddDragDelta scales it by the user's sensitivity option before
        /// feeding the force accumulator.
        /// </summary>
        private const float DRAG_SENSITIVITY = 784f;
        private const float GLOBE_SCALE = 0.92f;
        private const float PIVOT_DISTANCE_RATIO = 0.7f;
        private const float TIME_ROLL_INTRO = 1.35f;
        private const float TIME_ZOOM_INTRO = 1.35f;
        private const float TIME_ROLL = 2f;
        private const float TIME_ZOOM_ROLL = 0.6f;
        private const float TIME_ZOOM_FOCUS = 1.3f;
        private const float TIME_ZOOM_ENTER = 1.2f;
        /// <summary>
        /// Zoom targets passed to TweenZoom; SetGlobeScale later multiplies each of them by the
        /// drift factor and GLOBE_SCALE.
        /// </summary>
        private const float SCALE_ZOOM_FOCUS = 1f;
        private const float SCALE_ZOOM_ROLL = 0.92f;
        private const float SCALE_ZOOM_INTRO = 0.7f;
        private const float SCALE_ZOOM_ENTER = 1.5f;
        private const bool USE_DRIFT_ROTATION = false;
        private const bool USE_DRIFT_ZOOM = true;
        private const bool USE_ZOOM_TWEEN = true;
        private const float DRIFT_ROTATION_ANGLE_MIN = -4f;
        private const float DRIFT_ROTATION_ANGLE_MAX = 4f;
        private const float DRIFT_ROTATION_VELOCITY = 0.1f;
        private const float DRIFT_ZOOM_MIN = 0.97f; 
        private const float DRIFT_ZOOM_MAX = 1.03f;
        private const float DRIFT_ZOOM_VELOCITY = 0.2f;
        private const float MOBILE_PIMP_SIZE = 1.4f;
        private const float CONTROLLER_SENSITIVITY = 5f;

        public AnimationCurve Zoom_Intro;
        public AnimationCurve Zoom_Outro;
        public AnimationCurve Zoom_Roll;
        public AnimationCurve Zoom_Focus;
        public AnimationCurve Zoom_Enter;
        public AnimationCurve Roll_Intro;
        public AnimationCurve Roll_Roll;
        public AnimationCurve wheels_curve;
        public AnimationCurve pimp_curve;
        public Texture2D road_default;
        public Texture2D road_complete;
        public Texture2D road_invite;
        public Texture2D road_disabled;
        public Color road_default_color;
        public float road_default_scale;
        public Color road_invite_color;
        public float road_invite_scale;
        public Color road_complete_color;
        public float road_complete_scale;
        public Color road_disabled_color;
        public float road_disabled_scale;
        
        public Camera globeCam;
        public Canvas WorldMapCanvas;
        public RawImage WorldMapImage;
        public Transform BulbsAnimationsRoot;
        public Transform RoadsRoot;
        public Transform BulbsRoot;
        public RectTransform globe_container;
        public RectTransform globe_root;
        
        /// <summary>
        /// Set by AddDragDelta and cleared by AnimateRollToCountry, so a roll to the already
        /// focused country still runs after the user has dragged the map away.
        /// </summary>
        private bool _dejusted;
        private GameObject _selector;
        /// <summary>
        /// Tag of the focused country; Update returns early while it is null, and BackToBussiness
        /// rolls back to it.
        /// </summary>
        private string _countryTag;

        /// <summary>
        /// Zoom and roll tweens are plain records: the Animate methods write them and UpdateTweens
        /// reads them every frame.
        /// </summary>
        private ZoomState _zoomState = new ZoomState();
        private RollState _rollState = new RollState();
        /// <summary>
        /// Loaded lazily by GetCountryOffset on first use and rewritten by SaveCountryPosition.
        /// </summary>
        private PositionsList _positions;

        /// <summary>
        /// Both maps are filled together by SpawnBulbs and keyed by bare tag; _bulbs_roots holds
        /// the map node whose local position marks the country.
        /// </summary>
        private Dictionary<string, CountryHandler> _bulbs = new Dictionary<string, CountryHandler>();
        private Dictionary<string, RectTransform> _bulbs_roots = new Dictionary<string, RectTransform>();
        /// <summary>
        /// Multiplier that DriftZoom keeps between DRIFT_ZOOM_MIN and DRIFT_ZOOM_MAX and that
        /// SetGlobeScale applies on top of the tweened zoom.
        /// </summary>
        private float _zoom_drift = 1f;
        /// <summary>
        /// Keyed "from_to". Each physical road appears twice, once as "A_B" with points in child
        /// order and once as "B_A" with the same RawImages reversed.
        /// </summary>
        private Dictionary<string, List<RawImage>> _roads = new Dictionary<string, List<RawImage>>();
        /// <summary>
        /// Static, so all instances share one momentum accumulator; it is created in Awake and
        /// drained in UpdateTweens.
        /// </summary>
        public static ForceMomento _force_momento;
        private Vector3 MAGIC_SHIFT = new Vector3(318, 33, 0);
        private Vector3 NON_MAGIC_SHIFT = new Vector3(30, 0, 0);
        /// <summary>
        /// Numbers the placeholder names that BuildSplineRoads gives to splines whose ends do not
        /// both sit on a country.
        /// </summary>
        private int road_counter;

        /// <summary>
        /// One active zoom at a time; a new TweenZoom overwrites every field, including a pending
        /// after callback.
        /// </summary>
        private class ZoomState
        {
            public enum Phase
            {
                Idle,
                Active
            }

            public Phase phase;
            public float phase_started;
            public float phase_time;
            public float zoom_from;
            public float zoom_to;
            public float zoom_cur;
            public AnimationCurve curve;
            public Action after;
        }

        /// <summary>
        /// Same scheme as ZoomState, but it interpolates a focus point that SetGlobeFocus turns
        /// into a container offset.
        /// </summary>
        private class RollState
        {
            public enum Phase
            {
                Idle,
                Active
            }

            public Phase phase;
            public float phase_started;
            public float phase_time;
            public Vector3 source;
            public Vector3 target;
            public Vector3 current;
            public AnimationCurve curve;
            public Action after;
        }

        public GameObject Selector()
        {
            return _selector;
        }

        private void Awake()
        {
            // Created in Awake so it exists before any drag or frame update reads it; the decay
            // curve comes from the shared UX settings.
            _force_momento = new ForceMomento(0.8f, 1f / 75f, Env.me.ux.decay_curve);
        }

        /// <summary>
        /// Turns each RoadsRoot child named "sroad..." into a new road object filled with point
        /// children sampled along its Bezier spline. It must run while country nodes still carry
        /// their "c_" prefix, which is why SpawnBulbs calls it before renaming them. Each spline is
        /// tried in both directions, and a direction is kept only when the destination country's
        /// puzzle requires the source country.
        /// </summary>
        private void BuildSplineRoads()
        {
            // Keyed by bare tag; Dictionary.Add throws if two "c_" nodes share a tag.
            var nodes = new Dictionary<string, RectTransform>();
            
            foreach (var crt in globe_container.GetComponentsInChildren<RectTransform>().ToArray())
            {
                var name = crt.name;
                if (name.StartsWith("c_"))
                {
                    name = name.Replace("c_", string.Empty);
                    nodes.Add(name, crt);
                }
            }

            foreach (var node in RoadsRoot.GetComponentsInChildren<Transform>().ToArray())
            {
                var name = node.name;

                // Maps a world point into BulbsRoot space, drops z, and returns the first node
                // whose localPosition lies within 100 units, or null when none does.
                Func<Vector3, RectTransform> FindNode = wpos =>
                {
                    var mpos  = BulbsRoot.InverseTransformPoint(wpos);
                    mpos.z = 0;
                    return nodes.Values.FirstOrDefault(i =>
                    {
                        return (new Vector3(i.localPosition.x, i.localPosition.y, 0) - mpos).magnitude < 100f;
                    });
                }; 
                
                Action<Vector3, Vector3, float, float> BuildCurve = (wpos1, wpos2, f1, f2) =>
                {
                    var node1 = FindNode(wpos1);
                    var node2 = FindNode(wpos2);

                    string road_name = null;
                    bool shouldBuild = true;
                    // Both ends matched: the road is named from the country at wpos1 to the
                    // country at wpos2, and FindCountry failing for either end throws.
                    if (node1 != null && node2 != null)
                    {
                        var c1 = Cfg.me.FindCountry(node1.name.Replace("c_", string.Empty));
                        var c2 = Cfg.me.FindCountry(node2.name.Replace("c_", string.Empty));
                        if (c1 == null) throw new Exception("Cannot find country " + node1.name.Replace("c_", string.Empty));
                        if (c2 == null) throw new Exception("Cannot find country " + node2.name.Replace("c_", string.Empty));
                        // Searches for a puzzle of country c2 whose country lists c1 as required.
                        // The reverse BuildCurve call swaps the roles, so at most the dependency
                        // direction, or both directions when each country requires the other,
                        // produce a road.
                        var puzzle = Cfg.me.puzzles_cfg.FirstOrDefault(i =>
                        {
                            return Cfg.me.FindCountry(i.country_tag).required.Contains(c1.country_tag) && i.country_tag == c2.country_tag;
                        });
                        shouldBuild = puzzle != null;
                        road_name = "r_" + c1.country_tag + "_" + c2.country_tag;
                    }
                    else
                    {
                        // An unmatched spline is kept only on the forward call (f1 == 0), so it
                        // yields one road. The first operand reads the counter before incrementing
                        // it: with road_counter at 0 the name is "r_Reserved0_Reserved1" and the
                        // counter ends at 1.
                        shouldBuild = f1 == 0f;
                        road_name = "r_Reserved" + (road_counter++) + "_Reserved" + road_counter;
                    }
                    
                    if (!shouldBuild) return;
                    
                    var curve = node.GetComponent<BezierSolution.BezierSpline>();
                    // Arc length approximated from 50 samples; it sets the parameter step below.
                    var length = curve.GetLengthApproximately(0f, 1f, 50);
                    // Minimum world distance between consecutive points; AddPoint drops samples
                    // closer than this to the last kept one.
                    var DENSITY = 0.07f;

                    var road = new GameObject(road_name, typeof(RectTransform));
                    road.transform.SetParent(RoadsRoot);
                    road.transform.localPosition = Vector3.zero;
                    road.transform.localScale = Vector3.one;

                    var pos = curve.GetPoint(0);
                    var node_pos = node.transform.localPosition;
                    var rcounter = 100;

                    // The first sample is compared against the world origin, so a start point
                    // within DENSITY of the origin is skipped.
                    Vector3 last = Vector3.zero;
                    Action<float> AddPoint = f =>
                    {
                        var p = curve.GetPoint(f);
                        if ((p - last).magnitude < DENSITY) return;

                        last = p;

                        // Positions are set in world space from GetPoint, while the road object
                        // itself sits at RoadsRoot's local origin.
                        var rpoint = new GameObject("Point " + (rcounter++), typeof(RectTransform));
                        rpoint.transform.SetParent(road.transform);
                        rpoint.transform.position = p;
                        rpoint.transform.localScale = Vector3.one;
                    };

                    
                    // Each step moves t by substeps/length. For a length of 5 the step is
                    // 1/(5/0.01) = 0.002, which gives about 500 samples that AddPoint thins to
                    // points at least 0.07 apart.
                    var substeps = 0.01f;
                    if (f1 == 0)
                    {
                        var t = 0f;
                        while (t <= 1f)
                        {
                            AddPoint(t);
                            t += 1f / (length / substeps);
                        }
                    }
                    else if (f1 == 1f)
                    {
                        var t = 1f;
                        while (t >= 0f)
                        {
                            AddPoint(t);
                            t -= 1f / (length / substeps);
                        }
                    }
                };


                if (name.StartsWith("sroad"))
                {
                    // Spline curve
                    var curve = node.GetComponent<BezierSolution.BezierSpline>();

                    var wpos1 = curve.GetPoint(0f);
                    var wpos2 = curve.GetPoint(1f);

                    // Forward and reverse attempts; the flags tell BuildCurve which end is the
                    // start and which way to walk the spline.
                    BuildCurve(wpos1, wpos2, 0, 1);
                    BuildCurve(wpos2, wpos1, 1, 0);
                }
            }
        }
        
        /// <summary>
        /// Builds straight roads from each required country to each "c_" node, placing a point
        /// every 10 units from the required node toward this one. For a distance of 35 the loop
        /// runs i = 0..3 (i &lt; 3.5), which gives points at 0, 10, 20 and 30 units.
        /// </summary>
        private void BuildAutoRoads()
        {
            foreach (var crt in globe_container.GetComponentsInChildren<RectTransform>().ToArray())
            {
                var name = crt.name;
                if (name.StartsWith("c_"))
                {
                    name = name.Replace("c_", string.Empty);

                    var puzzle = Cfg.me.puzzles_cfg.FirstOrDefault(i => i.country_tag == name);
                    
                    // A missing puzzle is only logged; the Required_OR call below then reads a
                    // null puzzle.
                    if (puzzle == null)
                    {   
                        Debug.LogError("Can't find puzzle with country: " + name);
                    }

                    if (puzzle.Required_OR() != null && puzzle.Required_OR().Count > 0)
                    {
                        foreach (var required_tag in puzzle.Required_OR())
                        {
                            var road = new GameObject("r_" + required_tag + "_" + name, typeof(RectTransform));
                            road.transform.SetParent(RoadsRoot);
                            road.transform.localPosition = Vector3.zero;
                            road.transform.localScale = Vector3.one;

                            // The required node is looked up by its "c_" name under BulbsRoot, so
                            // this must run before SpawnBulbs strips the prefixes.
                            var req = BulbsRoot.Find("c_" + required_tag).localPosition;
                            var pos = crt.transform.localPosition;
                            var rcounter = 100;
                            for (var i = 0; i < (req - pos).magnitude / 10f; i++)
                            {
                                var point = new GameObject("Point " + (rcounter++), typeof(RectTransform));
                                point.transform.SetParent(road.transform);
                                point.transform.localPosition = req + ((pos - req).normalized * i * 10f);
                                point.transform.localScale = Vector3.one;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds spline roads, then snapshots every RectTransform under globe_container and
        /// handles two kinds of node. "c_" nodes become bulbs: they are renamed to the bare tag and
        /// destroyed if no puzzle uses them. "r_A_B" nodes become road image chains. The snapshot
        /// is taken after BuildSplineRoads, so roads it created are visited when RoadsRoot lies
        /// under globe_container.
        /// </summary>
        public void SpawnBulbs()
        {
            BuildSplineRoads();
            
            foreach (var node in globe_container.GetComponentsInChildren<RectTransform>().ToArray())
            {
                var name = node.name;

                if (name.StartsWith("c_"))
                {
                    name = name.Replace("c_", string.Empty);
                    // Renaming here means later lookups and a second call no longer see the "c_"
                    // prefix.
                    node.name = name;

                    if (!Cfg.me.puzzles_cfg.Any(i => i.country_tag == node.name))
                    {
                        // Destroy is deferred to the end of the frame; continue keeps the node out
                        // of both maps.
                        Destroy(node.gameObject);
                        continue;
                    }
                    // Any nonzero dlc value selects the same "_DLC1" prefab variant.
                    var dlc = Cfg.me.puzzles_cfg.First(i => i.country_tag == node.name).dlc.ToString();
                    if (dlc != "0")
                        dlc = "_DLC1";
                    else
                        dlc = String.Empty;
                    
                    // Master country gets the master prefab, countries with size > 0 the big one,
                    // the rest the small one. For example, dlc 1 and size 2 load
                    // "GlobeBulbBig_DLC1".
                    GameObject element = name == MetaHandler.MASTER_COUNTRY_NAME ? (GameObject) Instantiate(Resources.Load("GlobeBulbMaster"+dlc))
                        : Cfg.me.FindCountry(name).size > 0 ? (GameObject) Instantiate(Resources.Load("GlobeBulbBig"+dlc))
                            : (GameObject) Instantiate(Resources.Load("GlobeBulb"+dlc));
                    element.transform.SetParent(node, false);
                    element.transform.localPosition = Vector3.zero;
                    element.transform.localScale = Vector3.one;

                    CountryHandler handler = element.GetComponent<CountryHandler>();
                    handler.Setup(node.name, BulbsAnimationsRoot);
                    
                    // Dictionary.Add throws on a duplicate tag, so each country node must appear
                    // once.
                    _bulbs.Add(node.name, handler);
                    _bulbs_roots.Add(node.name, node);

                    if (!Cfg.me.puzzles_cfg.Any(i => i.country_tag == node.name))
                    {
                        handler.GetComponentInChildren<RotationVFX>().enabled = false;
                        handler.GetComponentInChildren<RawImage>().raycastTarget = false;
                    }
                }
                else if (name.StartsWith("r_"))
                {
                    name = name.Replace("r_", string.Empty);
                    // "r_A_B" gives ["A","B"]; only the first two parts are used, so tags
                    // containing '_' would split wrongly.
                    var names = name.Split('_');

                    var roadsA = new List<RawImage>(node.childCount);
                    var roadsB = new List<RawImage>(node.childCount);
                    
                    var cnt = node.childCount;

                    List<Transform> childs = new List<Transform>();
                    for (var i = 0; i < cnt; i++)
                    {
                        var linePoint = node.GetChild(i);

                        var nulls = false;

                        if (!nulls)
                        {
                            var roadA = linePoint.gameObject.AddComponent<RawImage>();
                            roadA.raycastTarget = false;
                            roadsA.Add(roadA);
                            // The same RawImage goes into both lists: appended for A→B and
                            // inserted at the front for B→A, so the reverse list runs from B to A.
                            roadsB.Insert(0, roadA);
                        }
                        else
                        {
                            childs.Add(linePoint);
                        }
                    }

                    foreach (var child in childs)
                    {
                        Destroy(child.gameObject);
                    }

                    // Both direction keys are registered; Add throws if either key already exists,
                    // for example when roads exist for both A_B and B_A.
                    _roads.Add(names[0] + "_" + names[1], roadsA);
                    _roads.Add(names[1] + "_" + names[0], roadsB);
                    
                    // Applies the current status look without animation.
                    UpdateRoadInstantly(name);
                }
            }
        }

        /// <summary>
        /// Each physical road is visited under both of its keys. ResolveRoadStatus is symmetric in
        /// its arguments, so both passes set the same look.
        /// </summary>
        public void UpdateAllRoadsInstantly()
        {
            foreach (var road in _roads.Keys)
            {
                UpdateRoadInstantly(road);
            }
        }

        public void UpdatePartialStatus()
        {
            foreach (var bulb in _bulbs.Values)
            {
                bulb.UpdatePartialStatus();
            }
        }

        /// <summary>
        /// The key must exist in _roads, otherwise the indexer throws. The key's two parts give the
        /// road's status, which sets texture, colour, uniform scale and active state for each
        /// point.
        /// </summary>
        private void UpdateRoadInstantly(string road)
        {
            var split = road.Split('_');
            Color road_color;
            float road_scale;
            Texture2D road_texture;
            var visible = ResolveRoadAttrs(split[0], split[1], out road_color, out road_scale, out road_texture);
            foreach (var img in _roads[road])
            {
                img.texture = road_texture;
                // SetNativeSize sizes the image from the new texture before the status scale is
                // applied on top.
                img.SetNativeSize();
                img.color = road_color;
                img.transform.localScale = new Vector3(road_scale, road_scale, road_scale);
                img.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Queues one call per point in key order, so the road reveals itself from the "from"
        /// country toward the "to" country. Each call applies the status look and starts a scale
        /// pop from zero, and a gap delay follows each call. The final call hands the destination
        /// country to laFinito.
        /// </summary>
        private void UpdateRoadAnimated(string road, float gap, Action<string> laFinito, string country, float time)
        {
            Texture2D road_texture;
            Color road_color;
            float road_scale;
            var split = road.Split('_');
            var visible = ResolveRoadAttrs(split[0], split[1], out road_color, out road_scale, out road_texture);
            var seq = new ActionSequence();
            foreach (var img in _roads[road])
            {
                seq.Add(new ActionCall(img, i =>
                {
                    var local = (RawImage) i;
                    local.gameObject.SetActive(visible);
                    local.texture = road_texture;
                    local.SetNativeSize();
                    local.color = road_color;
                    // Final scale for the status; it is overwritten with zero just below and
                    // becomes the tween's target.
                    local.transform.localScale = new Vector3(road_scale, road_scale, road_scale);
                    {
                        // Scale tween profile
                        local.transform.localScale = Vector3.zero;
                        var tween = local.gameObject.AddComponent<ScaleTween>();
                        tween.target = (RectTransform) local.transform;
                        tween.profiles = new List<ScaleTween.Profile>
                        {
                            new ScaleTween.Profile
                            {
                                kind = ScaleTween.Kind.Main,
                                name = "Pimp",
                                scale = road_scale,
                                time = time,
                                curve = pimp_curve
                            }
                        };
                        // The tween component is removed when done, so later animations on the
                        // same point add a fresh one.
                        tween.Tween("Pimp", () =>
                        {
                            Destroy(tween);
                        });
                    }
                }));
                seq.Add(new ActionDelay(gap));
            }

            seq.Add(new ActionCall(() => { laFinito(country); }));
            seq.Start();
        }

        /// <summary>
        /// Maps a road status to its texture, colour and scale through the out parameters;
        /// DefaultDLC uses the same look as Default.
        /// </summary>
        private bool ResolveRoadAttrs(string from, string to, out Color color, out float scale, out Texture2D tex)
        {
            // visible reports whether the road is visible; only HaveNoDLC sets it false.
            var visible = true;
            switch (ResolveRoadStatus(from, to))
            {
                    case RoadStatus.Default:
                        color = road_default_color;
                        scale = road_default_scale;
                        tex = road_default;
                        break;
                    case RoadStatus.DefaultDLC:
                        color = road_default_color;
                        scale = road_default_scale;
                        tex = road_default;
                        visible = true;
                        break;
                    case RoadStatus.Invite:
                        color = road_invite_color;
                        scale = road_invite_scale;
                        tex = road_invite;
                        break;
                    case RoadStatus.Complete:
                        color = road_complete_color;
                        scale = road_complete_scale;
                        tex = road_complete;
                        break;
                    case RoadStatus.HaveNoDLC:
                        color = road_disabled_color;
                        scale = road_disabled_scale;
                        tex = road_disabled;
                        visible = false;
                        break;
                    default:
                        throw new Exception("Invalid operatoin");
            }

            return visible;
        }

        enum RoadStatus
        {
            Default,
            DefaultDLC,
            Invite,
            Complete,
            HaveNoDLC
        }
        
        /// <summary>
        /// Decides the road look from the two countries' puzzle progress. A missing puzzle on
        /// either end gives Default. Exactly one completed end gives Invite, for example A
        /// completed 1 and B 0. Both completed gives Complete. Neither completed gives DefaultDLC
        /// when the higher dlc level of the two is above zero, otherwise Default.
        /// </summary>
        private RoadStatus ResolveRoadStatus(string from, string to)
        {
            var puzzleA = Env.me.meta.FindPuzzleByCountry(from);
            var puzzleB = Env.me.meta.FindPuzzleByCountry(to);

            if (puzzleA == null || puzzleB == null) return RoadStatus.Default;

            var dlcLvl = Math.Max(Cfg.me.FindPuzzle(puzzleA.puzzle_name).dlc,
                Cfg.me.FindPuzzle(puzzleB.puzzle_name).dlc);

            if (puzzleA.completed > 0 && puzzleB.completed == 0
                || puzzleA.completed == 0 && puzzleB.completed > 0)
            {
                return RoadStatus.Invite;
            }
            else if (puzzleA.completed > 0 && puzzleB.completed > 0)
            {
                return RoadStatus.Complete;
            }
            else if (dlcLvl > 0)
            {
                return RoadStatus.DefaultDLC;
            }
            else
            {
                return RoadStatus.Default;
            }
        }

        public void UpdateAllBulbsInstantly()
        {
            foreach (var bulb in _bulbs.Values)
            {
                bulb.UpdateStatus();
            }
        }

        /// <summary>
        /// Re-rolls to the focused country; it does nothing unless the map was dragged since the
        /// last roll.
        /// </summary>
        public void BackToBussiness()
        {
            AnimateRollToCountry(_countryTag);
        }

        /// <summary>
        /// First focus: zooms from 0.7 to 1 over 2.7 s and jumps straight to the country without a
        /// roll tween. Storing the position in _rollState.current gives later rolls a start point,
        /// and setting _countryTag lets Update run.
        /// </summary>
        public void AnimateIntro(string countryTag, bool completion)
        {
            _countryTag = countryTag;
            TweenZoom(SCALE_ZOOM_INTRO, SCALE_ZOOM_FOCUS, 2.7f, Zoom_Intro, null);
            SetGlobeFocus(FindPosition(countryTag));
            FindCountryHandler(_countryTag).AnimateFocus();
            FindCountryHandler(_countryTag).AnimateFocus();

            _rollState.current = FindPosition(_countryTag);
        }

        /// <summary>
        /// Zooms from the current scale back to the intro scale; _countryTag stays set, so Update
        /// keeps running.
        /// </summary>
        public void AnimateLeave()
        {
            if (_countryTag != null)
            {
                FindCountryHandler(_countryTag).AnimateDeFocus();
            }
            
            // Starting from zoom_cur avoids a jump when the call arrives mid-tween.
            TweenZoom(_zoomState.zoom_cur, SCALE_ZOOM_INTRO, TIME_ZOOM_INTRO, Zoom_Outro, null);
        }

        /// <summary>
        /// Rolls the focus to another country while zooming out and back in. The zoom goes to 0.92
        /// over 0.6 s and its after callback starts the 1.3 s zoom to 1; the 2 s roll runs
        /// alongside both. Drag momentum is cleared so it cannot fight the roll. The previous tag
        /// must be in _bulbs, so a null previous tag makes FindCountryHandler throw.
        /// </summary>
        public void AnimateRollToCountry(string countryTag)
        {
            if (countryTag == _countryTag && !_dejusted) return;
            
            _force_momento.Clear();
            _dejusted = false;
            var oldCountryTag = _countryTag;
            _countryTag = countryTag;
            TweenZoom(_zoomState.zoom_cur, SCALE_ZOOM_ROLL * GetRegionScale(_countryTag, true), TIME_ZOOM_ROLL, Zoom_Roll, () =>
            {
                TweenZoom(SCALE_ZOOM_ROLL * GetRegionScale(_countryTag, true), SCALE_ZOOM_FOCUS * GetRegionScale(_countryTag, false), TIME_ZOOM_FOCUS, Zoom_Focus, null);
            });
            TweenRoll(_rollState.current, FindPosition(countryTag), TIME_ROLL, Roll_Roll, null);
            FindCountryHandler(oldCountryTag).AnimateDeFocus();
            FindCountryHandler(_countryTag).AnimateFocus();
        }

        /// <summary>
        /// Returns 1 for every country and both flags, so the roll and focus zooms use the bare
        /// constants.
        /// </summary>
        private float GetRegionScale(string _country_tag, bool outter)
        {
            return 1f;
        }

        /// <summary>
        /// Zooms in to 1.5 over 1.2 s from the current scale and plays the focused bulb's enter
        /// animation.
        /// </summary>
        public void AnimateEnterCountry()
        {
            TweenZoom(_zoomState.zoom_cur, SCALE_ZOOM_ENTER, TIME_ZOOM_ENTER, Zoom_Enter, null);
            FindCountryHandler(_countryTag).AnimateEnter();
        }

        /// <summary>
        /// Only records the tween and stamps the start time; UpdateTweens does the interpolation
        /// each frame.
        /// </summary>
        private void TweenZoom(float from, float to, float time, AnimationCurve curve, Action after)
        {
            _zoomState.phase = ZoomState.Phase.Active;
            _zoomState.zoom_from = from;
            _zoomState.zoom_to = to;
            _zoomState.phase_started = Time.time;
            _zoomState.phase_time = time;
            _zoomState.curve = curve;
            _zoomState.after = after;
        }

        private void TweenRoll(Vector3 from, Vector3 to, float time, AnimationCurve curve, Action after)
        {
            _rollState.phase = RollState.Phase.Active;
            _rollState.source = from;
            _rollState.target = to;
            _rollState.phase_started = Time.time;
            _rollState.phase_time = time;
            _rollState.curve = curve;
            _rollState.after = after;
        }

        /// <summary>
        /// Feeds drag movement into the momentum and stops any roll tween, so UpdateTweens switches
        /// to momentum scrolling. With sensitivity s, factor = s − 0.5. For s = 0.5 the multiplier
        /// is 784, for s = 0 it is 784 − 0.5·784·1.9 = 39.2, and for s = 1 it is 784 + 784·0.5·7 =
        /// 3528.
        /// </summary>
        public void AddDragDelta(Vector2 delta, bool byController)
        {
            _dejusted = true;
            var factor = (Env.me.options.GetSensitivity2() - 0.5f);
            var factor_dyn = factor <= 0 ? DRAG_SENSITIVITY + factor * DRAG_SENSITIVITY * 1.9f : DRAG_SENSITIVITY + DRAG_SENSITIVITY * factor * 7f;
            _force_momento.AddForce(delta * factor_dyn);
            _rollState.phase = RollState.Phase.Idle;
        }

        /// <summary>
        /// Plays the completion chain for a country. The bulb animates; once it reaches its first
        /// stage, incoming roads switch instantly, then each road to a country that requires this
        /// one animates outward and pops that country's bulb. onFinishedAll runs after every such
        /// bulb finishes, or straight away when there are none.
        /// </summary>
        public void AnimateBulbComplete(string country_tag, Action onFinishedAll)
        {
            var handler = FindCountryHandler(country_tag);
            var country_card = Cfg.me.FindCountry(country_tag);
            if (country_card.reward_shards_count > 0)
            {
                // First throws if no shard host matches the reward shard tag; the host's update
                // waits one second in its own sequence.
                var master = FindCountryHandler(Cfg.me.countries.First(i => i.shardhost && i.shardtag == country_card.reward_shards_tag).country_tag);

                new ActionSequence(new ActionDelay(1f), new ActionCall(() =>
                {
                    master.AnimateStatusChange(() =>
                    {
                        master.UpdatePartialStatus();
                    }, () => { }, null);
                })).Start();
            }

            handler.AnimateStatusChange(() =>
            {
                var cfg_puzzle = Env.me.meta.FindPuzzleCfgByCountry(country_tag);
                foreach (var required_tag in cfg_puzzle.Required_OR())
                {
                    var from = required_tag;
                    var to = country_tag;
                    UpdateRoadInstantly(from + "_" + to);
                }
                
                // counter tracks destination bulb animations for onFinishedAll; counter_roads
                // tracks road reveals so the stepping sound stops after the last road finishes.
                var counter = 0;
                var counter_roads = 0;
                Env.me.sounds.PlaySound("road_stepping");
                foreach (var puzzle in Cfg.me.puzzles_cfg)
                {
                    var valid = true;
                    if (puzzle.Required_OR() != null && puzzle.Required_OR().Any(i => i == country_tag) && valid)
                    {
                        var from = country_tag;
                        var to = puzzle.country_tag;
                        counter++;
                        counter_roads++;
                        // Road keys are "this_that", so a "country_tag_puzzle.country_tag" entry
                        // must exist in _roads or UpdateRoadAnimated throws.
                        UpdateRoadAnimated(from + "_" + to, 0.07f, c =>
                        {
                            counter_roads--;
                            if (counter_roads == 0) 
                                Env.me.sounds.StopSound("road_stepping");
                            FindCountryHandler(c).AnimateStatusChange(null, () =>
                            {
                                counter--;
                                if (counter == 0)
                                {
                                    if (onFinishedAll != null) onFinishedAll();
                                }
                            }, null);

                        }, puzzle.country_tag, 0.35f);
                    }
                }

                // With no outgoing roads nothing would decrement counter, so the sound stop and
                // the finish callback are called here directly.
                if (counter == 0)
                {
                    Env.me.sounds.StopSound("road_stepping");
                    if (onFinishedAll != null) onFinishedAll();
                }
            }, null, null);
        }

        /// <summary>
        /// Advances the zoom and roll tweens from elapsed time over duration passed through their
        /// curves. A tween ends only when the curve output reaches 1, so a curve whose final value
        /// stays below 1 keeps it active. While a roll runs, drag momentum is not applied; while
        /// idle, the decayed momentum scrolls the map. Both paths turn the gauge needles.
        /// </summary>
        private void UpdateTweens()
        {
            if (_zoomState.phase == ZoomState.Phase.Active)
            {
                var t = _zoomState.curve.Evaluate(
                    (Time.time - _zoomState.phase_started) / _zoomState.phase_time);
                _zoomState.zoom_cur = Mathf.Lerp(_zoomState.zoom_from, _zoomState.zoom_to, t);
                SetGlobeScale(_zoomState.zoom_cur);
                if (t >= 1f)
                {
                    // Phase goes idle before the callback, so a callback that starts a new zoom,
                    // as AnimateRollToCountry's does, leaves it active.
                    _zoomState.phase = ZoomState.Phase.Idle;
                    if (_zoomState.after != null)
                    {
                        _zoomState.after();
                    }
                }
            }

            if (_rollState.phase == RollState.Phase.Active)
            {
                var t = _rollState.curve.Evaluate((Time.time - _rollState.phase_started) / _rollState.phase_time);
                _rollState.current = Vector3.Lerp(_rollState.source, _rollState.target, t);
                SetGlobeFocus(_rollState.current);
                if (t >= 1f)
                {
                    _rollState.phase = RollState.Phase.Idle;
                    if (_rollState.after != null)
                    {
                        _rollState.after();
                    }
                }
                
                // Needle spin follows wheels_curve at the roll's progress, times 25; "needle_big"
                // turns at half that rate.
                var clocks = wheels_curve.Evaluate(t);
                var speed = 25f;
                foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("needle_right2"))
                {
                    vfx.Rotate(clocks * speed, 1f);
                }
                foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("needle_left2"))
                {
                    vfx.Rotate(clocks * speed, 1f);
                }
                foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("lobby_needle_right1"))
                {
                    vfx.Rotate(clocks * speed, 1f);
                }
                foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("lobby_needle_left1"))
                {
                    vfx.Rotate(clocks * speed, 1f);
                }
                foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("needle_big"))
                {
                    vfx.Rotate(clocks * speed * 0.5f, 1f);
                }
            }
            else
            {
                // Momentum scrolling spins the needles by the delta's length times 1.25; the big
                // needle is not turned on this path.
                var delta = _force_momento.CalculateDecayedDelta(Time.deltaTime);
                if (delta.magnitude > 0f)
                {
                    ScrollContainer(delta);
                    var clocks = delta.magnitude;
                    var speed = 1.25f;
                    foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("needle_right2"))
                    {
                        vfx.Rotate(clocks * speed, 1f);
                    }
                    foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("needle_left2"))
                    {
                        vfx.Rotate(clocks * speed, 1f);
                    }
                    foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("lobby_needle_right1"))
                    {
                        vfx.Rotate(clocks * speed, 1f);
                    }
                    foreach (var vfx in Env.me.vfx_supervisor.GetRotationsByTag("lobby_needle_left1"))
                    {
                        vfx.Rotate(clocks * speed, 1f);
                    }
                }
            }
        }

        /// <summary>
        /// Zoom drift runs after the tweens every frame and reapplies the scale with the new drift
        /// factor.
        /// </summary>
        private void Update()
        {
            if (_countryTag == null) return;
            UpdateTweens();
            DriftZoom();
        }

        /// <summary>
        /// Maps sin onto 0..1 and then onto −4..4 degrees; sin = 0 gives −4 + 0.5·8 = 0 degrees.
        /// </summary>
        private void DriftRotation()
        {
            globe_root.localRotation = Quaternion.Euler(0, 0,
                DRIFT_ROTATION_ANGLE_MIN + (0.5f + Mathf.Sin(Time.realtimeSinceStartup * DRIFT_ROTATION_VELOCITY) / 2f) *
                (DRIFT_ROTATION_ANGLE_MAX - DRIFT_ROTATION_ANGLE_MIN));
        }

        /// <summary>
        /// Uses realtimeSinceStartup, so the breathing ignores Time.timeScale. At velocity 0.2 one
        /// cycle takes about 31.4 s, between 0.97 and 1.03.
        /// </summary>
        private void DriftZoom()
        {
            if (!USE_DRIFT_ZOOM) return;
            _zoom_drift = DRIFT_ZOOM_MIN + (0.5f + Mathf.Sin(Time.realtimeSinceStartup * DRIFT_ZOOM_VELOCITY) / 2f) * (DRIFT_ZOOM_MAX - DRIFT_ZOOM_MIN);
            SetGlobeScale(_zoomState.zoom_cur);
        }

        public void SyncQuadedMapContainer()
        {
            var pos_a = globeCam.transform.localPosition;
            pos_a.z = 0;
            var localScale = WorldMapCanvas.GetComponent<RectTransform>().localScale.x;
            var pos_b = globe_root.localPosition * localScale;
        }

        /// <summary>
        /// Clamps the container to x in [−1025, 1200] and y in [−1000, 1250], then stores the
        /// matching focus point so the next roll starts from where the drag left the map.
        /// </summary>
        private void ScrollContainer(Vector3 delta)
        {
            var finish = globe_container.localPosition + delta;
            finish.x = Mathf.Clamp(finish.x, -1025f, 1200f);
            finish.y = Mathf.Clamp(finish.y, -1000f, 1250f);
            globe_container.localPosition = finish;
            _rollState.current = (GetGlobeOffset(finish));
        }
        
        private float GetMobileZoom()
        {
            return 1.35f;
        }
        
        /// <summary>
        /// Scale is zoom × drift × 0.92 on x and y; for zoom 1 and drift 1.03 that is 0.9476. z is
        /// the constant 0.92.
        /// </summary>
        private void SetGlobeScale(float scale)
        {
            var mobile_mult = 1f;
            globe_root.localScale = new Vector3(scale * _zoom_drift, scale * _zoom_drift, 1f) * GLOBE_SCALE * mobile_mult;
        }

        private void SetGlobeFocus(Vector3 point)
        {
            // Moving the container by −point places that point at the container parent's origin;
            // GetGlobeOffset is the inverse used after dragging.
            globe_container.localPosition = -point + new Vector3(0f, 0f, 0f);
        }

        private Vector3 GetGlobeOffset(Vector3 point)
        {
            return new Vector3(0f, 0f, 0f) - point;
        }
        
        /// <summary>
        /// A country's focus point is its node position plus the stored per-country offset; unknown
        /// tags throw.
        /// </summary>
        private Vector3 FindPosition(string countryTag)
        {
            if (!_bulbs_roots.ContainsKey(countryTag))
            {
                throw new Exception("Cannot find position for " + countryTag);
            }

            return _bulbs_roots[countryTag].transform.localPosition + GetCountryOffset(countryTag);
        }

        /// <summary>
        /// The indexer throws for tags not spawned by SpawnBulbs and for a null tag.
        /// </summary>
        private CountryHandler FindCountryHandler(string countryTag)
        {
            return _bulbs[countryTag];
        }

        [Serializable]
        public class PositionsList
        {
            public List<Position> countries = new List<Position>();
        }
        
        
        [Serializable]
        public class Position
        {
            public string tag;
            public Vector3 position;
        }

        /// <summary>
        /// Loads the offsets once from the "GlobePositions" text resource. If the text is empty,
        /// each country with a flag gets a zero entry; tags without an entry also give zero.
        /// </summary>
        private Vector3 GetCountryOffset(string countryTag)
        {
            if (_positions == null)
            {
                var json = (TextAsset) Resources.Load("GlobePositions");
                if (string.IsNullOrEmpty(json.text))
                {
                    _positions = new PositionsList();
                    foreach (var countryCard in Cfg.me.countries)
                    {
                        if (countryCard.country_flag != null)
                        {
                            _positions.countries.Add(new Position()
                            {
                                tag = countryCard.country_tag,
                                position = Vector3.zero
                            });
                        }
                    }
                }
                else
                {
                    _positions = JsonUtility.FromJson<PositionsList>(json.text);
                }
            }

            var entry = _positions.countries.FirstOrDefault(c => c.tag == countryTag);

            if (entry != null) return entry.position;

            return Vector3.zero;
        }

        /// <summary>
        /// Stores an offset so that focusing the current country reproduces the current container
        /// position. FindPosition then gives node + offset = −container, and SetGlobeFocus puts the
        /// container back at container. It needs _positions loaded and an entry for _countryTag,
        /// otherwise the assignment throws.
        /// </summary>
        public void SaveCountryPosition()
        {
            _positions.countries.FirstOrDefault(c => c.tag == _countryTag).position =
                -1f * (_bulbs_roots[_countryTag].transform.localPosition + globe_container.localPosition);

            // Writes the whole list as JSON to a fixed absolute file path.
            File.WriteAllText("d:\\Glass\\Unity\\Assets\\Resources\\GlobePositions.txt", JsonUtility.ToJson(_positions));
        }
    }
}
