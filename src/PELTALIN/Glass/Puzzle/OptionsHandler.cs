/*
 * Binds the desktop options controls to Env.me.options. Awake wires each control so that a user
 * change calls the matching setter at once. Resolution and fullscreen are the exception: they are
 * only recorded in public fields with a changed flag, for other code to read and apply. UpdateAll
 * rebuilds the resolution and anti-aliasing lists and loads every control from the stored
 * settings. Setting a Toggle, Slider or Dropdown to a different value raises its onValueChanged,
 * so UpdateAll also re-runs the listeners with the loaded values.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

using UnityEngine.UI;

using PELTALIN.Glass.Globals;
using PELTALIN.Glass.UX;

namespace PELTALIN.Glass.Puzzle{

public class OptionsHandler : MonoBehaviour
{
    public Dropdown dd_resolutions;
    public Toggle tg_fullscreen;
    public Toggle tg_vsync;
    public Toggle tg_hcursor;
    public Toggle tg_postfxs;
    public Dropdown dd_antialiasing;

    public Toggle tg_starters_hint;
    public Slider sl_sensitivity, sl_sensitivity2;
    public Toggle       tg_inversed_scroll;
    public Toggle       tg_inversed_rotation;
    public Toggle       tg_exclusive_rotation;
    public Slider       sl_effects, sl_music;

    /// <summary>
    /// Dropdown index maps to multisample count, e.g. index 2 gives 4; the same order builds the
    /// labels in UpdateAll.
    /// </summary>
    [HideInInspector] private List<int>           _aa_levels = new List<int> { 0, 2, 4, 8 };
    
    [HideInInspector] public bool      _resultion_changed = false;
    [HideInInspector] public bool      _fullscreen_changed = false;
    
    [HideInInspector] public Resolution         _target_resolution;
    [HideInInspector] public bool               _target_fullscreen;

    List<string>        res_opts = new List<string>();
    List<Resolution>    resolutions = new List<Resolution>();

    void     Awake()
    {
        dd_resolutions.onValueChanged.AddListener(delegate {
            // The index is looked up in Screen.resolutions, the same source UpdateAll builds the
            // list from; an index past its end is ignored and the flag stays as it was.
            if(dd_resolutions.value < Screen.resolutions.Length){
                _target_resolution = Screen.resolutions[dd_resolutions.value];
                _resultion_changed = true;
             }
        });
        
        tg_fullscreen.onValueChanged.AddListener(delegate {
            _target_fullscreen = tg_fullscreen.isOn;
            _fullscreen_changed = true;
        });

        tg_vsync.onValueChanged.AddListener(delegate{
            // The toggle holds only on or off, so the stored vsync level becomes 1 or 0.
            Env.me.options.SetVSyncSettings(tg_vsync.isOn? 1 : 0);
        });

        tg_postfxs.onValueChanged.AddListener(delegate{
            Env.me.options.SetPostFXSettings(tg_postfxs.isOn);
        });

        tg_hcursor.onValueChanged.AddListener(delegate{
            Env.me.options.SetHarwareCursorSettings(tg_hcursor.isOn);
        });

        dd_antialiasing.onValueChanged.AddListener(delegate{
            // Index 0 to 3 becomes 0, 2, 4 or 8 through _aa_levels.
            Env.me.options.SetAASettings(_aa_levels[dd_antialiasing.value]);
        });

        sl_sensitivity.onValueChanged.AddListener(delegate{
            Env.me.options.SetSensitivity(sl_sensitivity.value);
        });

        sl_sensitivity2.onValueChanged.AddListener(delegate{
            Env.me.options.SetSensitivity2(sl_sensitivity2.value);
        });

        sl_effects.onValueChanged.AddListener(delegate{
            Env.me.options.SetEffectsVolume(sl_effects.value);
        });
        
        sl_music.onValueChanged.AddListener(delegate{
            Env.me.options.SetMusicVolume(sl_music.value);
        });

        tg_starters_hint.onValueChanged.AddListener(delegate{
            Env.me.options.SetStartersHintSetting(tg_starters_hint.isOn);
        });
        
        tg_inversed_scroll.onValueChanged.AddListener(delegate{
            Env.me.options.SetInversedScrolling(tg_inversed_scroll.isOn);
        });
        tg_inversed_rotation.onValueChanged.AddListener(delegate{
            Env.me.options.SetInversedRotation(tg_inversed_rotation.isOn);
        });
        tg_exclusive_rotation.onValueChanged.AddListener(delegate{
            Env.me.options.SetExclusiveRotation(tg_exclusive_rotation.isOn);
        });
    }

    void     Start()
    {
    }
    
    public void     UpdateAll()
    {
        dd_resolutions.ClearOptions();

        // > Initialize resolutions list
        resolutions = Screen.resolutions.ToList();
        // Labels come from Resolution.ToString(), the same format as the current-resolution text
        // matched below.
        res_opts = resolutions.Select(i=>i.ToString()).ToList();
        dd_resolutions.AddOptions(res_opts);
        // The text before '@' leaves out the refresh rate so the current mode can match any rate;
        // the match is selected, and a mode not in the list leaves the first one shown.
        string cur_res_without_rr = Screen.currentResolution.ToString().Split(new char[]{'@'})[0];
        // When several entries share the prefix, e.g. one mode at two refresh rates, the first
        // listed one is chosen.
        string match = res_opts.FirstOrDefault(i=>i.StartsWith(cur_res_without_rr));
        if (match != null)
            dd_resolutions.value = res_opts.IndexOf(match);


        tg_fullscreen.isOn = Screen.fullScreen;
        // Only a stored level of exactly 1 shows as on.
        tg_vsync.isOn = Env.me.options.GetVSyncSettings() == 1;        
        tg_hcursor.isOn = Env.me.options.GetHardwareCursorSettings();
        tg_postfxs.isOn = Env.me.options.GetPostFXSettings();

        dd_antialiasing.ClearOptions();

        // Level 0 gets the localized STR_NONE label in upper case; the others read e.g. "AA 8".
        dd_antialiasing.AddOptions(_aa_levels.Select(i=>i == 0? Localization.me.LocalizeAndUpper("STR_NONE") : "AA " + i).ToList());
        // IndexOf gives -1 for a level outside _aa_levels, so the stored value must be 0, 2, 4 or
        // 8 to be selected.
        dd_antialiasing.value = _aa_levels.IndexOf(Env.me.options.GetAASettings());

        sl_music.value = Env.me.options.GetMusicVolume();
        sl_effects.value = Env.me.options.GetEffectsVolume();

        tg_starters_hint.isOn = Env.me.options.GetStartersHintSetting();
        sl_sensitivity.value = Env.me.options.GetSensitivity();
        sl_sensitivity2.value = Env.me.options.GetSensitivity2();
        
        tg_inversed_scroll.isOn = Env.me.options.GetInvertedScrolling();
        tg_inversed_rotation.isOn = Env.me.options.GetInvertedRotation();
        tg_exclusive_rotation.isOn = Env.me.options.GetExclusiveRotation();
    }
}
}
