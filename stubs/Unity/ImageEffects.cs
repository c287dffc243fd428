// Stand-in for Unity's Standard Assets image effects: plain behaviours, nothing is drawn.
namespace UnityStandardAssets.ImageEffects
{
	public class PostEffectsBase : UnityEngine.MonoBehaviour { }

	public class ContrastEnhance : PostEffectsBase { }

	public class ColorCorrectionCurves : PostEffectsBase
	{
		public UnityEngine.Color selectiveFromColor = UnityEngine.Color.white, selectiveToColor = UnityEngine.Color.white;
	}

	public class BloomOptimized : PostEffectsBase { }
}
