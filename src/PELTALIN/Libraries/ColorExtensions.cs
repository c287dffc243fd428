/*
 * Returns a colour with the same red, green and blue and the given alpha.
 */
using UnityEngine;

namespace PELTALIN.Libraries
{
	public static class ColorExtensions
	{
		public static Color WithAlpha(this Color c, float a)
		{
			return new Color(c.r, c.g, c.b, a);
		}
	}
}
