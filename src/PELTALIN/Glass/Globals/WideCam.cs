/*
 * Fits this child camera into a horizontal band of its parent camera's view, leaving top_ratio and
 * bottom_ratio strips uncovered. Awake sets the viewport rect, shrinks the orthographic size by
 * the band's fraction, then shifts the camera so its centre matches the band's centre as the
 * parent sees it.
 */
using UnityEngine;

namespace PELTALIN.Glass.Globals
{
	public class WideCam : MonoBehaviour 
	{
		public float top_ratio;
		public float bottom_ratio;

		Camera _thiscam;
		Camera _refcam;

		void Awake () 
		{
			_refcam = transform.parent.GetComponent<Camera>();
			_thiscam = GetComponent<Camera>();

			float originalCamSize = _refcam.orthographicSize;
			// Fraction of screen height left for this camera, e.g. top 0.1 and bottom 0.2 give
			// 0.7: the rect starts at y 0.2, and the size becomes 0.7 of the parent's.
			float newSize = 1 - (top_ratio + bottom_ratio);
			_thiscam.rect = new Rect(0,bottom_ratio,1,newSize);
			_thiscam.orthographicSize = newSize * originalCamSize;

			Vector3 outerOrigin = _refcam.transform.InverseTransformPoint(_refcam.ViewportToWorldPoint(new Vector3(.5f, .5f, 0)));
			_thiscam.transform.localPosition = new Vector3(0, 0, 0);
			Vector3 innerOrigin = _refcam.transform.InverseTransformPoint(_refcam.ViewportToWorldPoint(new Vector3(.5f, bottom_ratio + newSize/2, 0)));
			Vector3 offset = innerOrigin - outerOrigin;
			_thiscam.transform.localPosition += offset;
		}
	}
}
