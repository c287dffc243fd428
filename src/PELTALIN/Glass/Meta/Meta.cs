/*
 * Declares a two-value Diff enum and a struct of three flags describing a puzzle completion's
 * outcome.
 */
using Steamworks;
using UnityEngine;

namespace PELTALIN.Glass.Meta
{
    public enum Diff
    {
        Normal,
        Nightmare
    }

    public struct CompleteResolution
    {
        public bool complete_puzzle_for_the_first_time;
        public bool beaten_record;
        public bool game_complete;
    }
}
