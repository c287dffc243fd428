using UnityEngine;

namespace PELTALIN.Glass.VFX {
    /// <summary>
    /// Marks a spotlight object; Options switches these objects on and off with the post-effects
    /// setting.
    /// </summary>
    public class SpotlightVFX : MonoBehaviour {
    }
}
