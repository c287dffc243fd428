// Stand-in for the BezierSolution spline: a working cubic Bezier spline over its child transforms.
namespace BezierSolution
{
	// The children, in order, are all the control points: end, out, in, end, out, in, end ... (3n+1 children
	// for n cubic segments), read at their world positions. t runs 0..1 over the segments, each an equal share.
	public class BezierSpline : UnityEngine.MonoBehaviour
	{
		public UnityEngine.Vector3 GetPoint(float t)
		{
			int segments = (transform.childCount - 1) / 3;
			if (segments < 1) return transform.childCount > 0 ? transform.GetChild(0).position : transform.position;

			t = System.Math.Clamp(t, 0f, 1f) * segments;
			int i = System.Math.Min((int)t, segments - 1);
			t -= i;
			float u = 1f - t;
			return u * u * u * transform.GetChild(3 * i).position
				+ 3f * u * u * t * transform.GetChild(3 * i + 1).position
				+ 3f * u * t * t * transform.GetChild(3 * i + 2).position
				+ t * t * t * transform.GetChild(3 * i + 3).position;
		}

		// Sum of the chords between accuracy + 1 evenly spaced samples.
		public float GetLengthApproximately(float startT, float endT, float accuracy = 50f)
		{
			float length = 0f;
			var last = GetPoint(startT);
			for (int i = 1; i <= accuracy; i++)
			{
				var p = GetPoint(startT + (endT - startT) * i / accuracy);
				length += (p - last).magnitude;
				last = p;
			}
			return length;
		}
	}
}
