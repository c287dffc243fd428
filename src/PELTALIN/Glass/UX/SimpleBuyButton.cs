/*
 * Region purchase button: plays a click sound, then opens the tickets panel for the product from
 * "map" when onMap is set, or unlocks the region and refreshes ticket stats. The enum name is
 * passed, e.g. "Europe".
 */
using PELTALIN.Glass.Globals;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PELTALIN.Glass.UX
{
	public class SimpleBuyButton : MonoBehaviour, IPointerClickHandler {

		public enum Product {
			Europe,
			Africa,
			America,
			Asia
		};

		public Product product;
		public bool onMap;

		public void OnPointerClick( PointerEventData eventData ) {
			Env.me.sounds.PlaySound("button_click");
			if ( onMap ) 
			{
				Env.me.ux.show_tickets_panel( product.ToString(), "map" );
			}
			else 
			{
				Env.me.meta.UnlockRegion( product.ToString( ) );
				Env.me.ux.UpdateTicketsStats();
			}
		}
	}
}
