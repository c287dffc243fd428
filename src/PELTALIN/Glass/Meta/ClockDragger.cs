/*
 * When the pointer is released, unless the lobby is disabled or interactions are blocked, calls
 * BackToBussiness on the assigned globe.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.Meta {
public class ClockDragger : MonoBehaviour, IPointerUpHandler {
    public GlobeHandler globe;
    
    public void OnPointerUp(PointerEventData eventData) {
        if (LobbyHandler.disabled)
            return;
        
        if (!Env.me.ux.InteractionsAllowed())
            return;
        globe.BackToBussiness();
    }    
}
}
