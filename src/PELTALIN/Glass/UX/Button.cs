/*
 * Image button that swaps textures for normal, pressed and disabled states, plays hover and click
 * sounds, and drives an optional ScaleTween and ShineVFX. Releasing a press emits evt with
 * evt_data through Evts.me. A tooltip appears after the pointer has rested for TT_DELAY seconds
 * and hides on exit or re-enable. Press, release and hover effects are skipped while Env.me
 * reports that interactions are not allowed or the button is disabled.
 */
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.VFX;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PELTALIN.Glass.UX
{
	[RequireComponent ( typeof (RawImage) )]
	public class Button : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler 
	{
		/// <summary>
		/// Texture the image had when Awake ran; it is restored on release and when the button is
		/// re-enabled.
		/// </summary>
		Texture normal;
		public Texture pressed;
		public Texture disabled;
		public GameObject tooltip;
		public Evt evt;
		public string evt_data;
		public RawImage image;
		public string sound_over = "button_over";
		public string sound_click = "button_click";
		ShineVFX _vfx;
		ScaleTween _scale;
		float BUTTON_CLICK_SCALE = 1.033f;
		bool _disabled;
		public bool ignore_scale_on_press;
		const float TT_DELAY = 0.5f;

		/// <summary>
		/// -1 means the tooltip timer is stopped; 0 or more counts seconds since the pointer
		/// entered.
		/// </summary>
		float tt_timer = -1;
		bool awaked;
		bool early_setup;

		void Awake() 
		{
			if (image == null) image = GetComponent<RawImage>();
			_vfx = GetComponent<ShineVFX> () ;
			normal = image.texture;
			if (pressed == null) pressed = image.texture;
			_scale = GetComponent<ScaleTween>();
			awaked = true;
			if (tooltip != null) tooltip.SetActive(false);
		}

		void Update()
		{
			if (tooltip != null && tt_timer >= 0) 
			{
				tt_timer += Time.deltaTime;
				if (tt_timer >= TT_DELAY)
				{
					tooltip.SetActive(true);
					tt_timer = -1;
				}
			}
		}

		void OnEnable()
		{
			if (tooltip != null) 
			{
				tooltip.SetActive(false);
				tt_timer = -1;
			}
		}

		public void SetEnable( bool v ) 
		{
			// SetEnable can run before Unity has called Awake, so Awake runs here first to capture
			// the normal texture and resolve the image.
			if (!awaked) Awake();
			_disabled = !v;

			// Without a disabled texture, the image keeps its current texture and only the
			// _disabled flag changes.
			if (disabled != null) 
			{
				image.texture = v ? normal : disabled;
			}

			if (image.GetComponent<ShineVFX>() != null) 
			{
				image.GetComponent<ShineVFX>().ChangeMainTexture(image.texture, null);
			}
		}
		
		public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			if (Env.me != null && !Env.me.ux.InteractionsAllowed()) return;
			if (_disabled) return;
			if (Env.me != null) Env.me.sounds.PlaySound(sound_click);
			image.texture = pressed;
			if ( _vfx != null ) 
			{
				_vfx.ChangeMainTexture(pressed, null);
				_vfx.Highlight();
			}
			if (!ignore_scale_on_press) _scale.SetGlobalScale( BUTTON_CLICK_SCALE );
		}
		
		public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			if (Env.me != null && !Env.me.ux.InteractionsAllowed()) return;
			if (_disabled) return;
			image.texture = normal;
			if ( _vfx != null ) 
			{
				_vfx.ChangeMainTexture(normal, null);
			}
			// With no Evts.me present, releasing any button quits the application instead of
			// emitting.
			if (Evts.me != null) Evts.me.Emmit( evt, evt_data );
			else 
			{
				Debug.Log("Quitting");
				Application.Quit();	
			} 
			if (!ignore_scale_on_press) _scale.SetGlobalScale( 1 );
		}
		
		public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			// The timer starts before the interaction checks, so a tooltip still appears over a
			// blocked or disabled button.
			if (tooltip != null) tt_timer = 0;
			if (Env.me != null && !Env.me.ux.InteractionsAllowed()) return;
			if (_disabled) return;
			if (_scale != null) _scale.Tween("Hover");
			if ( _vfx != null ) _vfx.Highlight();
			if (Env.me != null) Env.me.sounds.PlaySound(sound_over);
		}
		
		public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) 
		{
			if (tooltip != null)
			{
				tt_timer = -1;
				tooltip.SetActive(false);
			}
			if (Env.me != null && !Env.me.ux.InteractionsAllowed()) return;
			if (_disabled) return;
			if (_scale != null) _scale.Tween("UnHover");
		}
	}
}
