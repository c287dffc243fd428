// Stand-in for Unity audio: clips and sources that keep play state; nothing is heard.
namespace UnityEngine
{
	public class AudioClip : Object { }

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public bool loop;

		bool _playing;
		float _startTime;

		// The clip length is unknown here, so a non-looping source counts as finished 1 s of game time after Play.
		public bool isPlaying { get { return _playing && (loop || Time.time < _startTime + 1f); } }

		public void Play()
		{
			_playing = true;
			_startTime = Time.time;
		}

		public void Stop() { _playing = false; }
	}
}
