/*
 * Moves or scales an element between an ejected state and the resting state captured in Setup.
 * EjectBy(alpha) interpolates from the ejected state at 0 to rest at 1. The ejected state is
 * offset by distance along the chosen direction, or, for Outside and Inside, scaled down or up by
 * distance on every axis. A call made while the object is inactive is stored and replayed in
 * OnEnable. Each instance registers itself in Env.me.ux.allEjectables, and subclasses react
 * through PostEject.
 */
using System;
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.VFX;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PELTALIN.Glass.UX
{
	public class Ejectable : MonoBehaviour
	{
		public string eject_tag;
		public EjectDirection eject_direction;
		public float distance;

		/// <summary>
		/// Resting position and scale, read in Setup. Until Setup has run, _tfm is null and EjectBy
		/// does nothing.
		/// </summary>
		Vector3 _inside_pos;
		Vector3 _inside_scale;
		Vector3 _direction;
		RectTransform _rect;
		Transform _tfm;
		bool _scaling;

		float _inactive_alpha;
		bool _inactive_changed;

		void Awake( ) 
		{
			if ( !Env.me.ux.allEjectables.Contains(this)) Env.me.ux.allEjectables.Add(this);
		}

		void Start( )
		{
			Setup( );
		}

		public void Setup( ) 
		{
			_rect = GetComponent<RectTransform>();
			_tfm = transform;
			switch ( eject_direction ) 
			{
			case EjectDirection.Up: _direction = new Vector2(0, -1); break;
			case EjectDirection.Down: _direction = new Vector2(0, +1); break;
			case EjectDirection.Left: _direction = new Vector2(-1, 0); break;
			case EjectDirection.Right: _direction = new Vector2(+1, 0); break;
			// Scale example: resting scale 1 and distance 0.5 give 0.5 at alpha 0 and 0.75 at
			// alpha 0.5.
			case EjectDirection.Outside: _direction = new Vector3(-1, -1, -1); _scaling = true; break;
			case EjectDirection.Inside: _direction = new Vector3(+1, +1, +1); _scaling = true; break;
			}
			
			if (_rect != null) 
			{
				_inside_pos = _rect.localPosition;
				_inside_scale = _rect.localScale;
			} 
			else 
			{
				_inside_pos = _tfm.localPosition;
				_inside_scale = _tfm.localScale;
			} 
		}

		protected virtual void PostEject() 
		{
		}

		void OnEnable()
		{
			if (_inactive_changed)
			{
				EjectBy (_inactive_alpha);
				_inactive_changed = false;
			}
		}

		public void EjectBy(float alpha)
		{
			// The this == null test catches a destroyed component that is still referenced.
			if ( this == null || _tfm == null) 
			{
				return;
			}
			
			if (!this.enabled) 
			{
				return;
			}
			
			if ( !gameObject.activeInHierarchy ) 
			{
				// Only the latest alpha is kept; OnEnable applies it once.
				_inactive_alpha = alpha;
				_inactive_changed = true;
				return;
			}

			if ( _scaling ) 
			{
				Vector3 initial = _inside_scale + _direction * distance;
				if (_rect != null) 
				{
					_rect.localScale = Vector3.Lerp(initial, _inside_scale, Mathf.Clamp01(alpha));
				}
				else 
				{
					_tfm.localScale = Vector3.Lerp(initial, _inside_scale, Mathf.Clamp01(alpha));
				}
			} 
			else 
			{
				Vector3 initial = _inside_pos + _direction * distance;
				if (_rect != null) 
				{
					_rect.localPosition = Vector3.Lerp(initial, _inside_pos, alpha);
				}
				else 
				{
					_tfm.localPosition = Vector3.Lerp(initial, _inside_pos, alpha);
				}
			}
			PostEject();
		}
	}
}
