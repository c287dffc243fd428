/*
 * Shows a localized string in the TextMeshProUGUI on the same object. Awake subscribes to
 * Localization.me.onLocaleChanged and renders string_id, so a locale change re-renders the label.
 * Setting text swaps the id and re-renders; text_direct writes raw text without lookup. The
 * capitalize flag upper-cases both paths. With disable set, Awake does nothing and the label stays
 * untouched.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PELTALIN.Glass.UX
{
	public class Localize : MonoBehaviour
	{
		public string string_id;
		public bool capitalize;
		public bool disable;
		public bool parenthise;

		public bool no_scale;
		public bool bigger_size;

		public bool capitalize_on_mobile;
		TextMeshProUGUI _text_ui;
		[HideInInspector] string _text;
		
		public string text_direct
		{
			get { return _text_ui.text; }
			set { _text_ui.text = ShouldCapitalize( ) ? value.ToUpper( ) : value; }
		}

		bool ShouldCapitalize()
		{
			return capitalize;
		}
		
		public string text
		{
			get { return _text; }
			set 
			{
				_text = value;
				LocalizeLabel( );
			}
		}

		public void Awake( ) 
		{
			if ( disable ) 
			{
				return;
			}
			_text_ui = GetComponent<TextMeshProUGUI>( );

			Localization.me.onLocaleChanged += LocalizeLabel;

			// The text setter already calls LocalizeLabel, so the next call repeats the same
			// lookup.
			text = string_id;
			LocalizeLabel( );
		}
		
		/// <summary>
		/// Unsubscribes from the locale event when the label is destroyed.
		/// </summary>
		public void OnDestroy( ) 
		{
			Localization.me.onLocaleChanged -= LocalizeLabel;
		}
		
		void LocalizeLabel() 
		{
			// Guards a destroyed label still subscribed, and one whose Awake was skipped by
			// disable.
			if ( this == null || _text_ui == null ) 
			{
				return;
			}
			string localized = Localization.me.Localize(text);
			localized = ShouldCapitalize() ? localized.ToUpper() : localized;
			_text_ui.text = localized;
		}
	}
}
