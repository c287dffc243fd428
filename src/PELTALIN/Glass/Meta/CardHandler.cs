/*
 * Shows one puzzle card in a scrolling ribbon, with its localized country name, its flag and a
 * thumbnail that appears only once the puzzle is completed. Pointer handlers play hover tweens and
 * sounds, and a release asks the lobby to roll to the card's country. Drags are turned into
 * horizontal world-space shifts on the owning ribbon. The _dragging flag is shared by all the
 * handlers: while it is set, clicks and hovers are ignored. SetData must run before UpdateData or
 * any pointer handler, because they all read _card and _ribbon.
 */
using System;
using TMPro;
using PELTALIN.Glass.UX;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using PELTALIN.Glass.Puzzle;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.VFX;
using static PELTALIN.Glass.UX.UIAdapter;

namespace PELTALIN.Glass.Meta {
public class CardHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IDragHandler, IBeginDragHandler, IEndDragHandler {
    const bool ORDERING = true;
    public const bool TICKS = false;
    
    public Image flag_img;
    public TextMeshProUGUI country_label;
    public Image blank_img_atlassed;
    public RawImage clock_img_single;
    public Image clock_img_atlassed;
    public RectTransform content;

    private RectTransform _tfm;
    private PuzzleCard _card;
    private PuzzleEntrySetup _entry;
    
    private Pair _ticks = new Pair();
    private ScaleTween _scale_tween;
    private RibbonHandler _ribbon;
    private bool _focused;
    private bool _dragging;
    private int _index;
    
    private void Awake() {
        // The cast holds because UI objects carry a RectTransform.
        _tfm = (RectTransform)transform;
        
        _scale_tween = GetComponent<ScaleTween>();
        // The card starts in its un-hovered scale state.
        _scale_tween.Tween("UnHover");
        
        // Only clock_img_single remains to show the thumbnail.
        Destroy(clock_img_atlassed.gameObject);
    }

    private void Start() {
        // UI draws siblings in order, so moving the card to index 0 puts it behind every later
        // sibling.
        transform.SetSiblingIndex(0);
    }

    void ReStickLabel() {
        // The label moves to the card's parent and keeps its world position. It is renamed with
        // its instance id so its name is unique, and it is drawn last, above the cards.
        country_label.rectTransform.SetParent(_tfm.parent, true);
        country_label.name += country_label.GetInstanceID();
        country_label.rectTransform.SetAsLastSibling();
    }
    
    RectTransform clock_img_RectTransform() {
        return (RectTransform)clock_img_single.transform;
    }

    public void SetData(PuzzleCard card, RibbonHandler ribbon, int index, bool instantOpen) {
        _ribbon = ribbon;
        _index = index;
        _card = card;

        _entry = Env.me.meta.FindPuzzleByCard(_card);

        UpdateData();
    }

    public void UpdateData() {
        var meta_pe = Env.me.meta.FindPuzzleByCard(_card);
        // The localization key is "STR_" plus the country tag from the puzzle's config.
        country_label.GetComponent<Localize>().text = "STR_" + Cfg.me.FindPuzzle(_card.puzzle_name).country_tag;
        flag_img.sprite = Cfg.me.FindCountry(meta_pe.country_tag).country_flag_spr;
        
        Texture2D tex = _card.completed > 0 ? meta_pe.thumb : null;
        
        // With async assets the config is loaded from Resources by name; a puzzle "x" loads
        // "x_config". Otherwise the asset reference already held is used.
        blank_img_atlassed.sprite = (App.AsyncAssets() ? Resources.Load<PuzzleEntryAssets>(meta_pe.puzzle_name + "_config") : meta_pe.assets).portal_thumb;
        clock_img_single.texture = tex;

        clock_img_single.color = new Color(1, 1, 1, _card.completed > 0 ? 1 : 0.5f);
        
        // The shine effect gets the same texture, so it matches the image.
        clock_img_single.GetComponent<ShineVFX>().ChangeMainTexture(tex);        
    }

    public void AnimateCompletion(Action onFinished) {
        // Content is collapsed to zero so the Unveil tween grows it from nothing.
        content.localScale = Vector3.zero;
        _scale_tween.Reset();
        _scale_tween.Tween("Unveil", () => onFinished?.Invoke());
    }

    public void AnimateDeFocus() {
        _focused = false;
        _scale_tween.Tween("DeSelect");
    }

    public void AnimateFocus() {
        _focused = true;
        _scale_tween.Tween("Select");
        var shine_vfx = clock_img_single.GetComponent<ShineVFX>();

        if (shine_vfx != null)
            clock_img_single.GetComponent<ShineVFX>().Highlight(null);
    }
    
    /// <summary>
    /// A press only gives audio feedback; the action happens on release.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if (_dragging || !Env.me.ux.InteractionsAllowed())
            return;
        
         Env.me.sounds.PlaySound("card_click");
    }

    public void OnPointerUp(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        // Unity's input module sends pointer-up before end-drag, so a release that ends a drag
        // still sees _dragging set and does not roll the lobby.
        if (_dragging || !Env.me.ux.InteractionsAllowed())
            return;
        
        Env.me.lobby.AnimateCountryRoll(Cfg.me.FindPuzzle(_card.puzzle_name).country_tag);
    }
    
    public void OnPointerEnter(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if (_dragging || !Env.me.ux.InteractionsAllowed())
            return;
        // A focused card keeps its Select scale, so hover tweens must not override it.
        if (_focused)
            return;
        
        _scale_tween.Tween("Hover");
        Env.me.sounds.PlaySound("card_over");
    }

    public void OnPointerExit(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if (_dragging || !Env.me.ux.InteractionsAllowed())
            return;
        if (_focused)
            return;

        _scale_tween.Tween("UnHover");
    }

    void Update() {
    }

    public void OnDrag(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if (!_dragging || !Env.me.ux.InteractionsAllowed())
            return;
        
        // Projecting both the screen origin and the screen delta, then subtracting them, converts
        // the pixel delta to world units. Only x reaches the ribbon.
        Vector3 start = eventData.pressEventCamera.ScreenToWorldPoint(Vector3.zero);
        Vector3 delta = eventData.pressEventCamera.ScreenToWorldPoint(eventData.delta) - start;
        _ribbon.AddDragShift(delta.x);
    }
    
    public void OnBeginDrag(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        // If interactions are blocked at drag start, _dragging stays false, so OnDrag and
        // OnEndDrag do nothing for that drag.
        if (!Env.me.ux.InteractionsAllowed())
            return;
        _dragging = true;
        _ribbon.BeginDragging();
    }

    /// <summary>
    /// A drag that began ends even while interactions are blocked, so later clicks and hovers are
    /// taken again.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if (!_dragging)
            return;
        _dragging = false;
        _ribbon.EndDragging();
    }
}
}
