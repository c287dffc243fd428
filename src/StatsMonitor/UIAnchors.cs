/*
 * Holds nine preset anchors for the corners, edge midpoints and center. In each one the first two
 * arguments are zero and the remaining six repeat one x,y pair, for example 1 and 0.5 for
 * middleRight.
 */
namespace StatsMonitor
{
	sealed class UIAnchors
	{
		public readonly UIAnchor
			upperLeft = new UIAnchor(0, 0, 0, 1, 0, 1, 0, 1),
			upperCenter = new UIAnchor(0, 0, 0.5f, 1, 0.5f, 1, 0.5f, 1),
			upperRight = new UIAnchor(0, 0, 1, 1, 1, 1, 1, 1),
			middleRight = new UIAnchor(0, 0, 1, 0.5f, 1, 0.5f, 1, 0.5f),
			lowerRight = new UIAnchor(0, 0, 1, 0, 1, 0, 1, 0),
			lowerCenter = new UIAnchor(0, 0, 0.5f, 0, 0.5f, 0, 0.5f, 0),
			lowerLeft = new UIAnchor(0, 0, 0, 0, 0, 0, 0, 0),
			middleLeft = new UIAnchor(0, 0, 0, 0.5f, 0, 0.5f, 0, 0.5f),
			middleCenter = new UIAnchor(0, 0, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f);
	}
}
