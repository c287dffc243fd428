/*
 * Holds the player's settings in a serializable Settings object, saves them as indented JSON in
 * settings.txt, and pushes them into Unity's quality, cursor, audio and spotlight state.
 * LoadSettings reads the file, or creates and writes defaults. It then calls ApplyByStartup, which
 * sets vsync, cursor and anti-aliasing and calls ApplyByScreen to reapply post effects,
 * spotlights, volumes and the frame cap. The Set methods called by the options screens change the
 * in-memory object, and some also apply the value at once. Nothing reaches disk until SaveSettings
 * or ResetSettings runs. Update counts frames over one-second windows.
 */
using System.Collections.Generic;
using UnityEngine;
using PELTALIN.Libraries;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.VFX;
using PELTALIN.Glass.UX;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityStandardAssets.ImageEffects;
using Newtonsoft.Json;
using System.IO;


namespace PELTALIN.Glass.Puzzle{

public class Options : MonoBehaviour
{
    [System.Serializable]
    public class Settings{
        public bool  opt_InversedScrolling = false;
        public bool opt_InversedRotation = false;
        public bool opt_ExclusiveRotation = false;

        public bool opt_RemoveSideDials = false;
        public bool opt_CapFramerate = false;

        /// <summary>
        /// No initializer, so a fresh Settings starts at 0 clarity with opt_Clarity_adjusted false,
        /// which makes NeedPerfAdjust return true.
        /// </summary>
        public float opt_Clarity;
        public bool  opt_Clarity_adjusted;

        public bool opt_Spots = true;
        
        public bool  opt_StartersHint = true;
        public bool  opt_HardwareCursor = true;

        public float opt_EffectsVolume = 0.6f;
        public float opt_MusicVolume   = 0.17f;

        public float opt_DialsSensitivity = 0.5f;
        public float opt_MapSensitivity = 0.5f;

        /// <summary>
        /// Multisample count written straight to QualitySettings.antiAliasing; the desktop screen
        /// offers 0, 2, 4 or 8 and the mobile screen 0 or 4.
        /// </summary>
        public int opt_AA_level = 4;
        /// <summary>
        /// Written straight to QualitySettings.vSyncCount; the desktop toggle stores 1 or 0.
        /// </summary>
        public int opt_VSync    = 1;

        public bool opt_PostFXs = true;
    }
    

    
    public AudioChannel             music_channel;
    public AudioChannel             sounds_channel;
    public BloomOptimized            bloom;

    public bool show_debug_GUI = false;

    private bool      _show_menu = false;

    private const bool       AUTO_CONTRAST_ENABLED = false;

    List<int>           _antialiasing_steps = new List<int> { 0, 2, 4, 8 };


    private UXAnimator.Screen _screen;
    private Texture2D _current_cursor;

    /// <summary>
    /// Null until LoadSettings or ResetSettings creates it, so one of them must run before any
    /// getter or setter here.
    /// </summary>
    Settings        settings;


    void Awake()
    {
        
    }

    //> Settings

    public void ResetSettings(){
        // Replaces every value with defaults and overwrites the file at once; nothing is reapplied
        // to the running game by this call.
        NewSettings();
        SaveSettings();
    }
    void NewSettings(){
        settings = new Settings();
    }
    public void LoadSettings(){
        Debug.Log("Options.LoadSettings()");

        // The bare file name resolves against the process working directory; when no file exists
        // there, defaults are written immediately so the next launch reads them back.
        if(!File.Exists("settings.txt")){
            NewSettings();
            SaveSettings();
        }
        else{
            string the_text = File.ReadAllText("settings.txt");
            settings = JsonConvert.DeserializeObject<Settings>(the_text ,new JsonSerializerSettings{
                MissingMemberHandling = MissingMemberHandling.Ignore    // ignore removed settings on load.
            });
        }

        // Runs on both branches so loaded or default values take effect at once.
        ApplyByStartup();
    }
    public float GetClarity(){
        return settings.opt_Clarity;
    }

    public void SetClarity(float v, bool applyNow){
        settings.opt_Clarity = v;
    }
    public void SaveSettings(){
        Debug.Log("Options.SaveSettings()");

        string the_text = JsonConvert.SerializeObject(settings,Formatting.Indented, new JsonSerializerSettings{
        
        });

        // Overwrites the whole file each time; values set since the last save live only in memory
        // until this runs.
        File.WriteAllText("settings.txt", the_text);
    }

    internal void      SetMusicVolume(float v)
    {
        settings.opt_MusicVolume = v;
        // Stores and applies together, which is why ApplyByScreen can reapply a volume by passing
        // the stored value back in.
        music_channel.SetVolume(v);
    }

    internal void      SetEffectsVolume(float v)
    {
        settings.opt_EffectsVolume = v;
        sounds_channel.SetVolume(v);
    }

    internal void      SetSensitivity(float v)
    {
        settings.opt_DialsSensitivity = v;
    }

    internal void      SetSensitivity2(float v)
    {
        settings.opt_MapSensitivity = v;
    }

    internal void      SetPostFXSettings(bool v)
    {
        settings.opt_PostFXs= v;

        // Spotlights and the contrast effect follow the post-FX flag, so turning post effects off
        // also hides every SpotlightVFX.
        ApplySpotSettings();
    }

    public bool      GetStartersHintSetting()
    {
        return settings.opt_StartersHint;
    }
    public bool  GetInvertedScrolling(){
        return settings.opt_InversedScrolling;
    }

    public bool GetInvertedRotation()
    {
        return settings.opt_InversedRotation;
    }

    public bool GetExclusiveRotation()
    {
        return settings.opt_ExclusiveRotation;
    }
    
    //>

    public void     SetDraggingCursor(){
        _current_cursor = Cfg.me.cursor_tex_drag;
        // Software mode is forced when the hardware cursor setting is off; the texture is kept in
        // _current_cursor so SetHarwareCursorSettings can issue it again with a new mode.
        Cursor.SetCursor(_current_cursor, Cfg.me.cursor_hotspot, settings.opt_HardwareCursor? CursorMode.Auto : CursorMode.ForceSoftware);
    }

    public void     SetNormalCursor(){
        _current_cursor = Cfg.me.cursor_tex;
        Cursor.SetCursor(_current_cursor, Cfg.me.cursor_hotspot, settings.opt_HardwareCursor? CursorMode.Auto : CursorMode.ForceSoftware);
    }

    public void      SetHarwareCursorSettings(bool enabled)
    {
        // The delayed call captures this local, so the mode it applies is the one passed here even
        // if the stored setting changes before it runs.
        var hw_cursor_enbaled = enabled;
        
        settings.opt_HardwareCursor = hw_cursor_enbaled;

        // Hides the cursor, waits, sets the mode using whatever texture _current_cursor holds at
        // that moment, waits again, then shows it, so the switch happens while the cursor is
        // invisible.
        new ActionSequence(new GameAction[]{
            new ActionCall(delegate{Cursor.visible = false;}),
            new ActionDelay(0.1f),
            new ActionCall(delegate{
                Cursor.SetCursor(_current_cursor, Cfg.me.cursor_hotspot, hw_cursor_enbaled? CursorMode.Auto : CursorMode.ForceSoftware);
            }),
            new ActionDelay(0.1f),
            new ActionCall(delegate{Cursor.visible = true;})
        }).Start();
    }

    internal bool GetPostFXSettings()
    {
        return settings.opt_PostFXs;
    }

    internal float GetSensitivity()
    {
        return settings.opt_DialsSensitivity;
    }
    
    internal float GetSensitivity2()
    {
        return settings.opt_MapSensitivity;
    }

    internal float GetEffectsVolume()
    {
        return settings.opt_EffectsVolume;
    }

    internal float GetMusicVolume()
    {
        return settings.opt_MusicVolume;
    }

    public bool GetHardwareCursorSettings()
    {
        return settings.opt_HardwareCursor;
    }
    //>
    
    
    public void      SetStartersHintSetting(bool enabled)
    {
        settings.opt_StartersHint = enabled;

        // Visibility is reapplied to the current puzzle at once, so Env.me.puzzle must be set
        // whenever this toggle changes.
        Env.me.puzzle.ApplyHintVisibility();
    }

    public void SetInversedScrolling(bool enabled){
        settings.opt_InversedScrolling = enabled;
    }
    public void SetInversedRotation(bool enabled)
    {
        settings.opt_InversedRotation = enabled;
    }
    
    public void SetExclusiveRotation(bool enabled)
    {
        settings.opt_ExclusiveRotation = enabled;
    }


    // Hard apply during Startup phase
    public void ApplyByStartup(){
    
        SetVSyncSettings(settings.opt_VSync);
        
        // Must come before the cursor call, whose delayed step reads _current_cursor when it runs.
        _current_cursor = Cfg.me.cursor_tex;
        SetHarwareCursorSettings(settings.opt_HardwareCursor);

        SetAASettings(settings.opt_AA_level);

        // Startup finishes as if the Entry screen were shown, so the per-screen settings are
        // applied too.
        ApplyByScreen(UXAnimator.Screen.Entry);
    }
    
    public void     ApplyByScreen(UXAnimator.Screen screen)
    {
        Debug.Log("Options.ApplyScreenSpecifics(" + screen.ToString() +")");

        _screen = screen;
        
        // Each screen change re-runs these setters with the stored values; the spotlight pass
        // searches all SpotlightVFX objects again each time.
        ApplySpotSettings();

        SetMusicVolume(settings.opt_MusicVolume);
        SetEffectsVolume(settings.opt_EffectsVolume);

        SetCapFramerate(settings.opt_CapFramerate);
    }
    
    //> Anti-Aliasing

    public int      GetAASettings()
    {
        return settings.opt_AA_level;
    }

    public void      SetAASettings(int level)
    {
        if(level != settings.opt_AA_level){
            settings.opt_AA_level = level;
        }

        // Applied even when the level is unchanged, so passing the stored level, as ApplyByStartup
        // does, still pushes it to QualitySettings.
        QualitySettings.antiAliasing = settings.opt_AA_level;        
    }

    //>
    
    //> Spot

    public bool     GetSpotSettings(){
        return settings.opt_Spots;
    }

    void            ApplySpotSettings(){
        // Passes the post-FX flag rather than opt_Spots, so each call sets the spot setting to
        // match post effects.
        SetSpotSettings(settings.opt_PostFXs);
        Env.me.fx_contrast.enabled = settings.opt_PostFXs;
    }

    public void      SetSpotSettings(bool enabled)
    {
        if(enabled != settings.opt_Spots){
            settings.opt_Spots = enabled;
        }

        // FindObjectsOfTypeAll also returns inactive objects, so spotlights switched off earlier
        // are found and can be switched back on.
        object[] spots = Resources.FindObjectsOfTypeAll(typeof(SpotlightVFX));
        
        foreach (var spot in spots){
            ((SpotlightVFX)spot).gameObject.SetActive(enabled);
        }
    }

    public void SetRemoveSideDials(bool remove_dials)
    {
        settings.opt_RemoveSideDials = remove_dials;
    }

    public bool GetRemoveSideDials()
    {
        return settings.opt_RemoveSideDials;
    }

    public bool GetCapFramerate(){
        return settings.opt_CapFramerate;
    }
    public void SetCapFramerate(bool cap){
        
        settings.opt_CapFramerate = cap;

        // Uncapping clears the frame-rate target and restores the stored vsync level, which
        // capping leaves unchanged in settings.
        if(!cap){
            Application.targetFrameRate = 0;
            SetVSyncSettings(settings.opt_VSync);
        }
        else{
            // Unity ignores targetFrameRate while vSyncCount is above zero, so vsync is turned off
            // before the cap is set.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = App.DESKTOP_FRAMERATE_CAP;
        }
    }

    public int         GetVSyncSettings(){
        return settings.opt_VSync;
    }

    public void         SetVSyncSettings(int level){
        if(level != settings.opt_VSync){
            settings.opt_VSync = level;
        }

        QualitySettings.vSyncCount = settings.opt_VSync;
    }
    //>

    //> FPS counter
    private float _timer;
    private const float PERIOD = 1f;
    private int _frames_count;
    private int _last_fps;
    //>

    void Update()
    {
        // Counts frames until PERIOD seconds have passed, then records the count; e.g. 60 frames
        // of about 0.0167 s each give _last_fps 60. Resetting the timer to zero drops any time
        // past the second.
        _timer += Time.deltaTime;
        _frames_count++;
        if(_timer >= PERIOD){
            _last_fps = _frames_count;
            _frames_count = 0;
            _timer = 0f;
        }
    }

    public void PerfAdjusted()
    {
        // Changes memory only; the flag persists once SaveSettings runs.
        settings.opt_Clarity_adjusted = true;
    }

    public bool NeedPerfAdjust()
    {
        return !settings.opt_Clarity_adjusted;
    }
}
}
