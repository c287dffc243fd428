/*
 * Plays or stops a sound by finding a child object with the sound's name and calling its
 * AudioPool. Playback is skipped while the AudioChannel is disabled.
 */
using UnityEngine;

namespace PELTALIN.Libraries
{
	public class SoundsPlayer : MonoBehaviour
	{
		AudioChannel _channel;

		void Awake()
		{
			_channel = GetComponent<AudioChannel>();
		}

		public void PlaySound(string sound)
		{
			if (_channel.disabled)
				return;
			
			Transform soundTransform = transform.Find(sound);
			if (soundTransform == null)
			{
				Debug.LogError("Sound not found: " + sound);
				return;
			}
			soundTransform.GetComponent<AudioPool>().Play();
		}

		public void StopSound(string sound)
		{
			// There is no disabled check here, so sounds can still be stopped while the channel is
			// off.
			Transform soundTransform = transform.Find(sound);
			if (soundTransform == null)
			{
				Debug.LogError("Sound not found: " + sound);
				return;
			}
			soundTransform.GetComponent<AudioPool>().Stop();
		}
	}
}
