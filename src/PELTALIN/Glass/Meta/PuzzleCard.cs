/*
 * Serializable per-puzzle progress record. Besides its counters, it keeps the current difficulty
 * and per-difficulty values for time invested, record seconds and last stuck fragment names. Setup
 * and Country resolve the puzzle's static config by puzzle_name through Globals.Cfg.me each time
 * they are called, so the card stores no config itself.
 */
using System;
using System.Collections.Generic;

namespace PELTALIN.Glass.Meta
{
    [Serializable]
    public class PuzzleCard
    {
        // player progress
        public string puzzle_name;
        public int completed;       /// amount of times player has completed the puzzle succesfully
        public int collected;       /// amount of times player has collected the fragments, ignores wrong placements
        public int completed_nightmare; /// completed a nightmare
        public int completed_normal;

        // mutable state
        public Diff diff;
        /// <summary>
        /// These dictionaries are pre-seeded with both Normal and Nightmare entries, so indexing
        /// them with either difficulty works without a missing-key exception.
        /// </summary>
        public Dictionary<Diff, float> invested_current = new Dictionary<Diff, float>() { { Diff.Normal, 0f}, { Diff.Nightmare, 0f } };
        public Dictionary<Diff, int> record_sec = new Dictionary<Diff, int>() { { Diff.Normal, 0 }, { Diff.Nightmare, 0 } };
        public Dictionary<Diff, List<string>> last_sticked = new Dictionary<Diff, List<string>>() { { Diff.Normal, new List<string>() }, { Diff.Nightmare, new List<string>() } };
        public int invested_total;
        public long date_completed = 0;


        // compat
        public int last_total;

        public PuzzleCard()
        {
        }

        /// <summary>
        /// Any difficulty other than Normal switches back to Normal, so repeated calls alternate
        /// between the two modes.
        /// </summary>
        public void ToggleDiff()
        {
            if (diff == Diff.Normal)
                diff = Diff.Nightmare;
            else
                diff = Diff.Normal;
        }

        public Puzzle.PuzzleEntrySetup Setup()
        {
            return Globals.Cfg.me.FindPuzzle(puzzle_name);
        }
        /// <summary>
        /// Goes through the same config lookup as Setup, then asks that entry for its country card.
        /// </summary>
        public CountryCard Country()
        {
            return Globals.Cfg.me.FindPuzzle(puzzle_name).country();
        }
    }
}
