/*
 * Removes itself as soon as it wakes, so it never stays at runtime.
 */
using UnityEngine;

public class MyGizmo : MonoBehaviour {
	public bool hide;
	public string text;
	public float size = 0.1f;
	public Color marker_color = Color.green;

	void Awake()
	{
		DestroyImmediate(this);
	}

}
