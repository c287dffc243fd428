/*
 * Single scene hub, reached through Env.me, that holds references to the game's handlers, effects
 * and audio and runs the startup sequence in Start: load options, preload lobby assets on machines
 * with enough memory, fill puzzle placeholders, turn Steam's language into a locale, record which
 * DLCs are installed, load or create the save, prepare the lobby and fade in. Saves live in a
 * Saves folder as one file per Steam ID and save version, holding the meta state as ASCII text
 * with every byte XORed with 0xff. Each frame Update records the mouse movement and then calls
 * OnUpdate subscribers.
 */
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.VFX;
using PELTALIN.Libraries;
using Steamworks;
using StatsMonitor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace PELTALIN.Glass.Globals
{
    public class Env : MonoBehaviour
    {
        public Material default_runtime_material;
        public Mesh default_quad_mesh;

        public VFXSupervisor vfx_supervisor;
        public UXAnimator ux;

        public PuzzleHandler puzzle;
        public LobbyHandler lobby;
        public GlobeHandler globe;
        public MetaHandler meta;
        public Options options;
        public TutorialHandler tutorial;

        public CustomRenderTarget custom_rt;
               
        public GameObject fx_root;        
        public ContrastEnhance fx_contrast;
        public ColorCorrectionCurves fx_saturation;
        public ColorCorrectionCurves fx_color;

        public AudioPlayer music;
        public SoundsPlayer sounds;

        public GameObject Egypt_to_Iran;

        public StatsMonitorWidget stats;

        public bool reset_on_start;
        public bool debug_dragging;
        public bool debug_hovering;
        public int debug_scroll__fcount_up;
        public int debug_scroll__fcount_down;
        public bool debug_change_frg_mat_on_stick;
        public bool cheats_enabled;
        public bool first_puzzle_complete = false;
        public bool force_complete;
        public string default_locale;

        public System.Random rnd = new System.Random();

        public Action OnUpdate;
        /// <summary>
        /// Starts as an empty delegate so callers can invoke it without a null check; OnUpdate has
        /// no default and is checked in Update.
        /// </summary>
        public Action on_ResolutionChanged= ()=> { };

        public static Env me;
       
        /// <summary>
        /// Static so the value carries across frames; it starts at zero, so the first delta equals
        /// the whole mouse position.
        /// </summary>
        private static Vector3 _prev_position;
        public static Vector2 mouse_delta;
        public float coeff;
        private List<bool> DLCsInstalled;

        /// <summary>
        /// Indexes line up across DLCs, DLCs_names and DLCsInstalled; a 0 entry after index 0 has
        /// no Steam app id and is counted as installed, while index 0 goes to Steam like the
        /// others.
        /// </summary>
        public static uint[] DLCs = { 0u, 1179830u, 0u, 1269840u, 0u };
        public static string[] DLCs_names = { "", 
            "<color=#984158>Temptations</color> DLC", 
            "<color=#984158>Temptations</color> Demo",
            "<color=#984158>Revelations</color> DLC",
            "<color=#984158>Revelations</color> Demo" };
        public const uint AppId = 935880u;

        /// <summary>
        /// Looks up the component on the Env.me GameObject rather than on this instance.
        /// </summary>
        public T FindService<T>()
        {
            return Env.me.GetComponent<T>();
        }

        void Awake()
        {
            // There is no return after destroying a duplicate, so the stats block below runs for
            // it as well.
            if (me != null)
            {
                DestroyObject(this);
            }
            else
            {
                me = this;
            }

            // The stats widget's parent object is destroyed whenever one is assigned, so the
            // monitor never stays in the scene.
            if (this.stats != null)
            {
                Destroy(this.stats.transform.parent.gameObject);
                this.stats = null;
            }
        }

        void Start()
        {
            options.LoadSettings();
            // On machines below App's memory threshold the lobby assets are not preloaded here.
            if (!App.AsyncAssets())
            {
                lobby.LoadAllAssets();
            }
            // Relies on Cfg.me, which Cfg sets in its Awake before any Start runs.
            Cfg.me.FillPlaceholders();

            string locale = "en";

            // Any Steam language not listed below stays "en"; for example "schinese" gives "chs"
            // and "koreana" gives "ko".
            string steam_locale = SteamApps.GetCurrentGameLanguage();
            Debug.Log($"Env.Start(): Steam language: {steam_locale}");
            locale = "en";
            if (steam_locale == "schinese")
                locale = "chs";

            if (steam_locale == "tchinese")
                locale = "cht";

            if (steam_locale == "english")
                locale = "en";

            if (steam_locale == "french")
                locale = "fr";

            if (steam_locale == "german")
                locale = "de";

            if (steam_locale == "italian")
                locale = "it";

            if (steam_locale == "japanese")
                locale = "jp";

            if (steam_locale == "koreana")
                locale = "ko";

            if (steam_locale == "brazilian")
                locale = "br";

            if (steam_locale == "russian")
                locale = "ru";

            if (steam_locale == "spanish")
                locale = "sp";

            Localization.me.ChangeLocale(locale);

            // DLC state is read once here, so a DLC installed while the game runs is not seen
            // until the next Start.
            CacheDLCInstalls();
            InitializeOrLoadGamedSave();

            // The lobby is switched on around SpawnLobbyThings and off again, so it ends hidden
            // whatever its earlier state.
            this.lobby.gameObject.SetActive(true);
            this.lobby.SpawnLobbyThings();
            this.lobby.gameObject.SetActive(false);
            this.ux.DeactivateAllScreens();
            this.ux.fade_in_from_dark_to_entry();
            App.CleanupMemory();
        }

        private void NewGame()
        {
            this.meta.NewGame();
        }

        string SaveVersion()
        {
            return GameState.GetVersion();
        }

        public void SaveProfile()
        {
            SaveProfileToLocalSave();
        } 

        /// <summary>
        /// A missing save file is first created empty, then filled with a new game's state; an
        /// existing file goes through LoadGameFromSave.
        /// </summary>
        private void InitializeOrLoadGamedSave()
        {
            Debug.Log("Env.InitializeOrLoadSavedGame()");
            if (!Directory.Exists(GetLocalSaveDataFolder()))
            {
                string path = GetLocalSaveDataFolder();
                Debug.Log($"Env.InitializeOrLoadGamedSave().CreateDirectory({path})");
                Directory.CreateDirectory(path);
            }

            string fullpath = GetLocalSaveFileName();
            if (!File.Exists(fullpath))
            {
                Debug.Log($"Env.InitializeOrLoadGamedSave().CreateFile({fullpath})");
                File.Create(fullpath).Close();
                this.NewGame();
                SaveProfileToLocalSave();
            }
            else
            {
                LoadGameFromSave();
            }
        }

        string GetLocalSaveDataFolder()
        {
            return Path.Combine("Saves");
        }

        /// <summary>
        /// The Steam ID is followed directly by the save version and ".sav", so each version has
        /// its own file and a file from another version is not read here.
        /// </summary>
        string GetLocalSaveFileName()
        {
            return Path.Combine(GetLocalSaveDataFolder(), SteamUser.GetSteamID() + SaveVersion() + ".sav");
        }

        #region 'old_save'

        private void LoadGameFromPlayerPrefs()
        {
            Debug.Log("Env.LoadGameFromPlayerPrefs()");
            this.meta.LoadMetaFromString(PlayerPrefs.GetString("Save"));
        }

        private void SaveGameToPlayerPrefs()
        {
            Debug.Log("Env.SaveGameToPlayerPrefs()");
            PlayerPrefs.SetString("Save", this.meta.SaveMetaToString());
        }

        #endregion

        /// <summary>
        /// A "Restored" file for the current version takes priority: it is loaded, deleted whatever
        /// LoadMetaFromString returns, converted, and the regular file is left unread. Otherwise
        /// the regular file is loaded, and when LoadMetaFromString returns false a new game
        /// replaces it on disk.
        /// </summary>
        private void LoadGameFromSave()
        {
            var path = Path.Combine("Saves", "Restored" + SaveVersion() + ".sav");
            if(File.Exists(path))
            {
                this.meta.LoadMetaFromString(DeCryptString(File.ReadAllBytes(path)));
                File.Delete(path);
                this.meta.ConvertStateIfRequired();
                return;
            }            

            var localpath = GetLocalSaveFileName(); 
            Debug.Log($"Env.LoadGameFromSave({localpath})");

            if(this.meta.LoadMetaFromString(DeCryptString(File.ReadAllBytes(localpath))))
            {
                this.meta.ConvertStateIfRequired();
                return;
            }
            else
            {
                this.NewGame();
                SaveProfileToLocalSave();
            }
        }

        /// <summary>
        /// Skipped once App has logged an exception, so the file keeps its last written content;
        /// otherwise the whole file is overwritten.
        /// </summary>
        public void SaveProfileToLocalSave()
        {
            if(App._exception_occurred)
            {
                Debug.Log($"Env.SaveProfileToLocalSave() - skipping due to exception");
                return;
            }

            Debug.Log($"Env.SaveProfileToLocalSave()");
            File.WriteAllBytes(GetLocalSaveFileName(), CryptString(this.meta.SaveMetaToString()));
        }

        /// <summary>
        /// Encoding.ASCII turns characters outside 0 to 127 into '?', so such text does not come
        /// back unchanged. Example: 'A' (0x41) is stored as 0xBE.
        /// </summary>
        private byte[] CryptString(string s)
        {
            var b = ASCIIEncoding.ASCII.GetBytes(s);
            for(int i = 0; i < b.Length; i++)
            {
                var v = b[i];
                byte mask = 0xff;
                b[i] = (byte)(v ^ mask);
            }

            return b;
        }

        /// <summary>
        /// Applies the same XOR, which undoes itself, in place, so the array passed in is changed
        /// too.
        /// </summary>
        private string DeCryptString(byte[] raw)
        {
            for (int i = 0; i < raw.Length; i++)
            {
                var v = raw[i];
                byte mask = 0xff;
                raw[i] = (byte)(v ^ mask);
            }

            return ASCIIEncoding.ASCII.GetString(raw);
        }

        public void HideCursor()
        {
            Cursor.visible = false;
        }

        public void ShowCursor()
        {
            Cursor.visible = true;
        }

        void Update()
        {
            // Screen-pixel movement between consecutive frames; OnUpdate runs after it is
            // refreshed, so subscribers see this frame's delta.
            var delta = Input.mousePosition - _prev_position;
            mouse_delta = new Vector2(delta.x, delta.y);
            _prev_position = Input.mousePosition;

            if (OnUpdate != null)
            {
                OnUpdate();
            }
        }

        void CacheDLCInstalls()
        {
            this.DLCsInstalled = new List<bool>();
            // Builds one bool per DLCs entry, five with the current table.
            for(int i = 0; i < DLCs.Length; i++)
            {
                if(i >= 1 && DLCs[i] == 0u)
                {
                    this.DLCsInstalled.Add(true);
                    continue;
                }
                this.DLCsInstalled.Add(SteamApps.BIsDlcInstalled(new AppId_t(DLCs[i])));
            }
        }

        /// <summary>
        /// Valid only after Start has run CacheDLCInstalls; before that the list is null, and dlc
        /// must be within the length of DLCs.
        /// </summary>
        public bool IsDlcInstalled(int dlc)
        {
            return DLCsInstalled[dlc];
        }

        /// <summary>
        /// Only entries with a nonzero app id are checked, so with the current table the result is
        /// true only when indexes 1 and 3 are installed.
        /// </summary>
        public bool IsAllDlcInstalled()
        {
            var t = true;
            for(int i = 0; i < DLCs.Length; i++)
            {
                if(DLCs[i] != 0u)
                {
                    t = t && IsDlcInstalled(i);
                    
                }
            }

            return t;
        }
    }
}
