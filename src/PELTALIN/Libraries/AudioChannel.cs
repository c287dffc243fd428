using UnityEngine;

namespace PELTALIN.Libraries
{
	/// <summary>
	/// A volume shared by every AudioSource under this object.
	/// </summary>
	public class AudioChannel : MonoBehaviour
	{
		public bool disabled;
		public float volume = 1f;

		public void SetVolume(float v)
		{
			volume = v;
			foreach (AudioSource source in gameObject.GetComponentsInChildren<AudioSource>(true))
			{
				source.volume = v;
			}
		}
	}
}
