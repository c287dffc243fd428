/*
 * Passes pointer drags to the globe as world-space deltas. OnDragImpl also takes a null event with
 * a forced delta for controller input. Dragging starts only when interactions are allowed, and the
 * start also notifies the tutorial.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.Meta {
public class GlobeDragger : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler {
    public GlobeHandler globe;
    public bool isMainDragger;

    private bool _dragging;
    
    const float CONTROLLER_SENSITIVITY = 0.1f;
    
    public void OnDrag(PointerEventData eventData) {
        OnDragImpl(eventData, Vector3.zero);
    }

    public void OnDragImpl(PointerEventData eventData, Vector3 forceDelta) {
        if (!_dragging)
            return;

        if (!Env.me.ux.InteractionsAllowed())
            return;
        
        // A null event marks the controller path, where forceDelta is used as given.
        if (eventData != null) {
            Vector3 start = eventData.pressEventCamera.ScreenToWorldPoint(Vector3.zero);
            Vector3 delta = eventData.pressEventCamera.ScreenToWorldPoint(eventData.delta) - start;
            globe.AddDragDelta(delta, byController: false);
        } else
            globe.AddDragDelta(forceDelta, byController: true);
    }
    
    public void OnBeginDrag(PointerEventData eventData) {
        if(!Env.me.ux.InteractionsAllowed())
            return;
        _dragging = true;
        
        Env.me.tutorial.Handle_GlobeDrag();
    }

    public void OnEndDrag(PointerEventData eventData) {
        if(!_dragging)
            return;

        _dragging = false;
    }
}
}
