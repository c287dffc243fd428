using UnityEngine;

namespace PELTALIN.Libraries
{
	/// <summary>
	/// Plays the AudioSources on its object in turn, so overlapping plays of one sound don't cut
	/// each other.
	/// </summary>
	public class AudioPool : MonoBehaviour
	{
		AudioSource[] _sources;
		AudioChannel _channel;
		int _next;

		void Awake()
		{
			_sources = GetComponents<AudioSource>();
			for (Transform t = transform; t != null && _channel == null; t = t.parent)
			{
				_channel = t.GetComponent<AudioChannel>();
			}
		}

		public void Play()
		{
			AudioSource source = _sources[_next];
			_next = (_next + 1) % _sources.Length;

			if (_channel != null)
				source.volume = _channel.volume;
			source.Play();
		}

		public void Stop()
		{
			foreach (AudioSource source in _sources)
			{
				source.Stop();
			}
		}
	}
}
