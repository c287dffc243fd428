/*
 * Sets up the entry screen. Awake fills each badge slot under badges_panel from one of three
 * puzzle config lists, chosen by the slot's name prefix; the badge images start hidden.
 * UpdateContent refreshes the DLC ad plate and the continue/begin label, and reveals the badges of
 * completed puzzles. _badges maps each puzzle name to its image and links the two steps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PELTALIN.Glass.UX;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.VFX;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Libraries;

namespace PELTALIN.Glass.Meta {
public class EntryHandler : MonoBehaviour {
    public Localize continue_label;
    public Transform badges_panel;
    
    public GameObject exit_btn;
    public GameObject tickets_btn;
    public GameObject dlc_ads_plate;
    
    const float MIN_TRANSPARENCY = 0.9f;
    
    Dictionary<string, RawImage> _countries = new Dictionary<string, RawImage>();
    Dictionary<string, RawImage> _badges = new Dictionary<string, RawImage>();

    private void Awake() {
        SetupBadges();
        
        tickets_btn.SetActive(false);
        // The exit button shows exactly when the tickets button does not, which is here always.
        exit_btn.SetActive(!tickets_btn.activeSelf);
    }

    void SetupBadges() {
        var noMaster = 0;
        var dlc = 0;
        var master = 0;
        // Each prefix keeps its own counter, which takes its list in child order. Example:
        // children Panel, dlc-Panel, Panel use non-master [0], dlc [0] and non-master [1].
        for (int i = 0; i < badges_panel.childCount; ++i) {
            var puzzle_badge = badges_panel.GetChild(i);
            
            // StartsWith("Panel") does not match "dlc-Panel" or "master-Panel", so the three
            // prefixes never overlap.
            if (!(puzzle_badge.name.StartsWith("Panel") || puzzle_badge.name.StartsWith("dlc-Panel") ||
                 puzzle_badge.name.StartsWith("master-Panel")))
                continue;
            var raw_img = puzzle_badge.Find("sub_Badge").GetComponent<RawImage>();
            // Frames start at 0.9 alpha until their badge is revealed.
            raw_img.transform.parent.GetComponent<Image>().color = Color.white.WithAlpha(MIN_TRANSPARENCY);

            // Once a list runs out, any further slot of that kind logs an error and keeps its
            // image disabled.
            if (puzzle_badge.name.StartsWith("Panel") && noMaster >= Cfg.me.puzzles_cfg_not_master_not_dlc.Count)
            {
                Debug.LogError("Cannot assign non-master badge to entry screen: " + noMaster++);
                raw_img.enabled = false;
            }
            else if (puzzle_badge.name.StartsWith("dlc-Panel") && dlc >= Cfg.me.puzzles_cfg_dlc.Count)
            {
                Debug.LogError("Cannot assign dlc badge to entry screen: " + dlc++);
                raw_img.enabled = false;
            }
            else if (puzzle_badge.name.StartsWith("master-Panel") && master >= Cfg.me.puzzles_cfg_master.Count)
            {
                Debug.LogError("Cannot assign master badge to entry screen: " + master++);
                raw_img.enabled = false;
            }
            else
            {
                var pe_setup = puzzle_badge.name.StartsWith("Panel") ? Cfg.me.puzzles_cfg_not_master_not_dlc[noMaster++] :
                                puzzle_badge.name.StartsWith("master-Panel") ? Cfg.me.puzzles_cfg_master[master++] : 
                                puzzle_badge.name.StartsWith("dlc-Panel") ? Cfg.me.puzzles_cfg_dlc[dlc++] :
                                    null;
                if (pe_setup == null)
                    continue;
                
                raw_img.texture = pe_setup.badge;
                raw_img.GetComponent<ShineVFX>().ChangeMainTexture(raw_img.texture);                
                raw_img.enabled = false;
                // Dictionary.Add throws if two slots get the same puzzle name.
                _badges.Add(pe_setup.puzzle_name, raw_img);
            }
        }
    }
    
    public void UpdateContent() {
        dlc_ads_plate.SetActive(!Env.me.IsAllDlcInstalled());
        
        // The label says continue once the welcome chapter is present, and begin otherwise.
        continue_label.text = Env.me.meta.HasChapter(MetaHandler.CHAPTER_WELCOME) ? "STR_ENTER_CONTINUE" : "STR_ENTER_BEGIN";

        foreach (var b in _badges) {
            var name = b.Key;
            var raw_img = b.Value;
            var card = Env.me.meta.FindPuzzleByName(name);
            
            // Puzzles with no card, or never completed, stay hidden. Badges already shown are
            // skipped, so a reveal is never undone.
            if (card == null || card.completed == 0 || raw_img.enabled)
                continue;
            
            raw_img.enabled = true;
            raw_img.transform.parent.GetComponent<Image>().color = Color.white;
        }
    }
}
}
