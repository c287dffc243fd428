using System.Collections.Generic;
using UnityEngine;

namespace PELTALIN.Libraries
{
	/// <summary>
	/// Themes are child objects named after the theme, each with an AudioSource. One theme plays at
	/// a time; the ones left fade out.
	/// </summary>
	public class AudioPlayer : MonoBehaviour
	{
		const float FADE_TIME = 1f;

		AudioChannel _channel;
		AudioSource _current;
		List<AudioSource> _fading = new List<AudioSource>();

		void Awake()
		{
			_channel = GetComponent<AudioChannel>();
		}

		public void PlayTheme(string name)
		{
			Transform themeTransform = transform.Find(name);
			if (themeTransform == null)
			{
				Debug.LogError("Theme not found: " + name);
				return;
			}

			AudioSource theme = themeTransform.GetComponent<AudioSource>();
			if (theme == _current)
				return;

			FadeOutAll();
			_fading.Remove(theme);

			theme.volume = _channel.volume;
			theme.loop = true;
			theme.Play();
			_current = theme;
		}

		public void FadeOutAll()
		{
			if (_current != null)
			{
				_fading.Add(_current);
				_current = null;
			}
		}

		/// <summary>
		/// Full volume fades to silence in FADE_TIME; a fading theme stops once silent.
		/// </summary>
		void Update()
		{
			for (int i = _fading.Count - 1; i >= 0; i--)
			{
				AudioSource theme = _fading[i];
				theme.volume = Mathf.Max(0f, theme.volume - Time.deltaTime / FADE_TIME);
				if (theme.volume == 0f)
				{
					theme.Stop();
					_fading.RemoveAt(i);
				}
			}
		}
	}
}
