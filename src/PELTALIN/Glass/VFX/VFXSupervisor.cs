using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace PELTALIN.Glass.VFX {
    /// <summary>
    /// Finds the live RotationVFX by rotation_tag; each tag's list is kept until
    /// ResetRotationsCache, which every screen change calls.
    /// </summary>
    public class VFXSupervisor : MonoBehaviour {
        Dictionary<string, List<RotationVFX>> _rotations = new Dictionary<string, List<RotationVFX>>();

        public List<RotationVFX> GetRotationsByTag(string tag) {
            List<RotationVFX> list;
            if (!_rotations.TryGetValue(tag, out list)) {
                list = FindObjectsOfType<RotationVFX>().Where(r => r.rotation_tag == tag).ToList();
                _rotations[tag] = list;
            }
            // Objects destroyed since the lookup drop out.
            list.RemoveAll(r => r == null);
            return list;
        }

        public void ResetRotationsCache() {
            _rotations.Clear();
        }
    }
}
