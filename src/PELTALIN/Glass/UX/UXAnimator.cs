/*
 * Runs the game's screen-to-screen transitions and its panel toggles. In Start it registers a
 * handler for each button event, and each handler routes to a transition, a panel toggle, an
 * analytics report or a restart. A transition is a chain of GameAction objects (ActionSequence,
 * ActionCall, ActionDelay, ActionWait1Frame, ActionConditional). The chain fades a black overlay
 * in, swaps which screen GameObjects are active, and applies options for the new screen. It then
 * fades the overlay out while "ejection" Fade actions move tagged Ejectable objects and zoom the
 * clock camera through AnimationCurves. Ejections write the shared rotation_add_throttle, a flag
 * stops the puzzle-to-lobby chain from running twice at once, and Update maps the Escape key onto
 * the panels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.VFX;
using Steamworks;

namespace PELTALIN.Glass.UX
{
    public class UXAnimator : MonoBehaviour
    {
        /// <summary>
        /// Content for one intermission screen. chapter is shown as it is and also passed to
        /// PassChapter; caption_strid and body_strid are ids that SetupIntermissions resolves
        /// through Localization.
        /// </summary>
        public class Intermission
        {
            public string chapter;
            public string caption_strid;
            public string body_strid;
        }

        /// <summary>
        /// Passed to Env.me.options.ApplyByScreen. The intermission steps pass Credits, because
        /// this enum has no separate intermission value.
        /// </summary>
        public enum Screen { Entry, Credits, Lobby, Puzzle }

        /// <summary>
        /// Root objects of the screens and panels, switched on and off only through SetActive.
        /// DeactivateAllScreens clears the main screens, while ActivateAllPanels and
        /// DeactivateAllPanels handle the panels together with lobby_screen.
        /// </summary>
        public GameObject lobby_screen;
        public GameObject puzzle_screen;
        public GameObject entry_screen;
        public GameObject credits_screen;
        public GameObject intermission_screen;
        public GameObject black_fader;
        public GameObject puzzles_hub;
        public GameObject options_screen;
        public GameObject options_screen_mobile;
        public GameObject escape_panel;
        public GameObject splash_screen;
        public GameObject tickets_panel;
        public GameObject reset_confirmation;

        /// <summary>
        /// action_screen_fade drives only this image's alpha, through black_fader_curve. The RGB
        /// values are the ones the image had when the fade action was built.
        /// </summary>
        public RawImage black_fader_image;
        public AnimationCurve black_fader_curve;
        /// <summary>
        /// Default curve for action_eject whenever a caller passes no curve.
        /// </summary>
        public AnimationCurve eject_curve;
        public AnimationCurve bum_velocity_curve;
        public AnimationCurve bum_fade_curve;
        public AnimationCurve bum_fly_curve;
        public AnimationCurve bum_zoom_curve;
        public AnimationCurve stamp_curve;
        public AnimationCurve bell_curve;
        public AnimationCurve pz_completion_curve;
        public AnimationCurve clock_zoom_complete_curve;

        public TextMeshProUGUI intermission_chapter;
        public TextMeshProUGUI intermission_caption;
        public TextMeshProUGUI intermission_body;

        public Transform black_bars;
        public Transform black_bars_vs;
        public Transform black_bars_hs;

        /// <summary>
        /// Base duration unit that most fade and ejection times are multiplied from. For example,
        /// the finale's first fade uses 4 * TEMPO = 8.8 and its credits fade 2 * TEMPO = 4.4.
        /// </summary>
        public const float TEMPO = 2.2f;
        const float DEF_FADE_TIME = 1.1f;
        const float INTRO_FADE_TIME = 1.1f;
        const float QUICK_FADE_TIME = 1.1f;
        /// <summary>
        /// Delay inserted after the overlay reaches black and one frame has passed, before screens
        /// are swapped or memory is cleaned up.
        /// </summary>
        const float BLACK_PAUSE = 0.3f;
        const float BLACK_PAUSE_PERF_MEASURE = BLACK_PAUSE * 5;

        public EntryHandler entry_handler;
        public Camera clock_camera;
        /// <summary>
        /// Endpoints and timings for the camera zoom that runs with every puzzle ejection.
        /// clock_complete_profile is used only by pz_complete_ejections.
        /// </summary>
        public ClockZoomProfile clock_eject_profile;
        public ClockZoomProfile clock_complete_profile;
        /// <summary>
        /// Default curve for action_clock_zoom when a caller passes no curve.
        /// </summary>
        public AnimationCurve clock_camera_zoom_curve;
        /// <summary>
        /// Written by action_eject on every update of an ejection whose throttle_rotations is above
        /// zero, and left at its last value otherwise. Its value ranges from 0 to about 34.09 times
        /// that throttle.
        /// </summary>
        [HideInInspector] public float rotation_add_throttle;

        public List<RectTransform> needle_circles;
        /// <summary>
        /// InteractionsAllowed reads this, and nothing in this class changes it.
        /// </summary>
        [HideInInspector] public int fading_count;

        public Texture2D quick_tick_texture;
        public Texture2D quick_tick_shadow_texture;

        public AnimationCurve decay_curve;

        public float DECAY_TIME = 0.8f;
        public float DECAY_STRENGTH = 7f;

        public TextMeshProUGUI version_info;

        /// <summary>
        /// action_eject filters this list by eject_tag, so an Ejectable animates only if it has
        /// been added here. reset_fragment_injections searches the scene instead, so it can reach
        /// objects missing from this list.
        /// </summary>
        public List<Ejectable> allEjectables = new List<Ejectable>();
        [HideInInspector] public List<BumerangVFX> active_bums = new List<BumerangVFX>();

        public float wp_open_delay = 0.5f;

        /// <summary>
        /// Makes sure game_Continued is reported at most once per component lifetime. The
        /// first-play path also sets it, so a player who started a new game is never counted as
        /// continuing in the same run.
        /// </summary>
        private bool continued_reported;
        /// <summary>
        /// Set when fade_from_clock_to_lobby starts and cleared as the last step of its chain. Both
        /// the quit and complete events route to that method, so a second call during the
        /// transition returns at once.
        /// </summary>
        private bool _fade_from_clock_to_lobby_active = false;

        /// <summary>
        /// Zoom endpoints for action_clock_zoom. The far values are used at curve value 0 and the
        /// normal values at 1. in_time sets the length of Out__FromBlack zooms and out_time the
        /// length of In__ToBlack zooms, each multiplied by TEMPO.
        /// </summary>
        [Serializable]
        public class ClockZoomProfile
        {
            public float clock_camera_far_size;
            public float clock_camera_far_y;
            public float clock_camera_normal_size;
            public float clock_camera_normal_y;
            public float in_time;
            public float out_time;
        }

        private void Start()
        {
            // Expects a TextAsset named buildtag under a Resources folder; its text is logged and
            // shown in version_info.
            string build_tag = Resources.Load<TextAsset>("buildtag").text;
            Debug.Log($"Running build: {build_tag}");
            version_info.text = $"Build: {build_tag}";

            SetupBlackBars();

            // The welcome intermission plays only when the welcome chapter has not been passed and
            // App.SKIP_INTRO is off; otherwise the player goes straight to the lobby. In both
            // branches meta.Enter is called after the transition has been started, not after it
            // ends.
            Evts.me.Register(Evt.btn_enter_lobby, e => {
                if (!Env.me.meta.HasChapter(MetaHandler.CHAPTER_WELCOME) && !App.SKIP_INTRO) {

                    GameAnalytics.CustomEvent("game_Began", new Dictionary<string, object>());

                    // Marking continued_reported here keeps a later return to the lobby in this
                    // run from also reporting game_Continued.
                    continued_reported = true;

                    fade_from_entry_to_welcome(Env.me.meta.Intermission_Welcome());
                } else {

                    if (!continued_reported) {
                        GameAnalytics.CustomEvent("game_Continued", new Dictionary<string, object>());
                        continued_reported = true;
                    }

                    fade_from_entry_to_lobby();
                }

                Env.me.meta.Enter();
            });

            Evts.me.Register(Evt.btn_quit_from_lobby, e => {
                fade_from_lobby_to_entry();
            });

            Evts.me.Register(Evt.btn_quit_from_entry, e => {
                fade_to_quit();
            });

            // The escape report reads the focused card's progress before the transition starts,
            // which later saves the profile and despawns the puzzle.
            Evts.me.Register(Evt.btn_quit_from_puzzle, e => {
                HandlePuzzleEscape();
                fade_from_clock_to_lobby();
            });

            // Completing a puzzle leaves through the same transition but sends no escape report;
            // the intermission choice in fade_from_clock_to_lobby tells the two cases apart.
            Evts.me.Register(Evt.btn_complete_from_puzzle, e => {
                fade_from_clock_to_lobby();
            });

            Evts.me.Register(Evt.btn_play_puzzle, e => {
                
                // Only the card's puzzle_name is used; the tutorial is told about the click before
                // the transition begins.
                var card = Env.me.lobby.GetFocusedPuzzle();

                Env.me.tutorial.Handle_PuzzleClicked();

                fade_from_lobby_to_clock(card.puzzle_name, false);
            });

            Evts.me.Register(Evt.btn_zoom_puzzle, e => {
                var card = Env.me.lobby.GetFocusedPuzzle();
                // just_zooming reaches SpawnPuzzle through fade_from_lobby_to_clock; it is the
                // only difference from btn_play_puzzle, apart from the tutorial call.
                fade_from_lobby_to_clock(card.puzzle_name, false, just_zooming: true);
            });

            Evts.me.Register(Evt.btn_enter_credits, e => {
                fade_from_entry_to_credits();
            });

            Evts.me.Register(Evt.btn_quit_from_credits, e => {
                fade_from_credits_to_entry();
            });

            Evts.me.Register(Evt.btn_show_options, e => {
                show_options();
            });

            // Settings are saved before ApplyOptions, because ApplyOptions may restart the
            // application and never return to hide the panel.
            Evts.me.Register(Evt.btn_close_options, e => {
                Env.me.options.SaveSettings();
                ApplyOptions();
            });

            Evts.me.Register(Evt.btn_close_escape_panel, e => {
                hide_escape_panel();
            });

            Evts.me.Register(Evt.btn_exit_application_now, e => {
                Debug.Log("Quitting");
                Application.Quit();
            });

            Evts.me.Register(Evt.btn_close_tickets_panel, e => {
                hide_tickets_panel();
            });

            Evts.me.Register(Evt.btn_show_tickets_panel, e => {
                show_tickets_panel(null, "menu");
            });

            Evts.me.Register(Evt.btn_toggle_description, e => {
                Env.me.lobby.ToggleDescrpitionMode();
            });

            // Changing the difficulty rebuilds the spawned puzzle at once, keeping its current
            // zooming state.
            Evts.me.Register(Evt.btn_toggle_diff, e => {
                Env.me.puzzle.ToggleDiff();
                respawn_puzzle();
            });

            Evts.me.Register(Evt.btn_toggle_timer, e => {
                Env.me.puzzle.ToggleTimer();
            });

            Evts.me.Register(Evt.btn_hide_description, e => {
                Env.me.puzzle.HideDescription();
            });

            Evts.me.Register(Evt.btn_show_reset_confirmation, e => {
                reset_confirmation.SetActive(true);
            });

            Evts.me.Register(Evt.btn_hide_reset_confirmation, e => {
                reset_confirmation.SetActive(false);
            });

            // The reset profile is written before the restart. default(Resolution) is passed
            // together with false, unlike the resolution restart in ApplyOptions, which passes
            // true and the chosen resolution.
            Evts.me.Register(Evt.btn_reset_game_progress, e => {
                Env.me.meta.NewGame();
                Env.me.SaveProfile();
                App.Restart(false, default(Resolution));
            });

            Evts.me.Register(Evt.btn_dorvovo_hub, e => {
                Application.OpenURL("https://store.steampowered.com/dev/dorvovo");
            });

            Evts.me.Register(Evt.btn_get_more_content, e => {
                Application.OpenURL("https://store.steampowered.com/dlc/STEAM_APP_ID");
            });
        }

        /// <summary>
        /// Sends puzzle_Escaped only for a card that is not completed and has at least one entry in
        /// last_sticked for its current diff. Progress is a rounded percentage of last_total; for
        /// example, 7 of 20 gives 35. The country tag is looked up even when nothing is sent.
        /// </summary>
        private void HandlePuzzleEscape()
        {
            var card = Env.me.lobby.GetFocusedPuzzle();
            var country_tag = Env.me.meta.FindPuzzleByCard(card).country_tag;

            if (card.completed == 0 && card.last_sticked[card.diff].Count > 0) {
                var progress = Mathf.RoundToInt((float)card.last_sticked[card.diff].Count / card.last_total * 100f);

                GameAnalytics.CustomEvent("puzzle_Escaped", new Dictionary<string, object>{
                    {"country", country_tag},
                    {"progress", progress}
                });
            }
        }

        /// <summary>
        /// With a 16:9 ratio the bars are hidden. With 4:3 only the black_bars_hs child is shown,
        /// and any other ratio shows only black_bars_vs.
        /// </summary>
        void SetupBlackBars()
        {
            var ar = App.ResolveAspectRatio();

            if (ar == AspectRatio.Aspect_16x9) {
                black_bars.gameObject.SetActive(false);
                return;
            }

            if (ar == AspectRatio.Aspect_4x3)
            {
                black_bars.gameObject.SetActive(true);
                black_bars_vs.gameObject.SetActive(false);
                black_bars_hs.gameObject.SetActive(true);
                return;
            }

            black_bars.gameObject.SetActive(true);
            black_bars_vs.gameObject.SetActive(true);
            black_bars_hs.gameObject.SetActive(false);
        }

        /// <summary>
        /// Applies the pending changes that OptionsHandler recorded and clears each flag it uses.
        /// Fullscreen is applied first, so SetResolution receives the new fullscreen value. When
        /// App.ShouldRestart accepts the resolution, the profile is saved and the app restarts, and
        /// the method returns without hiding the options. Otherwise on_ResolutionChanged is raised.
        /// </summary>
        void ApplyOptions()
        {
            Debug.Log("UX.ApplyOptions()");

            var os = options_screen.GetComponent<Puzzle.OptionsHandler>();

            bool fs = UnityEngine.Screen.fullScreen;
            if (os._fullscreen_changed) {
                os._fullscreen_changed = false;
                UnityEngine.Screen.fullScreen = os._target_fullscreen;
                fs = os._target_fullscreen;
            }

            if (os._resultion_changed)
            {
                os._resultion_changed = false;
                var r = os._target_resolution;
                UnityEngine.Screen.SetResolution(r.width, r.height, fs, r.refreshRate);

                // The resolution has already been requested from Screen before this check,
                // whichever branch follows.
                if (App.ShouldRestart(r))
                {
                    Env.me.SaveProfile();
                    App.Restart(true, r);
                    return;
                }
                else
                {
                    Env.me.on_ResolutionChanged.Invoke();
                }
            }

            hide_options();
        }

        public bool InteractionsAllowed() => fading_count == 0;

        /// <summary>
        /// The overlay is switched on at once and the quit waits for the DEF_FADE_TIME fade plus
        /// 0.5. The entry ejections and the music fade are started beside the chain rather than
        /// inside it.
        /// </summary>
        public void fade_to_quit()
        {
            black_fader.SetActive(true);

            new ActionSequence(
                action_screen_fade(FadeDirection.In__ToBlack, DEF_FADE_TIME),
                new ActionDelay(0.5f),
                new ActionCall(() => {
                    Debug.Log("Quitting");
                    Application.Quit();
            })).Start();

            entry_ejections(FadeDirection.Out__FromBlack).Start();
            Env.me.music.FadeOutAll();
        }
        
        /// <summary>
        /// The escape panel is closed first, so options replaces it instead of stacking on it.
        /// UpdateAll refreshes the controls from the current settings each time the panel opens.
        /// </summary>
        public void show_options()
        {
            escape_panel.SetActive(false);
            options_screen.SetActive(true);
            options_screen.GetComponentInChildren<Puzzle.OptionsHandler>().UpdateAll();
        }

        public void hide_options()
        {
            options_screen.SetActive(false);
        }

        public void show_escape_panel()
        {
            escape_panel.SetActive(true);
        }

        public void hide_escape_panel()
        {
            escape_panel.SetActive(false);
        }

        /// <summary>
        /// A menu-opened panel reports an empty region whatever region_required holds; other
        /// contexts report region_required as given.
        /// </summary>
        public void show_tickets_panel(string region_required, string context)
        {
            tickets_panel.SetActive(true);

            GameAnalytics.CustomEvent("iap_open", new Dictionary<string, object>{
                {"region", context == "menu" ? string.Empty : region_required},
                {"context", context}
            });
        }

        public void hide_tickets_panel()
        {
            tickets_panel.SetActive(false);
        }

        /// <summary>
        /// Startup path. All screens are cleared, then the splash screen and overlay are shown, and
        /// the entry options are applied before the chain runs. Inside the chain the entry screen
        /// replaces the splash, its fade-out and ejections start on their own, and achievement
        /// syncing is queued to run after a 3 delay.
        /// </summary>
        public void fade_in_from_dark_to_entry()
        {
            DeactivateAllScreens();
            splash_screen.SetActive(true);
            black_fader.SetActive(true);
           
            Env.me.options.ApplyByScreen(Screen.Entry);

            bool has_logo = false;

            GameAction logo = has_logo
                ? new ActionSequence(action_screen_fade(FadeDirection.Out__FromBlack, TEMPO), new ActionDelay(1.25f), action_screen_fade(FadeDirection.In__ToBlack, TEMPO))
                : new ActionCall(() => { });

            new ActionSequence(
                logo,
                new ActionCall(() => {
                    splash_screen.SetActive(false);
                    entry_screen.SetActive(true);
                    black_fader.SetActive(true);
                    // The panels and lobby_screen are switched on here and switched off by
                    // DeactivatePanels after the 0.1 delay that follows, so they are active
                    // briefly while the entry screen comes up.
                    ActivateAllPanels();

                    entry_handler.UpdateContent();

                    action_screen_fade(FadeDirection.Out__FromBlack, TEMPO).Start();
                    entry_ejections(FadeDirection.In__ToBlack).Start();
                    Env.me.sounds.PlaySound("roll_in_entry");
                    Env.me.music.PlayTheme("Entry");

                    new ActionSequence(new ActionDelay(3f), new ActionCall(() => {
                        Env.me.meta.SyncAchivements();
                    })).Start();
                }),
                new ActionDelay(0.1f),
                new ActionCall(() => {
                    DeactivateAllPanels();
                })
            ).Start();
        }

        /// <summary>
        /// Skips all fades. The puzzle screen is activated, then one frame passes before options
        /// are applied and the puzzle is spawned without zooming.
        /// </summary>
        public void goto_puzzle_instant(string clock_id)
        {
            DeactivateAllScreens();
            puzzle_screen.SetActive(true);

            new ActionSequence(
                new ActionWait1Frame(),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Puzzle);
                }),
                new ActionCall(() => {
                    Env.me.puzzle.SpawnPuzzle(clock_id, false);
                })
            ).Start();
        }

        /// <summary>
        /// The entry ejections start as the first step, so they run while the overlay fades to
        /// black. Once black, memory is cleaned up, the screens are swapped and lobby state is
        /// refreshed. One more frame passes before the lobby intro and ejections start beside the
        /// fade back out. The lobby theme starts at once, not when the screen changes.
        /// </summary>
        public void fade_from_entry_to_lobby()
        {
            Env.me.sounds.PlaySound("roll_out");
            new ActionSequence(
                new ActionCall(() => {
                    entry_ejections(FadeDirection.Out__FromBlack).Start();
                }),
                action_screen_fade(FadeDirection.In__ToBlack, QUICK_FADE_TIME),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    App.CleanupMemory();
                }),
                new ActionCall(() => {
                    entry_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    lobby_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_map");
                }),
                new ActionCall(() => {
                    Env.me.globe.UpdatePartialStatus();
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Lobby);
                }),
                new ActionCall(() => {
                    Env.me.vfx_supervisor.ResetRotationsCache();
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    Env.me.lobby.AnimateIntro(Env.me.lobby.GetFocusedPuzzle(), true);
                }),
                new ActionCall(() => {
                    lobby_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, QUICK_FADE_TIME)
            ).Start();

            Env.me.music.PlayTheme("Lobby");
        }

        /// <summary>
        /// The chapter text is used as it is, while caption and body go through Localization using
        /// their string ids.
        /// </summary>
        private void SetupIntermissions(Intermission content)
        {
            intermission_chapter.text = content.chapter;
            intermission_caption.text = Localization.me.Localize(content.caption_strid);
            intermission_body.text = Localization.me.Localize(content.body_strid);
        }

        /// <summary>
        /// Finale path: lobby to an intermission, then on to credits. The first fade to black is
        /// long (4 * TEMPO = 8.8). The chapter is passed and the entry content is refreshed while
        /// hidden. The farewell achievement is set and stored once the intermission is visible, and
        /// the screen holds for 8 before fading to credits with the entry theme. Nothing in this
        /// chain leaves the credits; btn_quit_from_credits does that.
        /// </summary>
        public void fade_from_lobby_to_finito(Intermission content)
        {
            Env.me.sounds.PlaySound("roll_out");
            new ActionSequence(
                action_screen_fade(FadeDirection.In__ToBlack, 4 * TEMPO),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    App.CleanupMemory();
                }),
                new ActionCall(() => {
                    lobby_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    intermission_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    SetupIntermissions(content);
                }),
                new ActionCall(() => {
                    Env.me.meta.PassChapter(content.chapter);
                }),
                new ActionCall(() => {
                    entry_handler.UpdateContent();
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Credits);
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    intermission_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, TEMPO),
                new ActionCall(() => {
                    SteamUserStats.SetAchievement("ACH_FAREWELL");
                    SteamUserStats.StoreStats();
                }),
                new ActionDelay(8f),
                action_screen_fade(FadeDirection.In__ToBlack, TEMPO),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    intermission_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    credits_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    Env.me.music.PlayTheme("Entry");
                }),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_credits");
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    credits_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, 2 * TEMPO)
            ).Start();
        }

        /// <summary>
        /// First-play path. The entry ejections start outside the chain so they overlap the 1.65
        /// fade to black (DEF_FADE_TIME * 1.5). The welcome intermission then shows for an 8 hold,
        /// and the welcome achievement is stored. The chain fades to black again and brings up the
        /// lobby with the same steps as fade_from_entry_to_lobby. The lobby theme starts
        /// immediately, so it already plays during the intermission.
        /// </summary>
        public void fade_from_entry_to_welcome(Intermission content)
        {
           entry_ejections(FadeDirection.Out__FromBlack).Start();
            Env.me.sounds.PlaySound("roll_out");
            new ActionSequence(
                action_screen_fade(FadeDirection.In__ToBlack, DEF_FADE_TIME * 1.5f),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    entry_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    intermission_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    SetupIntermissions(content);
                }),
                new ActionCall(() => {
                    Env.me.meta.PassChapter(content.chapter);
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Credits);
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    intermission_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, TEMPO),
                new ActionCall(() => {
                    SteamUserStats.SetAchievement("ACH_WELCOME");
                    SteamUserStats.StoreStats();
                }),
                new ActionDelay(8f),
                action_screen_fade(FadeDirection.In__ToBlack, TEMPO),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    intermission_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    lobby_screen.SetActive(true);
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_map");
                }),
                new ActionCall(() => {
                    Env.me.globe.UpdatePartialStatus();
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Lobby);
                }),
                new ActionCall(() => {
                    Env.me.vfx_supervisor.ResetRotationsCache();
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    Env.me.lobby.AnimateIntro(Env.me.lobby.GetFocusedPuzzle(), true);
                }),
                new ActionCall(() => {
                    lobby_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, TEMPO)
            ).Start();

            Env.me.music.PlayTheme("Lobby");
        }

        /// <summary>
        /// Entry to credits. The ejections run during the fade to black, and the screens are
        /// swapped after BLACK_PAUSE. The credits ejections start one frame after the options are
        /// applied, beside the fade back out.
        /// </summary>
        public void fade_from_entry_to_credits()
        {
            Env.me.sounds.PlaySound("roll_out");
            new ActionSequence(
                new ActionCall(() => {
                    entry_ejections(FadeDirection.Out__FromBlack).Start();
                }),
                action_screen_fade(FadeDirection.In__ToBlack, DEF_FADE_TIME),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    entry_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    credits_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_credits");
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Credits);
                }),
                new ActionCall(() => {
                    Env.me.vfx_supervisor.ResetRotationsCache();
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    credits_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, DEF_FADE_TIME)
            ).Start();
        }

        /// <summary>
        /// Mirror of fade_from_entry_to_credits with the screens reversed.
        /// </summary>
        public void fade_from_credits_to_entry()
        {
            Env.me.sounds.PlaySound("roll_out");
            new ActionSequence(
                new ActionCall(() => {
                    credits_ejections(FadeDirection.Out__FromBlack).Start();
                }),
                action_screen_fade(FadeDirection.In__ToBlack, DEF_FADE_TIME),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    credits_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    entry_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_entry");
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Entry);
                }),
                new ActionCall(() => {
                    Env.me.vfx_supervisor.ResetRotationsCache();
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    entry_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, DEF_FADE_TIME)
            ).Start();
        }

        /// <summary>
        /// The cursor reset and the globe's leave animation start before the chain. After the
        /// screen swap, entry_handler.UpdateContent waits one frame, so the entry screen shows
        /// current data before its ejections run.
        /// </summary>
        public void fade_from_lobby_to_entry()
        {
            Env.me.sounds.PlaySound("roll_out");
            Env.me.options.SetNormalCursor();
            Env.me.lobby.globe.AnimateLeave();

            new ActionSequence(
                new ActionCall(() => {
                    lobby_ejections(FadeDirection.Out__FromBlack).Start();
                }),
                action_screen_fade(FadeDirection.In__ToBlack, QUICK_FADE_TIME),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    App.CleanupMemory();
                }),
                new ActionCall(() => {
                    lobby_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    entry_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_entry");
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Entry);
                }),
                new ActionCall(() => {
                    Env.me.vfx_supervisor.ResetRotationsCache();
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    entry_handler.UpdateContent();
                }),
                new ActionCall(() => {
                    entry_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, QUICK_FADE_TIME)
            ).Start();

            Env.me.music.PlayTheme("Entry");
        }

        /// <summary>
        /// The intermission before this puzzle is looked up once, before the chain is built. When
        /// there is one, it plays between the black lobby and the puzzle: a 7.7 fade out, an 8
        /// hold, then a 3.3 fade back to black. For a card not yet completed, diff is set to the
        /// last completed diff before spawning. The final fade out takes 2.75 after an intermission
        /// and 1.1 otherwise, and the puzzle is activated only after it ends.
        /// </summary>
        public void fade_from_lobby_to_clock(string clock_id, bool from_start, bool just_zooming = false)
        {
            // A null result makes the ActionConditional below skip the intermission branch and go
            // straight to the puzzle screen.
            var itm = Env.me.meta.Intermission_Before(clock_id);

            Env.me.sounds.PlaySound("roll_out");
            Env.me.music.PlayTheme(Cfg.me.FindPuzzle(clock_id).theme);
            Env.me.options.SetNormalCursor();

            new ActionSequence(
                action_screen_fade(FadeDirection.In__ToBlack, DEF_FADE_TIME),
                new ActionConditional(
                    () => itm != null,
                    new ActionSequence(
                        new ActionCall(() => {
                            lobby_screen.SetActive(false);
                        }),
                        new ActionCall(() => {
                            intermission_screen.SetActive(true);
                        }),
                        new ActionCall(() => {
                            SetupIntermissions(itm);
                        }),
                        new ActionCall(() => {
                            Env.me.meta.PassChapter(itm.chapter);
                        }),
                        new ActionCall(() => {
                            Env.me.options.ApplyByScreen(Screen.Credits);
                        }),
                        new ActionWait1Frame(),
                        new ActionCall(() => {
                            intermission_ejections(FadeDirection.In__ToBlack).Start();
                        }),
                        action_screen_fade(FadeDirection.Out__FromBlack, 3.5f * TEMPO),
                        new ActionDelay(8f),
                        action_screen_fade(FadeDirection.In__ToBlack, 1.5f * TEMPO),
                        new ActionCall(() => {
                            intermission_screen.SetActive(false);
                        })
                    ), null),
                new ActionCall(() => {
                    puzzle_screen.SetActive(true);
                }),
                new ActionCall(() => {
                    lobby_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    Env.me.vfx_supervisor.ResetRotationsCache();
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Puzzle);
                }),
                new ActionWait1Frame(),
                new ActionWait1Frame(),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    App.CleanupMemory();
                }),
                new ActionCall(() => {
                    Debug.Log("RunPuzzle i6");
                }),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    var card = Env.me.meta.FindPuzzleByName(clock_id);
                    if (card.completed == 0) {
                        card.diff = Env.me.meta.State().last_completed_diff;
                    }
                    Env.me.puzzle.SpawnPuzzle(clock_id, just_zooming);
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    App.CleanupMemory();
                }),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_puzzle");
                }),
                new ActionCall(() => {
                    puzzle_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, QUICK_FADE_TIME * (itm != null ? 2.5f : 1f)),
                new ActionCall(() => {
                    Env.me.puzzle.ActivatePuzzle();
                })
            ).Start();

            // The lobby ejections and enter animation run beside the chain from its start,
            // overlapping the first fade to black.
            lobby_ejections(FadeDirection.Out__FromBlack).Start();
            Env.me.lobby.AnimateEnterPuzzle();
        }

        /// <summary>
        /// Returns from a puzzle to the lobby. The puzzle is deactivated before its ejections, and
        /// the profile is saved once the screen is black but before the puzzle is despawned. An
        /// intermission plays only when the puzzle was completed for the first time before this
        /// exit. The lobby then comes back through its intro and ejections, and the guard flag is
        /// cleared only after the final fade ends.
        /// </summary>
        public void fade_from_clock_to_lobby()
        {
            if (_fade_from_clock_to_lobby_active) {
                return;
            }
            
            // SpawnedPuzzle is read here, before the chain despawns it.
            var itm = Env.me.meta.Intermission_After(Env.me.puzzle.SpawnedPuzzle().puzzle_name);

            if (!Env.me.puzzle.complete_puzzle_for_the_first_time_before_exit) {
                itm = null;
            }

            Env.me.sounds.PlaySound("roll_out");
            _fade_from_clock_to_lobby_active = true;

            new ActionSequence(
                new ActionCall(() => {
                    Env.me.puzzle.DeactivatePuzzle();
                }),
                new ActionCall(() => {
                    puzzle_ejections(FadeDirection.Out__FromBlack).Start();
                }),
                action_screen_fade(FadeDirection.In__ToBlack, QUICK_FADE_TIME),
                new ActionCall(() => {
                    Env.me.SaveProfile();
                }),
                new ActionCall(() => {
                    Env.me.puzzle.DespawnPuzzle();
                }),
                new ActionWait1Frame(),
                new ActionDelay(BLACK_PAUSE),
                new ActionCall(() => {
                    App.CleanupMemory();
                }),
                new ActionCall(() => {
                    Env.me.globe.UpdatePartialStatus();
                }),
                new ActionCall(() => {
                    puzzle_screen.SetActive(false);
                }),
                new ActionCall(() => {
                    App.CleanupMemory();
                }),
                new ActionWait1Frame(),
                new ActionConditional(
                    () => itm != null,
                    new ActionSequence(
                        new ActionCall(() => {
                            intermission_screen.SetActive(true);
                        }),
                        new ActionCall(() => {
                            SetupIntermissions(itm);
                        }),
                        new ActionCall(() => {
                            Env.me.meta.PassChapter(itm.chapter);
                        }),
                        new ActionCall(() => {
                            Env.me.options.ApplyByScreen(Screen.Credits);
                        }),
                        new ActionWait1Frame(),
                        new ActionCall(() => {
                            intermission_ejections(FadeDirection.In__ToBlack).Start();
                        }),
                        action_screen_fade(FadeDirection.Out__FromBlack, 3.5f * TEMPO),
                        new ActionDelay(8f),
                        action_screen_fade(FadeDirection.In__ToBlack, 1.5f * TEMPO),
                        new ActionCall(() => {
                            intermission_screen.SetActive(false);
                        }))
                    , null),
                new ActionCall(() => {
                    lobby_screen.SetActive(true);
                    
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    Env.me.sounds.PlaySound("roll_in_map");
                }),
                new ActionCall(() => {
                    Env.me.vfx_supervisor.ResetRotationsCache();
                }),
                new ActionCall(() => {
                    Env.me.options.ApplyByScreen(Screen.Lobby);
                    
                }),
                new ActionWait1Frame(),
                new ActionCall(() => {
                    Env.me.lobby.AnimateIntro(Env.me.lobby.GetFocusedPuzzle(), false);
                }),
                new ActionCall(() => {
                    lobby_ejections(FadeDirection.In__ToBlack).Start();
                }),
                action_screen_fade(FadeDirection.Out__FromBlack, DEF_FADE_TIME),
                new ActionCall(() => {
                    _fade_from_clock_to_lobby_active = false;
                })
            ).Start();

            Env.me.music.PlayTheme("Lobby");
        }

        /// <summary>
        /// Rebuilds the current puzzle under the same name and keeps its zooming state; unlike the
        /// screen transitions, it uses no fade.
        /// </summary>
        public void respawn_puzzle()
        {
            var puzzle_name = Env.me.puzzle.SpawnedEntry().puzzle_name;
            Env.me.puzzle.DespawnPuzzle();
            Env.me.puzzle.SpawnPuzzle(puzzle_name, Env.me.puzzle.zooming);
        }

        /// <summary>
        /// Calls Setup on every fragments-tagged Ejectable that FindObjectsOfType returns, which
        /// covers only active objects. This does not depend on allEjectables.
        /// </summary>
        public void reset_fragment_injections()
        {
            FindObjectsOfType<Ejectable>().Where(i => i.eject_tag == "fragments").ToList().ForEach(i => i.Setup());
        }

        /// <summary>
        /// Resets the fragments, then zooms the clock camera with the completion profile and
        /// clock_zoom_complete_curve in place of the default zoom curve.
        /// </summary>
        public GameAction pz_complete_ejections(FadeDirection dir)
        {
            float time = TEMPO * (dir == FadeDirection.Out__FromBlack ? 1.62f : 0.6f);

            return new ActionSequence(
                new ActionCall(() => {
            reset_fragment_injections();
                }),
                new ActionAccord(
                    action_clock_zoom(dir, clock_complete_profile, this.clock_zoom_complete_curve)
                )
            );
        }

        /// <summary>
        /// Fragments are reset before the group starts. Each tag has its own length per direction;
        /// for example, stand takes 0.77 leaving and 4.4 entering, and clock takes 1.1 leaving and
        /// 2.64 entering. puzzle_hints is non-locking and waits 3.6 only when leaving. Only the
        /// puzzle tag drives rotation_add_throttle, and fragments take 4.4 leaving and 1.1
        /// entering.
        /// </summary>
        public GameAction puzzle_ejections(FadeDirection dir)
        {
            return new ActionSequence(
                new ActionCall(() => {
                    reset_fragment_injections();
                }),

                new ActionAccord(
                    new ActionCall(() => {
                        Env.me.tutorial.Handle_PuzzleEject(dir);
                    }),
                    action_eject("complete_block_out", dir, DEF_FADE_TIME),
                    action_eject("record_block_out", dir, DEF_FADE_TIME),
                    action_eject("puzzle", dir, TEMPO, throttle_rotations: 1f),
                    action_eject("puzzle_hints", dir, TEMPO, 0, null, dir == FadeDirection.Out__FromBlack ? 3.6f : 0, false),
                    action_eject("stand", dir, dir == FadeDirection.Out__FromBlack ? (0.35f * TEMPO) : 2f * TEMPO),
                    action_eject("clock", dir, dir == FadeDirection.Out__FromBlack ? (0.5f * TEMPO) : 1.2f * TEMPO),
                    action_eject("title", dir, 0.75f * TEMPO, 0f),
                    action_clock_zoom(dir, clock_eject_profile, null),
                    new ActionSequence(
                        fragment_ejections(dir, 1f))
                )
            );
        }

        /// <summary>
        /// The entry tag drives rotation_add_throttle at 0.55 (0.25 * TEMPO). entry_back takes 5.17
        /// leaving and 1.1 entering, and entry_stats takes 3.3 leaving and 2.2 entering.
        /// </summary>
        private GameAction entry_ejections(FadeDirection dir)
        {
            return new ActionSequence(
                new ActionAccord(
                    action_eject("entry", dir, TEMPO, 0.25f * TEMPO),
                    action_eject("entry_back", dir, dir == FadeDirection.Out__FromBlack ? 2.35f * TEMPO : 0.5f * TEMPO),
                    action_eject("entry_stats", dir, dir == FadeDirection.Out__FromBlack ? (1.5f * TEMPO) : TEMPO, 0, null, dir == FadeDirection.Out__FromBlack ? 0 : 0))
            );
        }

        /// <summary>
        /// A single tag over 2.2 with full rotation throttle.
        /// </summary>
        private GameAction credits_ejections(FadeDirection dir)
        {
            return new ActionSequence(
               new ActionAccord(
                action_eject("credits", dir, TEMPO, 1f)
                )
            );
        }

        /// <summary>
        /// A single tag over 8.8 (4 * TEMPO) with full rotation throttle, so rotations are held
        /// back for the whole intermission ejection.
        /// </summary>
        private GameAction intermission_ejections(FadeDirection dir)
        {
            return new ActionSequence(
               new ActionAccord(
                action_eject("intermission", dir, 4 * TEMPO, 1f)
                )
            );
        }

        /// <summary>
        /// The tutorial is notified inside the same group. lobby_puzzle throttles rotations at
        /// 0.72. lobby_hints takes 2.024 (0.88 * 2.3) with a 1.6 delay when leaving, and 0.77 with
        /// no delay when entering.
        /// </summary>
        private GameAction lobby_ejections(FadeDirection dir)
        {
            return new ActionSequence(
                new ActionAccord(
                new ActionCall(() => { Env.me.tutorial.Handle_LobbyEject(dir); }),
                action_eject("lobby_puzzle", dir, TEMPO, 0.72f),
                action_eject("lobby_stand", dir, dir == FadeDirection.Out__FromBlack ? 0.75f * TEMPO : TEMPO),
                action_eject("lobby_clock", dir, dir == FadeDirection.Out__FromBlack ? 0.5f * TEMPO : 1.2f * TEMPO),
                action_eject("lobby_title", dir, 0.75f * TEMPO),
                action_eject("lobby_hints", dir, dir == FadeDirection.Out__FromBlack ? 0.88f * 2.3f : 0.35f * TEMPO, 0, null, dir == FadeDirection.Out__FromBlack ? 1.6f : 0)
            )
            );
        }

        /// <summary>
        /// Leaving takes 2 * TEMPO and entering TEMPO / 2, both scaled by temp_scale; with the
        /// default scale of 1 that is 4.4 and 1.1.
        /// </summary>
        private GameAction fragment_ejections(FadeDirection dir, float temp_scale = 1f)
        {
            return action_eject("fragments", dir, (dir == FadeDirection.Out__FromBlack ? 2*TEMPO : TEMPO / 2f) * temp_scale, 1f, null, 0, true);
        }

        /// <summary>
        /// Builds a Fade whose length comes from the profile (in_time for Out__FromBlack, out_time
        /// for In__ToBlack, times TEMPO). Each update passes the Fade's alpha through the curve,
        /// then lerps the camera's orthographic size and local y between the far and normal values.
        /// For example, a far size of 10, a normal size of 5 and a curve value of 0.5 give 7.5.
        /// Only the y of localPosition is changed.
        /// </summary>
        public GameAction action_clock_zoom(FadeDirection dir, ClockZoomProfile pfl, AnimationCurve curve = null)
        {
            if (curve == null) {
                curve = clock_camera_zoom_curve;
            }

            return new Fade(
                dir: dir,
                time: dir == FadeDirection.Out__FromBlack
                    ? pfl.in_time * TEMPO
                    : pfl.out_time * TEMPO,
                on_update: alpha => {
                    alpha = curve.Evaluate(alpha);

                    clock_camera.orthographicSize = Mathf.Lerp(
                        pfl.clock_camera_far_size,
                        pfl.clock_camera_normal_size, alpha);

                    var lp = clock_camera.transform.localPosition;
                    lp.y = Mathf.Lerp(
                        pfl.clock_camera_far_y,
                        pfl.clock_camera_normal_y, alpha);

                    clock_camera.transform.localPosition = lp;
                    
                }
                );
        }

        /// <summary>
        /// Builds a Fade that moves every Ejectable in allEjectables with this tag. Each update
        /// passes the curve value to EjectBy. When throttle_rotations is above zero,
        /// rotation_add_throttle is also set: a * (75 / 2.2) * throttle for Out__FromBlack and (1 -
        /// a) times the same for In__ToBlack. For example, a = 0.5 with throttle 1 gives about
        /// 17.05 either way.
        /// </summary>
        public GameAction action_eject(string eject_tag, FadeDirection dir, float time, float throttle_rotations = 0f, AnimationCurve curve = null, float delay = 0f, bool locking = true)
        {
            if (curve == null) {
                curve = eject_curve;
            }
            
            IEnumerable<Ejectable> objs = null;

            return new Fade(
                time: time,
                dir: dir,
                on_start: () => {
                    // The Where query is deferred, so the list is filtered again on every update
                    // and Ejectables added after the fade starts are still moved.
                    objs = allEjectables.Where(i => i.eject_tag == eject_tag);
                },
                on_update: alpha => {
                    var a = curve.Evaluate(alpha);

                    if (throttle_rotations > 0f) {
                        if (dir == FadeDirection.Out__FromBlack) {
                            this.rotation_add_throttle = a * (75f/2.2f) * throttle_rotations;
                        } else {
                            this.rotation_add_throttle = (1f - a) * (75f / 2.2f) * throttle_rotations;
                        }
                    }

                    foreach(var o in objs) {
                        o.EjectBy(a);
                    }
                },
                delay: delay,
                locking: locking
            );
        }

        /// <summary>
        /// Builds a Fade that sets only the overlay's alpha, to black_fader_curve of the Fade value
        /// times cap; cap is 1 at every call in this class. The colour captured at build time
        /// supplies RGB for every frame.
        /// </summary>
        private GameAction action_screen_fade(FadeDirection direction, float time, float cap = 1f)
        {
            var sc = black_fader_image.color;

            return new Fade(
                time: time,
                dir: direction,
                on_update: a => {
                    
                    black_fader_image.color = new Color(sc.r, sc.g, sc.b, black_fader_curve.Evaluate(a) * cap);
                },
                on_start: () => {
                    // Every fade switches the overlay on at start; only fades out of black switch
                    // it off at the end, so a fade to black leaves it active.
                    black_fader.SetActive(true);
                },
                on_finish: () => {
                    if (direction == FadeDirection.Out__FromBlack) {
                        black_fader.SetActive(false);
                    }
                }
            );
        }

        /// <summary>
        /// Refreshes the globe's partial status and then sets all of its bulbs at once, without a
        /// transition.
        /// </summary>
        public void UpdateTicketsStats()
        {
            Env.me.globe.UpdatePartialStatus();
            Env.me.globe.UpdateAllBulbsInstantly();
        }

        /// <summary>
        /// Also switches on lobby_screen, which DeactivateAllPanels switches off again.
        /// </summary>
        public void ActivateAllPanels()
        {
            tickets_panel.SetActive(true);
            escape_panel.SetActive(true);
            options_screen.SetActive(true);
            lobby_screen.SetActive(true);
        }

        public void DeactivateAllPanels()
        {
            tickets_panel.SetActive(false);
            escape_panel.SetActive(false);
            options_screen.SetActive(false);
            lobby_screen.SetActive(false);
        }

        /// <summary>
        /// Clears every main screen, the reset confirmation, the splash and the overlay. The
        /// tickets, escape and options panels are left as they are, and puzzles_hub is handled only
        /// when it is assigned.
        /// </summary>
        public void DeactivateAllScreens()
        {
            lobby_screen.SetActive(false);
            puzzle_screen.SetActive(false);
            entry_screen.SetActive(false);
            credits_screen.SetActive(false);
            intermission_screen.SetActive(false);
            reset_confirmation.SetActive(false);
            splash_screen.SetActive(false);
            black_fader.SetActive(false);
            
            if (puzzles_hub != null) {
                puzzles_hub.SetActive(false);
            }
        }

        private void OnApplicationFocus(bool focus)
        {

        }

        private void OnApplicationPause(bool pause)
        {

        }

        private void Update()
        {
            // Escape closes one layer per press in this order: options, then the escape panel,
            // then tickets. With none of these open, it opens the escape panel. The mobile options
            // screen is not checked.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (options_screen.activeSelf) {
                    Env.me.sounds.PlaySound("panel_hide");
                    hide_options();
                    return;
                }

                if (escape_panel.activeSelf) {
                    hide_escape_panel();
                    Env.me.sounds.PlaySound("panel_hide");
                    return;
                }

                if (tickets_panel.activeSelf) {
                    hide_tickets_panel();
                    Env.me.sounds.PlaySound("panel_hide");
                    return;
                }

                if (!escape_panel.activeSelf) {
                    show_escape_panel();
                    Env.me.sounds.PlaySound("panel_show");
                }
            }
        }
    }
}
