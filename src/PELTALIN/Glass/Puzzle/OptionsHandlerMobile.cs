/*
 * Binds the mobile options controls, a smaller set than the desktop screen, to Env.me.options.
 * Awake wires each control to its setter and hides the side-dials row when App.ASPECT_32_OR_LOWER
 * is true; UpdateAll loads the controls from the stored settings.
 */
using UnityEngine;

using UnityEngine.UI;

using PELTALIN.Glass.Globals;
using PELTALIN.Glass.UX;

namespace PELTALIN.Glass.Puzzle{
public class OptionsHandlerMobile : MonoBehaviour
{
    public Toggle tg_postfxs;
    public Toggle tg_antialiasing;
    public Toggle tg_framerate_cap;
    public Slider sl_clarity;

    public Toggle tg_starters_hint;
    public Toggle tg_remove_side_dials;

    public Slider sl_effects, sl_music;

    private float _cur_clarity;

    public bool _clarity_changed;

    void     Awake()
    {
        tg_postfxs.onValueChanged.AddListener(delegate{
            Env.me.options.SetPostFXSettings(tg_postfxs.isOn);
        });

        tg_antialiasing.onValueChanged.AddListener(delegate{
            // One toggle maps to 4 or 0 samples, and UpdateAll shows it as on for any level above
            // 0, e.g. 2 or 8.
            Env.me.options.SetAASettings(tg_antialiasing.isOn? 4 : 0);
        });
        
        tg_framerate_cap.onValueChanged.AddListener(delegate{
            Env.me.options.SetCapFramerate(tg_framerate_cap.isOn);
        });
        
        sl_clarity.onValueChanged.AddListener(delegate{
            Env.me.options.SetClarity(sl_clarity.value, false);
            // _cur_clarity is the stored clarity that UpdateAll loaded into the slider.
            if(_cur_clarity != sl_clarity.value){
                // Once set, the flag is not cleared here, so it stays true even if the slider goes
                // back to the loaded value.
                _clarity_changed = true;
            }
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

        tg_remove_side_dials.onValueChanged.AddListener(delegate{
            Env.me.options.SetRemoveSideDials(tg_remove_side_dials.isOn);
            // The puzzle is rebuilt only while its screen is active, so the new dial layout shows
            // at once.
            if(Env.me.ux.puzzle_screen.activeSelf){
                Env.me.ux.respawn_puzzle();
            }
        });

        tg_remove_side_dials.transform.parent.gameObject.SetActive(!App.ASPECT_32_OR_LOWER);
    }

    void     Start()
    {
    }
    
    public void     UpdateAll()
    {

        tg_postfxs.isOn = Env.me.options.GetPostFXSettings();
        tg_antialiasing.isOn = Env.me.options.GetAASettings() > 0;
        tg_framerate_cap.isOn = Env.me.options.GetCapFramerate();
        // The chained assignment stores _cur_clarity before the slider changes, so the listener
        // this raises sees equal values and leaves _clarity_changed alone.
        sl_clarity.value = _cur_clarity = Env.me.options.GetClarity();

        sl_music.value = Env.me.options.GetMusicVolume();
        sl_effects.value = Env.me.options.GetEffectsVolume();

        tg_starters_hint.isOn = Env.me.options.GetStartersHintSetting();
        tg_remove_side_dials.isOn = Env.me.options.GetRemoveSideDials();
    }

}
}
