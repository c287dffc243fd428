/*
 * Removes only this component on Awake and leaves the camera in place.
 */
using UnityEngine;

namespace PELTALIN.Libraries
{
	[RequireComponent(typeof(Camera))]
	public class CustomRenderTargetCamera :MonoBehaviour
	{
		void Awake()
		{
			GameObject.Destroy(this);

		}
		
	}
}
