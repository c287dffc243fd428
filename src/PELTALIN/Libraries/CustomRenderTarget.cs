/*
 * Destroys its whole GameObject, camera included, as soon as it wakes.
 */
using UnityEngine;

namespace PELTALIN.Libraries
{
	[RequireComponent(typeof(Camera))]
	public class CustomRenderTarget :MonoBehaviour
	{
		void Awake()
		{
			GameObject.Destroy(gameObject);
		}
	}
}
