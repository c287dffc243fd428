/*
 * Serializable data cards for countries and regions, plus the saved game state. A CountryCard
 * answers progress questions by querying the puzzle list through Env.me.meta. Shard queries read
 * the puzzle card that matches the card's country_tag. Key queries count puzzles of other
 * countries that share its keytag. The shardhost or keyhost flag must be set before calling the
 * matching queries, or they throw InvalidOperationException.
 */
using PELTALIN.Glass.Globals;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PELTALIN.Glass.Meta
{
    [Serializable]
    public class CountryCard
    {
        public string country_tag;

        [HideInInspector]
        public Texture2D country_flag;

        [HideInInspector]
        public Sprite country_flag_spr;

        /// pass region
        [HideInInspector]
        public string pass_required;
        public int size;
        
        /// unlock country when this condition is met
        public string required;
        
        /// attribute CountryKeys
        public bool keyhost;
        public string keytag;

        /// attribute CountryShards
        public bool shardhost;
        public string shardtag;
        public int reward_shards_count;
        public string reward_shards_tag;

        /// <summary>
        /// Reads the collected count from the puzzle card found for this country_tag, so it counts
        /// fragment collections rather than completions.
        /// </summary>
        public int ShardsCollected()
        {
            if (!shardhost)
                throw new InvalidOperationException();
            return Env.me.meta.FindPuzzleByCountry(country_tag).collected;
        }

        /// <summary>
        /// The total comes from the puzzle's config setup (frags_count), not from saved progress.
        /// </summary>
        public int ShardsTotal()
        {
            if (!shardhost)
                throw new InvalidOperationException();
            return Env.me.meta.FindPuzzleByCountry(country_tag).Setup().frags_count;
        }

        /// <summary>
        /// Counts completed puzzles (completed &gt; 0) whose country is a different card instance
        /// with the same keytag. For example, if three other countries share keytag "k" and two of
        /// their puzzles are completed, this returns 2. The host's own puzzles are excluded by the
        /// reference comparison.
        /// </summary>
        public int KeysCompleted()
        {
            if (!keyhost)
                throw new InvalidOperationException();

            return Env.me.meta.GetPuzzles()
                .Where((i)=> { return i.completed > 0 && i.Country()!= this && i.Country().keytag == this.keytag; } ).Count();
        }

        /// <summary>
        /// Same filter as KeysCompleted without the completion check, so KeysCompleted never
        /// exceeds this value.
        /// </summary>
        public int KeysTotal()
        {
            if (!keyhost)
                throw new InvalidOperationException();
            return Env.me.meta.GetPuzzles().Where((i) => { return i.Country() != this && i.Country().keytag == this.keytag; }).Count();
        }
    }

    [Serializable]
    public class RegionCard
    {
        public string region_tag;
        public Sprite pass_gray_spr;
        public Sprite pass_owned_spr;
        public string product_id;
    }

    /// <summary>
    /// Holds the saved progress: puzzle cards, string lists for order, passes and chapters, and the
    /// msg_ flags that TutorialHandler reads and sets so each hint is shown only once.
    /// </summary>
    [Serializable]
    public class GameState
    {
        public string revision = "01";

        public List<PuzzleCard> puzzles;
        public List<string> order = new List<string>();

        public List<string> passes = new List<string>(); // regions the player obtained a pass
        public List<string> chapters = new List<string>();

        public string current;
        public bool msg_intro_shown;
        public bool msg_anchors_shown;
        public Diff last_completed_diff;

        /// <summary>
        /// Returns a fixed constant that does not depend on the revision field.
        /// </summary>
        public static String GetVersion()
        {
            return "I1";
        }
    }
}
