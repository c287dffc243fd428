/*
 * Lazily created singleton that loads a tab-separated table from the Resources asset
 * Localization/Localization_i2. The header row names the locales from column 1 on, and each later
 * row gives a key and its translations. Localize upper-cases the id and looks in the current
 * locale, then in "en", and otherwise returns ?ID?. ChangeLocale sets the locale and fires
 * onLocaleChanged, which Localize components use to refresh. FormatSpan turns second counts into
 * clock strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PELTALIN.Glass.UX
{
	public class Localization 
	{
		public Action onLocaleChanged;
		static Localization _me;

		string _locale = "en";
		Dictionary<string, Dictionary<string,string>> _locales = new Dictionary<string, Dictionary<string,string>>();

		public static Localization me
		{	
			get
			{
				if ( _me == null ) 
				{
					// First access loads the table and selects "en"; no handlers can be subscribed
					// yet when that first change fires.
					_me = new Localization( );
					_me.LoadLocales( );
					_me.ChangeLocale( "en" );
				}
				return _me;
			}
			private set
			{
			}
		}

		void LoadLocales( )
		{
			var csvLocalizationText = ((TextAsset)Resources.Load ("Localization/Localization_i2")).text;
			Dictionary<int, string> map = new Dictionary<int, string>();
			
			// Rows are split on CRLF only, and blank lines are dropped.
			string[] rows = csvLocalizationText.Split( new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			string[] firstRow = rows[0].Split( new string[] { "\t", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			
			for ( int i = 1; i < firstRow.Length; i++ )
			{
				string localeColumn = firstRow[i];
				map.Add( i, localeColumn );
				// A locale named twice in the header makes Add throw.
				_locales.Add( localeColumn, new Dictionary<string, string>( ) );
			}

			for ( int i = 1; i < rows.Length; i++ )
			{
				// Cells keep their columns: a blank translation is skipped, so that locale falls
				// back to English, and cells past the header's locales are ignored.
				string[] row = rows[i].Split( new string[] { "\t" }, StringSplitOptions.None);
				if ( row.Length <= 1 ) continue;
				
				string key = row[0];
				for ( int j = 1; j < row.Length && map.ContainsKey(j); j++ )
				{
					if ( row[j].Length == 0 ) continue;
					string localeColumn = map[j];
					string translation = row[j];
					// The outer quotes are stripped first, so a quote that ends the text survives
					// the collapsing below.
					if ( translation.StartsWith( "\"" ) && translation.EndsWith( "\"" ) ) 
					{
						translation = translation.Substring(1, translation.Length - 2); // Excel CSV obedience
					}
					translation = translation.Replace ("\"\"\"", "\""); // Excel CSV \" = \""\""
					translation = translation.Replace ("\"\"", "\""); // Excel CSV "" = "\""
					// A key that appears in two rows makes Add throw for the same locale.
					_locales[localeColumn].Add(key, translation);
				}
			}
		}

		public string CurrentLocale()
		{
			return _locale;
		}

		public void ChangeLocale( string locale )
		{
			Debug.Log( "Localization.ChangeLocale(" + locale + ")" );
			_locale = locale;
			
			if ( onLocaleChanged != null ) 
				onLocaleChanged( );
		}

		/// <summary>
		/// Returns exactly what Localize returns.
		/// </summary>
		public string LocalizeAndUpper( string string_id )
		{
			return Localize( string_id );
		}

		public string Localize( string string_id ) 
		{
			// Ids are upper-cased before lookup, so only upper-case keys in the table can match.
			string_id = string_id.ToUpper();

			if (string_id == "STR_THANKS_CAPTION") 
			{
				return string.Empty;
			}

			if (string_id == "STR_THANKS_BODY") 
			{
				return "Thank you for playing\nGlass Masquerade!";
			}

			// ChangeLocale accepts any string; a locale missing from the header makes this indexer
			// throw, and "en" must be a column for the fallback.
			if ( !_locales[_locale].ContainsKey(string_id) ) 
			{
				if ( !_locales["en"].ContainsKey(string_id) ) 
				{
					return "?" + string_id + "?";
				}
				else 
				{
					return _locales["en"][string_id];
				}
			}
			else 
			{
				return _locales[_locale][string_id];
			}
		}

		public string FormatSpan( int secs ) 
		{
			// Zero seconds shows a placeholder instead of a time.
			if (secs == 0)
			{
				return "--:--";
			}
			var span = TimeSpan.FromSeconds(secs);
			if (span.TotalHours >= 1) 
			{
				// The hours are the whole span's, so 25 hours displays as 25:00:00.
				return ((int)span.TotalHours).ToString("00") + new DateTime(span.Ticks).ToString(":mm:ss");
			}
			else 
			{
				// Example: 125 gives 02:05, and 3725 takes the branch above to give 01:02:05.
				return new DateTime(span.Ticks).ToString("mm:ss");
			}
		}

		public IEnumerable<string> AllLocales()
		{
			return _locales.Keys;
		}
	}
}
