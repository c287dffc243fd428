// Stand-in for the StatsMonitor plugin: the widget behaviour and the anchor values its presets are made of.
namespace StatsMonitor
{
	public class StatsMonitorWidget : UnityEngine.MonoBehaviour { }

	public sealed class UIAnchor
	{
		public float x, y, minX, minY, maxX, maxY, pivotX, pivotY;

		public UIAnchor(float x, float y, float minX, float minY, float maxX, float maxY, float pivotX, float pivotY)
		{
			this.x = x;
			this.y = y;
			this.minX = minX;
			this.minY = minY;
			this.maxX = maxX;
			this.maxY = maxY;
			this.pivotX = pivotX;
			this.pivotY = pivotY;
		}
	}
}
