/*
 * After the base eject step, re-syncs the globe's quaded map container.
 */
using UnityEngine;

namespace PELTALIN.Glass.UX {
public class GlobeEjectable : Ejectable {
    protected override void PostEject() {
        base.PostEject();
        Globals.Env.me.globe.SyncQuadedMapContainer();
    }
}
}
