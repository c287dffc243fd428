/*
 * Two plain enums for failure kinds and audio playback states, numbered from zero.
 */
using UnityEngine;

namespace Steamworks {
    public enum EFailureType {
        k_EFailureFlushedCallbackQueue,
        k_EFailurePipeFail
    }

    public enum AudioPlayback_Status {
        AudioPlayback_Undefined,
        AudioPlayback_Playing,
        AudioPlayback_Paused,
        AudioPlayback_Idle
    }
}
