using UnityEngine;

using PELTALIN.Glass.Globals;

namespace PELTALIN.Glass.VFX {
    /// <summary>
    /// Turns its transform about z at velocity degrees a second. The UX rotation throttle (set
    /// while the puzzle is ejected) adds rotation_add_throttle times global_throttle_resist_ratio in
    /// the same direction; velocity_limit, where set, caps the sum. Rotate turns it on demand.
    /// </summary>
    public class RotationVFX : MonoBehaviour {
        public string rotation_tag;
        public float velocity;
        public float velocity_limit;
        public float global_throttle_resist_ratio = 1f;

        void Update() {
            var speed = velocity + Mathf.Sign(velocity) * Env.me.ux.rotation_add_throttle * global_throttle_resist_ratio;
            if (velocity_limit > 0) {
                speed = Mathf.Clamp(speed, -velocity_limit, velocity_limit);
            }
            transform.Rotate(new Vector3(0, 0, speed * Time.deltaTime));
        }

        /// <summary>
        /// Turns by amount degrees times direction (1 or -1); a direction of 0 turns the way of
        /// velocity.
        /// </summary>
        public void Rotate(float amount, float direction) {
            var sense = direction != 0 ? direction : Mathf.Sign(velocity);
            transform.Rotate(new Vector3(0, 0, amount * sense));
        }
    }
}
