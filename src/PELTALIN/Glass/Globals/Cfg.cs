/*
 * Single scene instance, reached through Cfg.me, that holds editor-assigned lists of puzzles,
 * countries and regions plus cursor textures. It offers lookups by tag or name and filtered views
 * of the puzzle list by the country's shardhost flag and the dlc number. FillPlaceholders, called
 * from Env.Start, adds a placeholder puzzle for each country that has none.
 */
using PELTALIN.Glass.Meta;
using PELTALIN.Glass.Puzzle;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace PELTALIN.Glass.Globals
{
    public class Cfg : MonoBehaviour
    {
        public Texture2D cursor_tex;
        public Texture2D cursor_tex_drag;
        public Vector2 cursor_hotspot;
        public List<PuzzleEntrySetup> puzzles_cfg;
        public List<CountryCard> countries;
        public List<RegionCard> regions;

        /// <summary>
        /// Each of these three properties builds a new list on every read, so adding to the result
        /// does not change puzzles_cfg; a dlc entry whose country is shardhost appears in both the
        /// dlc and master lists.
        /// </summary>
        [HideInInspector]
        public List<PuzzleEntrySetup> puzzles_cfg_not_master_not_dlc => 
            puzzles_cfg.Where(i => !i.country().shardhost && i.dlc == 0).ToList();

        [HideInInspector]
        public List<PuzzleEntrySetup> puzzles_cfg_dlc =>
            puzzles_cfg.Where(i => i.dlc > 0).ToList();

        [HideInInspector]
        public List<PuzzleEntrySetup> puzzles_cfg_master => 
            puzzles_cfg.Where(i => i.country().shardhost).ToList();

        public static Cfg me;

        /// <summary>
        /// Returns null when no country has the tag, while FindPuzzle throws instead.
        /// </summary>
        public CountryCard FindCountry(string tag)
        {
            return countries.FirstOrDefault(i => i.country_tag == tag);
        }

        public PuzzleEntrySetup FindPuzzle(string name)
        {
            // With duplicate names the first entry wins.
            var setup = puzzles_cfg.FirstOrDefault(i => i.puzzle_name == name);
            if (setup == null)
                throw new Exception("Cannot find puzzle " + name);
            return setup;
        }

        public RegionCard FindRegion(string name)
        {
            return regions.FirstOrDefault(i => i.region_tag == name);
        }

        // Use this for initialization
        void Awake()
        {           
            // A second Cfg removes only this component; me stays on the first.
            if (me != null)
            {
                DestroyObject(this);
                return;
            }
            else
            {
                me = this;
            }
        }

        /// <summary>
        /// Placeholders are cloned from the first configured puzzle, so puzzles_cfg must not be
        /// empty; names are "PP_" plus the tag, e.g. "FR" gives "PP_FR". A second run adds nothing,
        /// since every country then has an entry.
        /// </summary>
        public void FillPlaceholders()
        {
            foreach (var country in countries)
            {

                if (!puzzles_cfg.Any(i => i.country_tag == country.country_tag))
                {
                    puzzles_cfg.Add(puzzles_cfg.First().CloneAsPlaceholder("PP_" + country.country_tag, country.country_tag));
                }
            }
        }
    }
}
