/*
 * Shows one country waypoint on the map. It carries a localized puzzle name with progress
 * counters, and a badge whose texture and child marks follow the country's badge status. It also
 * reacts to hover, click and focus with tweens and sounds. Setup must run first: it stores the
 * tag, caches the caption colour, scales the root and applies the status. UpdatePartialStatus
 * rebuilds the counter strings, then the label, the pass image and the nightmare mark.
 * AnimateStatusChange swaps the status visuals halfway through a two-part tween. _focused links
 * focus calls to the pointer handlers, so a focused waypoint ignores hover scaling.
 */
using System;
using System.Collections.Generic;
using TMPro;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.VFX;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Libraries;

namespace PELTALIN.Glass.Meta {
public class CountryHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {    
    public ScaleTween scale_tween;
    public TextMeshProUGUI keyhost_label;
    public TextMeshProUGUI[] country_labels;
    public GameObject back_obj;
    public GameObject badge_obj;
    public GameObject invite_obj;
    public GameObject completed_obj;
    public RectTransform root;
    public Texture2D tex_locked;
    public Texture2D tex_locked_spec;
    public Texture2D tex_locked_red;
    public Texture2D tex_open;
    public Texture2D tex_open_spec;
    public Texture2D tex_open_red;
    public Texture2D tex_construction;
    public Sprite spr_construction;
    public Sprite spr_locked;
    public Sprite spr_locked_spec;
    public Sprite spr_locked_red;
    public Sprite spr_open;
    public Sprite spr_open_spec;
    public Sprite spr_open_red;

    public GameObject nightmare_orel;
    public Image img_pass;
    public Image img_pass_upper;
    string _counter_label = string.Empty;
    string _keyhost_label = string.Empty;
    string _shardhost_label = string.Empty;
    Color _caption_origin_color;
    
    string _country_tag;

    bool HideLabel() {
        return false;
    }
    
    /// <summary>
    /// Capitalises the first letter of each word and drops one trailing space. The result ends
    /// with a space unless the input has no words; empty words between spaces are dropped.
    /// </summary>
    public static string CapSentence(string str) {
        // Example: "hello  world " loses its trailing space, splits into "hello" and "world", and
        // returns "Hello World ".
        string result = string.Empty;
 
        if (str.EndsWith(" "))
            str = str.Remove(str.Length - 1, 1);
 
        char[] delimiterChars = { ' ' };
 
        string[] words = str.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
 
        for (int i = 0; i < words.Length; i++) {
            // Only spaces are delimiters, so Trim strips other whitespace, such as tabs, that is
            // left inside a word.
            words[i] = words[i].Trim();
            words[i] = char.ToUpper(words[i][0]) + words[i].Substring(1);
            result += words[i] + " ";
        }
 
        return result;
    }
    
    bool _focused = false;

    void UpdateLabel() {
        // The name comes from "STR_" plus the puzzle name of the country's puzzle config. Because
        // CapSentence ends with a space, an appended counter follows that space.
        var label = CapSentence(Localization.me.Localize("STR_" + Env.me.meta.FindPuzzleCfgByCountry(_country_tag).puzzle_name));

        if (HideLabel())
            label = string.Empty;

        // Example: "Hello World " becomes "Hello World  <color=#D39849BD>3/40</color>".
        if (!string.IsNullOrEmpty(_counter_label))
            label += " <color=#D39849BD>" + _counter_label + "</color>";

        if (!string.IsNullOrEmpty(_keyhost_label))
            keyhost_label.text = Localization.me.Localize("STR_KEYS_COLLECTED") + " <color=#D39849BD>" + _keyhost_label + "</color>";

        // When the country hosts both keys and shards, this text replaces the key text set just
        // above.
        if (!string.IsNullOrEmpty(_shardhost_label)) {
            if (keyhost_label != null)
                keyhost_label.text = Localization.me.Localize("STR_SHARDS_COLLECTED") + " <color=#D39849BD>" + _shardhost_label + "</color>";
            else
                Debug.Log("Wrong with " + _shardhost_label);
        }

        UpdateLabelWithProperPosition(label);
    }

    private int cur_label_index;

    private void UpdateLabelWithProperPosition(string s) {
        // The puzzle setup's map_angle chooses which of the positioned labels is shown. Only that
        // label gets the text, and its index is kept so UpdateStatus colours the same label.
        var pc = Env.me.meta.FindPuzzleByCountry(_country_tag);
        var index = pc.Setup().map_angle;
        for (int i = 0; i < country_labels.Length; ++i) {
            // If map_angle is outside the array, every label is hidden and cur_label_index keeps
            // its old value.
            var active = i == index;
            country_labels[i].gameObject.SetActive(active);
            if (active) {
                country_labels[i].text = s;
                cur_label_index = i;
            }
        }
    }

    public void Setup(string country_tag, Transform animations_container) {
        _country_tag = country_tag;
        // The selector stays hidden until AnimateFocus.
        selector.gameObject.SetActive(false);

        // The first label's colour is the base that UpdateStatus re-applies at 0.9 alpha.
        _caption_origin_color = country_labels[0].color;

        // Countries of size 1 get scale 0.935; all others get 0.715.
        root.localScale = (Cfg.me.FindCountry(_country_tag).size == 1 ? 0.93500006f : 0.715f) * Vector3.one;
        
        UpdateStatus();
    }

    /// <summary>
    /// When there is no puzzle card, the key and shard strings keep their old values and only the
    /// counter is cleared; the special border then shows no nightmare mark.
    /// </summary>
    public void UpdatePartialStatus() {
        var pc = Env.me.meta.FindPuzzleByCountry(_country_tag);
        var cc = Cfg.me.FindCountry(_country_tag);
        if(pc != null) {
            // The counter shows pieces stuck at the current difficulty over last_total; for
            // example, 3 stuck of 40 shows "3/40" with the 3 coloured. If nothing is stuck, the
            // counter is hidden.
            if(pc.last_sticked[pc.diff].Count > 0)
                _counter_label = "<color=#FEB54F>" + pc.last_sticked[pc.diff].Count + "</color>" + "/" + pc.last_total;
            else
                _counter_label = string.Empty;

            // Key and shard counters are filled only for countries flagged as hosts; for other
            // countries they are cleared.
            if (cc.keyhost) {
                _keyhost_label = "<color=#FEB54F>" + cc.KeysCompleted() + "</color>" + "/" + cc.KeysTotal();
            } else
                _keyhost_label = string.Empty;

            if (cc.shardhost) {
                _shardhost_label = "<color=#FEB54F>" + cc.ShardsCollected() + "</color>" + "/" + cc.ShardsTotal();
            } else
                _shardhost_label = string.Empty;
        } else
            _counter_label = string.Empty;
        UpdateLabel();
        UpdatePassStatus();
        UpdateSpecialBorder();
    }

    void UpdateSpecialBorder() {
        var pc = Env.me.meta.FindPuzzleByCountry(_country_tag);
        
        // The mark shows once the nightmare difficulty has been completed at least once.
        var nightmare = pc != null && pc.completed_nightmare > 0;
        if (nightmare_orel != null)
            nightmare_orel.SetActive(nightmare);
    }

    void UpdatePassStatus() {
        if (img_pass != null) {
           // The pass image is destroyed and the field nulled, so later calls do nothing.
           Destroy(img_pass.gameObject);
           img_pass = null;
        }
    }
    
    void SetImageColor(GameObject obj, Color color) {
        obj.GetComponent<RawImage>().color = color;
    }

    void SetImageTexture(GameObject obj, Texture2D tex, Sprite spr, bool shineVfx) {
        // With shineVfx, the texture goes through ShineVFX instead of straight onto the RawImage.
        if (shineVfx) {
            obj.GetComponent<ShineVFX>().ChangeMainTexture(tex);
        } else {
            obj.GetComponent<RawImage>().texture = tex;
        }
    }

    public void UpdateStatus() {
        // Every status shows the badge and sets the caption to 0.9 alpha. The invite mark shows
        // only for Open and the completed mark only for Complete. The back image is at half alpha
        // for Construction and Locked, and at full alpha otherwise.
        var bs = Env.me.meta.ResolveBadgeStatusForCountry(_country_tag);
        switch (bs) {
            case MetaHandler.BadgeStatus.Construction:
                badge_obj.SetActive(true);
                invite_obj.SetActive(false);
                completed_obj.SetActive(false);
                // The Construction and Locked states clear the counter; the label text is rebuilt
                // only by UpdateLabel.
                _counter_label = string.Empty;
                SetImageColor(back_obj, new Color(1, 1, 1, 0.5f));
                // The colour goes to the label picked by the last UpdateLabelWithProperPosition.
                // When Setup runs, that index is still 0.
                country_labels[cur_label_index].color = _caption_origin_color.WithAlpha(0.9f);
                SetImageTexture(badge_obj, tex_construction, spr_construction, shineVfx: true);
            break;
            case MetaHandler.BadgeStatus.Locked:
                badge_obj.gameObject.SetActive(true);
                invite_obj.gameObject.SetActive(false);
                completed_obj.gameObject.SetActive(false);
                _counter_label = string.Empty;
                SetImageColor(back_obj, new Color(1, 1, 1, 0.5f));
                country_labels[cur_label_index].color = _caption_origin_color.WithAlpha(0.9f);
                SetImageTexture(badge_obj, tex_locked, spr_locked, shineVfx: true);

                // A DLC puzzle replaces the plain locked texture that was just set with the
                // special one.
                if (Env.me.meta.FindPuzzleCfgByCountry(_country_tag).dlc > 0)
                {
                    SetImageTexture(badge_obj, tex_locked_spec, spr_locked_spec, shineVfx: true);
                }
            break;
            case MetaHandler.BadgeStatus.Open:
                badge_obj.gameObject.SetActive(true);
                invite_obj.gameObject.SetActive(true);
                completed_obj.gameObject.SetActive(false);
                SetImageColor(back_obj, new Color(1, 1, 1, 1f));
                country_labels[cur_label_index].color = _caption_origin_color.WithAlpha(0.9f);
                SetImageTexture(badge_obj, tex_open, spr_open, shineVfx: true);

                if (Env.me.meta.FindPuzzleCfgByCountry(_country_tag).dlc > 0)
                {
                    SetImageTexture(badge_obj, tex_open_spec, spr_open_spec, shineVfx: true);
                }
            break;
            case MetaHandler.BadgeStatus.Complete:
                badge_obj.gameObject.SetActive(true);
                completed_obj.gameObject.SetActive(true);
                invite_obj.gameObject.SetActive(false);
                SetImageColor(back_obj, new Color(1, 1, 1, 1));
                country_labels[cur_label_index].color = _caption_origin_color.WithAlpha(0.9f);
                // A completed country shows its own puzzle badge from config.
                SetImageTexture(badge_obj, Env.me.meta.FindPuzzleCfgByCountry(_country_tag).badge,
                                           Env.me.meta.FindPuzzleCfgByCountry(_country_tag).badge_spr, shineVfx: true);                
            break;
        }

        PuzzleCard pc = Env.me.meta.FindPuzzleByCountry(_country_tag);
        PuzzleEntrySetup setup = Cfg.me.FindPuzzle(pc.puzzle_name);
    }

    public void AnimateStatusChange(Action inBetween, Action onFinished = null, 
                            MetaHandler.BadgeStatus? status_override = null) {
        var bs = Env.me.meta.ResolveBadgeStatusForCountry(_country_tag);
        // The override wins over the resolved status, so the animation can show a status that is
        // not yet stored.
        if (status_override != null)
            bs = (MetaHandler.BadgeStatus)status_override;

        Env.me.sounds.PlaySound("waypoint_woosh");
        
        // The woosh plays at once; the open or complete sound follows after wp_open_delay.
        new ActionSequence( new ActionDelay(Env.me.ux.wp_open_delay),
                            new ActionCall( () => {
                if (bs == MetaHandler.BadgeStatus.Open)
                    Env.me.sounds.PlaySound("waypoint_open");
                if (bs == MetaHandler.BadgeStatus.Complete)
                    Env.me.sounds.PlaySound("waypoint_complete");
            })).Start();
        
        if (bs == MetaHandler.BadgeStatus.Open && invite_obj != null) {
            var invite = invite_obj.gameObject;
            invite.SetActive(true);
            var anim = invite.GetComponent<ScaleTween>();
            // The mark starts at 20 times its scale and zero alpha, then both Unveil tweens run.
            invite.transform.GetComponent<RectTransform>().localScale = Vector3.one * 20f;
            anim.Reset();
            anim.Tween("Unveil");
            
            var alpha_anim = invite.GetComponent<AlphaTween>();
            alpha_anim.ResetTo(0);
            alpha_anim.Tween("Unveil");
        }

        if (bs == MetaHandler.BadgeStatus.Complete) {
            if (invite_obj != null)
                invite_obj.GetComponent<ScaleTween>().Tween("Shutdown");
            
            // The invite shuts down first, and the completed mark gets the same unveil 0.17 s
            // later.
            new ActionSequence( new ActionDelay(0.17f),
                                new ActionCall( () => {
                    completed_obj.gameObject.SetActive(true);
                    var anim = completed_obj.GetComponent<ScaleTween>();
                    completed_obj.transform.GetComponent<RectTransform>().localScale = Vector3.one * 20f;
                    anim.Reset();
                    anim.Tween("Unveil");
                    
                    var alpha_anim = completed_obj.GetComponent<AlphaTween>();
                    alpha_anim.ResetTo(0);
                    alpha_anim.Tween("Unveil");
                    })
                ).Start();
        }
        
        // The visuals switch to the new status only when Unveil1 ends. Then the badge is
        // highlighted, inBetween runs, and onFinished fires only after Unveil2.
        scale_tween.Tween("Unveil1", () => {
            UpdateStatus();
            badge_obj.GetComponent<ShineVFX>().Highlight(null);
            inBetween?.Invoke();
            scale_tween.Tween("Unveil2", onFinished);
        });
    }
    
    public void AnimateFocus() {
        _focused = true;
        scale_tween.Tween("Select");
        selector.gameObject.SetActive(true);
        
        if (invite_obj != null)
            invite_obj.SetActive(false);
        
        badge_obj.GetComponent<ShineVFX>().Highlight(null);
    }

    public void AnimateDeFocus() {
        _focused = false;
        scale_tween.Tween("UnHover");
        selector.gameObject.SetActive(false);
        
        if (invite_obj != null) {
            // AnimateDeFocus shows the invite again only if the country is still Open.
            var bs = Env.me.meta.ResolveBadgeStatusForCountry(_country_tag);
            if (bs == MetaHandler.BadgeStatus.Open)
                invite_obj.SetActive(true);
        }
    }
    
    public void AnimateEnter() {

    }
    
    public void ResetState() {
        // Clears focus without any tween, so the next hover scales the waypoint again.
        _focused = false;
    }
    public void OnPointerClick(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        var bs = Env.me.meta.ResolveBadgeStatusForCountry(_country_tag);
        
        // Clicks on countries under construction do nothing.
        if (bs == MetaHandler.BadgeStatus.Construction)
            return;

        Env.me.lobby.AnimateCountryRoll(_country_tag);
        Env.me.sounds.PlaySound("waypoint_click");
    }

    public RawImage selector;
    public ScaleTween selector_tween;
    
    public void OnPointerEnter(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if (!_focused) {
            scale_tween.Tween("Hover");
            Env.me.sounds.PlaySound("waypoint_over");
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if(!_focused)
            scale_tween.Tween("UnHover");
    }
}
}
