/*
 * Persistent startup component that, in Awake, starts a log file fed by Unity's log callback,
 * checks graphics support, keeps the first instance alive across scene loads, sorts the screen's
 * width-to-height ratio into an AspectRange, sets the static ASPECT_* flags from it and loads the
 * main scene. Static helpers let other code read the ratio (AspectFactor, ResolveAspectRatio,
 * MatchAspect), test whether a new resolution falls in another range (ShouldRestart) and redo the
 * whole sorting through Restart. All shared state is static: current_aspect and the flags change
 * only through ApplySettingsByAspect, and _exception_occurred, set by the log handler, stops
 * further logging here and saving in Env.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PELTALIN.Glass.Globals
{
    public class App : MonoBehaviour
    {
        /// <summary>
        /// Set by HandleLog on the first logged exception; once true, HandleLog writes nothing more
        /// and Env.SaveProfileToLocalSave skips writing.
        /// </summary>
        public static bool _exception_occurred = false;    
        public static int Screen_width {  get { return Screen.width;}}
        public static int Screen_height { get { return Screen.height;}}

        public static int MOBILE_FRAMERATE_CAP = 30;
        public static int MOBILE_BAD_FRAMERATE = 25;
        public static int DESKTOP_FRAMERATE_CAP =60;

        /// <summary>
        /// Compared with SystemInfo.systemMemorySize, which Unity reports in megabytes; below this
        /// value AsyncAssets returns true.
        /// </summary>
        public static int ASYNC_ASSETS_MEMORY_TRESHOLD = 500;
        /// <summary>
        /// Initial values only; ApplySettingsByAspect resets all four flags before setting the ones
        /// a range needs.
        /// </summary>
        public static bool ASPECT_DISABLE_CAM_ADJUST = true;    
        public static bool ASPECT_32_OR_LOWER = false;
        public static bool ASPECT_32_ONLY = false;          
        public static bool ASPECT_1610_ONLY = true;

        public static bool splash_shown = false;
        public GameObject unsupported_msg;
        public static bool SKIP_INTRO = false;

        /// <summary>
        /// The instance kept across scene loads; any later App removes itself in Awake.
        /// </summary>
        private static App me;
        private static bool _logging_inited = false;

        public static AspectRange current_aspect;

        private static bool _async_assets_resolved = false;
        private static bool _async_assets_in_use = false;

        /// <summary>
        /// Unloads assets nothing references, then forces a garbage collection; Env.Start and
        /// Restart call it.
        /// </summary>
        public static void CleanupMemory()
        {
            Resources.UnloadUnusedAssets();        
            System.GC.Collect();
        }

        // Use this for initialization
        void Awake () 
        {
            // Logging starts before the shader check so the failure message below reaches the log
            // file.
            InitLogging();
            // Unity reports Shader Model 3.0 as 30; returning here leaves me unset and loads no
            // scene, so the unsupported message stays on screen.
            if (SystemInfo.graphicsShaderLevel < 30)
            {
                this.unsupported_msg.SetActive(true);
                Debug.LogError("App.Awake(): Failed to initialize video (shaderLevel < 30)");
                return;
            }

            this.unsupported_msg.SetActive(false);

            // Only the first App drives startup; any later one destroys just this component with
            // DestroyImmediate, leaving its GameObject in place.
            if(me == null)
            {
                me = this;
                DontDestroyOnLoad(this.gameObject);
                // Example: 1920x1080 gives 1.7778, which ResolveAspectRange maps to universal.
                var aspect = (float)Screen_width / (float)Screen_height;              
                current_aspect = ResolveAspectRange(aspect);
                ApplySettingsByAspect(current_aspect);
                SceneManager.LoadScene(ResolveMainSceneToLoad(current_aspect));
            }
            else
            {
                DestroyImmediate(this);
            }
        }

        /// <summary>
        /// _logging_inited is static, so the log is emptied and the handler attached only once per
        /// process even if Awake runs again.
        /// </summary>
        private void InitLogging()
        {
            if(!_logging_inited)
            {
                Debug.Log($"Creating log: {LogPath()}");
                File.WriteAllText(LogPath(), String.Empty);            
                Application.logMessageReceived += HandleLog;
                Debug.Log("-------------------------------------------------------------------------------");
                Debug.Log("App.InitLogging()");
                _logging_inited = true;

            }
        }

        /// <summary>
        /// Memory size is read once and cached in the two static fields, so every later call
        /// returns the first answer.
        /// </summary>
        public static bool AsyncAssets()
        {
            if(!_async_assets_resolved)
            {
                _async_assets_in_use = SystemInfo.systemMemorySize < ASYNC_ASSETS_MEMORY_TRESHOLD;
                Debug.Log($"App.AsyncAssets(): systemMemorySize = {SystemInfo.systemMemorySize}");
                Debug.Log($"App.AsyncAssets(): use = {_async_assets_in_use}");
                _async_assets_resolved = true;
            }
            return _async_assets_in_use;
        }

        /// <summary>
        /// Path.Combine with one argument returns it unchanged, so the log is the relative path
        /// "log.txt" under the working directory.
        /// </summary>
        private string LogPath()
        {
            return Path.Combine("log.txt");
        }

        /// <summary>
        /// Every Unity log message comes through here; plain Log messages get one timestamped line,
        /// while warnings, errors, asserts and exceptions also get their stack trace.
        /// </summary>
        private void HandleLog(string logString, string stackTrace, LogType type)
        {
            if(_exception_occurred)
                return;

            string msg = DateTime.UtcNow.ToString() + " | " + type.ToString() + ": " + logString + "\n";
            if(type != LogType.Log)
                msg += stackTrace + "\n";
            File.AppendAllText(LogPath(), msg);

            // After the first exception nothing more is written, so the log file ends with that
            // exception.
            if(type == LogType.Exception)
            {
                _exception_occurred = true;
            }
        }

        /// <summary>
        /// All four flags are reset first so nothing from an earlier call survives. Example:
        /// from_i32_to_43 ends with ASPECT_32_ONLY and ASPECT_32_OR_LOWER true, ASPECT_1610_ONLY
        /// false and ASPECT_DISABLE_CAM_ADJUST true; universal is the only case that sets
        /// ASPECT_DISABLE_CAM_ADJUST to false.
        /// </summary>
        private static void ApplySettingsByAspect(AspectRange aspect)
        {
            Debug.Log($"App.ApplySettingsByAspect({aspect})");
            App.ASPECT_1610_ONLY = false;
            App.ASPECT_DISABLE_CAM_ADJUST = true;
            App.ASPECT_32_ONLY = false;
            App.ASPECT_32_OR_LOWER = false;

            switch (aspect)
            {
                case AspectRange.universal:
                    App.ASPECT_32_OR_LOWER = false;
                    App.ASPECT_DISABLE_CAM_ADJUST = false;
                    break;
                case AspectRange.from_i1610_to_32:
                case AspectRange.from_i169_to_1610:
                    App.ASPECT_1610_ONLY = true;
                    App.ASPECT_32_OR_LOWER = false;
                    break;
                case AspectRange.from_i32_to_43:
                    App.ASPECT_32_ONLY = true;
                    App.ASPECT_32_OR_LOWER = true;
                    break;
                case AspectRange.from_i43_to_54:
                    App.ASPECT_32_OR_LOWER = true;
                    break;
                case AspectRange.exact_54:
                    App.ASPECT_32_OR_LOWER = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Linear position of the current ratio between 1.25 (result 0) and 16:9 (result 1),
        /// clamped at both ends. Example: 16:10 gives (1.6 - 1.25) / (1.7778 - 1.25) ≈ 0.66.
        /// </summary>
        public static float AspectFactor()
        {
            const float widest = 16f / 9f;
            // 2 / 1.6 equals 1.25, the 5:4 ratio.
            const float narrowest = 2f / 1.6f;

            var asp = Aspect();
            if(asp >= widest)
                return 1f;

            if(asp <= narrowest)
                return 0f;

            return (asp - narrowest)/(widest - narrowest);
        }

        /// <summary>
        /// Every range loads the same scene; the argument is not read.
        /// </summary>
        private static string ResolveMainSceneToLoad(AspectRange aspect)
        {
            return "Illusions";
        }

        /// <summary>
        /// Near matches within CloseTo's 0.01 are tested first, then strict ranges from widest
        /// down. Note that an exact 16:10 gives from_i1610_to_32, a ratio between 16:10 and 16:9
        /// gives from_i169_to_1610, and a ratio between 1.5 and 1.6 also gives from_i1610_to_32.
        /// Examples: 2560x1080 (2.37) is universal, 1.55 is from_i1610_to_32, 1.2 is below 5:4 and
        /// becomes universal; a NaN ratio fails every test and reaches the last return.
        /// </summary>
        private static AspectRange ResolveAspectRange(float a)
        {
            if (CloseTo(a, 16f / 9f))
            {
                return AspectRange.universal;
            }

            if (CloseTo(a, 16f / 10f))
            {
                return AspectRange.from_i1610_to_32;
            }

            if (CloseTo(a, 1.5f))
            {
                return AspectRange.from_i32_to_43;
            }

            if (CloseTo(a, 4f / 3f))
            {
                return AspectRange.from_i43_to_54;
            }

            if (CloseTo(a, 5f / 4f))
            {
                return AspectRange.exact_54;
            }

            if (a > 16f / 9f)
            {
                return AspectRange.universal;
            }

            if (a > 16f / 10f)
            {
                return AspectRange.from_i169_to_1610;
            }

            if (a > 1.5f)
            {
                return AspectRange.from_i1610_to_32;
            }

            if (a > 4f / 3f)
            {
                return AspectRange.from_i32_to_43;
            }

            if (a > 5f / 4f)
            {
                return AspectRange.from_i43_to_54;
            }

            if (a < 5f / 4f) 
            {
                return AspectRange.universal; // safe bet for weird aspects
            }

            return AspectRange.universal; // safe bet for weird aspects
        }

        public static AspectRatio ResolveAspectRatio()
        {
            return ResolveAspectRatio(Aspect());
        }

        /// <summary>
        /// Uses the same near matches as ResolveAspectRange, but any other ratio only splits into
        /// wider than 16:9 (Aspect_Uwide) or everything else (Aspect_Utall), so 1.55 gives
        /// Aspect_Utall.
        /// </summary>
        public static AspectRatio ResolveAspectRatio(float a)
        {
            if (CloseTo(a, 16f / 9f))
            {
                return AspectRatio.Aspect_16x9;
            }

            if (CloseTo(a, 16f / 10f))
            {
                return AspectRatio.Aspect_16x10;
            }

            if (CloseTo(a, 3f / 2f))
            {
                return AspectRatio.Aspect_3x2;
            }

            if (CloseTo(a, 4f / 3f))
            {
                return AspectRatio.Aspect_4x3;
            }

            if (CloseTo(a, 5f / 4f))
            {
                return AspectRatio.Aspect_5x4;
            }

            if (a > 16f / 9f)
            {
                return AspectRatio.Aspect_Uwide;
            }

            return AspectRatio.Aspect_Utall;
        }

        /// <summary>
        /// Absolute tolerance of 0.01; for example 1366x768 (1.7786) counts as 16:9.
        /// </summary>
        public static bool CloseTo(float a, float b)
        {
            return Mathf.Abs(a - b) <= 0.01f;
        }

        /// <summary>
        /// True only when the new resolution falls in another AspectRange, not whenever the size
        /// differs: 1920x1080 to 1280x720 stays universal and returns false.
        /// </summary>
        public static bool ShouldRestart(Resolution res)
        {
            var a = App.current_aspect;
            var b = App.ResolveAspectRange((float)res.width / (float)res.height);
            return !(a == b);
        }

        /// <summary>
        /// Requests the Launcher scene and frees memory, then sorts the ratio of res (when
        /// changeResolution is true) or of the current Screen, reapplies the flags and loads the
        /// main scene; only the ratio of res is read here.
        /// </summary>
        public static void Restart(bool changeResolution, Resolution res)
        {
            Debug.Log($"App.Restart({changeResolution},{res.ToString()})");
            SceneManager.LoadScene("Launcher");
            CleanupMemory();

            float aspect;

            if (changeResolution)
            {
                aspect = (float)res.width / (float)res.height;
            }
            else
            {
                aspect = (float)Screen_width / (float)Screen_height;
            }

            current_aspect = App.ResolveAspectRange(aspect);
            ApplySettingsByAspect(current_aspect);
            SceneManager.LoadScene(ResolveMainSceneToLoad(current_aspect));
        }

        /// <summary>
        /// Width over height of the current Screen; AspectFactor, ResolveAspectRatio() and
        /// MatchAspect all read it.
        /// </summary>
        public static float Aspect()
        {
            return (float)Screen_width / (float)Screen_height;
        }

        /// <summary>
        /// Compares buckets, not exact ratios, so any ratio below 16:9 that is not near a listed
        /// one matches Aspect_Utall.
        /// </summary>
        public static bool MatchAspect(AspectRatio aspect)
        {
            return App.ResolveAspectRatio(Aspect()) == aspect;
        }
    }
}
