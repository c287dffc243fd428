/*
 * Text link that turns the highlight colour while hovered. On release it emits evt with evt_data,
 * but only if the pointer is still over the link. Each handler returns early while Env.me.ux
 * disallows interactions. The _over flag, set by enter and exit, decides both the colour and
 * whether release emits. A ShineVFX on the parent, if present, is highlighted on press.
 */
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.VFX;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PELTALIN.Glass.UX
{
	[RequireComponent(typeof (Text))]
	public class Hyperlink : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler 
	{
		public Color highlight;
		public Evt evt;
		public string evt_data;
		Text _text;
		Color _normal;
		ShineVFX _vfx;
		bool _over;

		void Awake() 
		{
			_text = GetComponent<Text>();
			_normal = _text.color;
			_vfx = transform.parent.GetComponent<ShineVFX>();
		}

		public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			if (!Env.me.ux.InteractionsAllowed()) return;
			if (_vfx != null) _vfx.Highlight();
			// A press shows the normal colour; the highlight returns on release only if the
			// pointer is still over the link.
			_text.color = _normal;
		}
		
		public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			if (!Env.me.ux.InteractionsAllowed()) return;
			if (_over) _text.color = highlight;
			else _text.color = _normal;
			// Requires Evts.me; unlike Button there is no fallback when it is missing. A release
			// off the link emits nothing.
			if (_over) Evts.me.Emmit (evt, evt_data);
		}
		
		public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			if (!Env.me.ux.InteractionsAllowed()) return;
			_text.color = highlight;
			_over = true;
		}
		
		public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			// Exits ignored while interactions are blocked leave _over true until a later allowed
			// exit.
			if (!Env.me.ux.InteractionsAllowed()) return;
			_text.color = _normal;
			_over = false;
		}
	}
}
