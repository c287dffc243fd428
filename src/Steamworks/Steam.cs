/*
 * Interop types for Steam data: a sequentially laid-out callback message struct, plus enums for
 * release state, chat member changes, chat ID flags and file signature results.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Steamworks {
    /// <summary>
    /// Sequential layout with Pack 8 keeps the declared field order. In a 64-bit process the
    /// pointer sits at offset 8 and the struct is 24 bytes; in a 32-bit process it is 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct CallbackMsg_t {
        public int m_hSteamUser;
        public int m_iCallback;
        public IntPtr m_pubParam;
        public int m_cubParam;
    }


    public enum EAppReleaseState {
        k_EAppReleaseState_Unknown,
        k_EAppReleaseState_Unavailable,
        k_EAppReleaseState_Prerelease,
        k_EAppReleaseState_PreloadOnly,
        k_EAppReleaseState_Released
    }

    /// <summary>
    /// Each value is a single bit, so changes combine, e.g. Left | Kicked is 10.
    /// </summary>
    [Flags]
    public enum EChatMemberStateChange
    {
        k_EChatMemberStateChangeEntered = 1,
        k_EChatMemberStateChangeLeft = 2,
        k_EChatMemberStateChangeDisconnected = 4,
        k_EChatMemberStateChangeKicked = 8,
        k_EChatMemberStateChangeBanned = 16
    }

    [Flags]
    public enum EChatSteamIDInstanceFlags
    {
        /// <summary>
        /// 4095 covers bits 0 to 11, while the flags are bits 17, 18 and 19, so they never overlap
        /// the mask.
        /// </summary>
        k_EChatAccountInstanceMask = 4095,
        k_EChatInstanceFlagClan = 524288,
        k_EChatInstanceFlagLobby = 262144,
        k_EChatInstanceFlagMMSLobby = 131072
    }

    public enum ECheckFileSignature {
        k_ECheckFileSignatureInvalidSignature,
        k_ECheckFileSignatureValidSignature,
        k_ECheckFileSignatureFileNotFound,
        k_ECheckFileSignatureNoSignaturesFoundForThisApp,
        k_ECheckFileSignatureNoSignaturesFoundForThisFile
    }


}
