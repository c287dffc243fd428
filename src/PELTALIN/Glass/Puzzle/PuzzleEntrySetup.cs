/*
 * Describes one puzzle as an asset: its name, country tag, fragment settings, art, colours and
 * hidden layout tweaks. It also has helpers that look up its country in the global config and
 * build placeholder copies.
 */
using PELTALIN.Glass.Meta;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PELTALIN.Glass.Puzzle {
    [System.Serializable]
    public class PuzzleEntrySetup : ScriptableObject {
        [SerializeField]
        public string puzzle_name;

        [SerializeField]
        public string country_tag;

        [SerializeField]
        public float fragments = 1f;
        [SerializeField]
        public int frags_count;

        [SerializeField]
        public Texture2D thumb;

        [SerializeField]
        public Sprite thumb_spr;

        [SerializeField]
        public Texture2D badge;

        [SerializeField]
        public Sprite badge_spr;

        [SerializeField]
        public Texture2D gradient;

        [SerializeField]
        public float stats_scale = 1f;

        [SerializeField]
        [HideInInspector]
        public float __lobby_scale = 1f;

        [SerializeField]
        public int dlc;

        [SerializeField]
        public string portal;

        /// <summary>
        /// Empty when portal is null or empty, otherwise portal prefixed with an underscore, so
        /// "north" gives "_north".
        /// </summary>
        public string portal_postfix {
            get { return string.IsNullOrEmpty(portal) ? string.Empty : "_" + portal; }
        }

        [SerializeField]
        public string theme;

        [SerializeField]
        public int map_angle;

        [HideInInspector]
        [SerializeField]
        public PuzzleEntryAssets assets;

        [SerializeField]
        public Color color;

        [SerializeField]
        [HideInInspector]
        public Color color_key;

        [SerializeField]
        [HideInInspector]
        public Color text;

        [SerializeField]
        [HideInInspector]
        public int __difficulty;

        [SerializeField]
        [HideInInspector]
        public float __ticks_ui_thumb_scale;

        [SerializeField]
        [HideInInspector]
        public Vector2 __ticks_ui_thumb_offset;

        [SerializeField]
        [HideInInspector]
        public float __ribbon_counter_shift;
        
        public CountryCard country() {
            return Globals.Cfg.me.FindCountry(country_tag);
        }

        /// <summary>
        /// Splits the country's required string on spaces and drops empty entries, so "A  B" gives
        /// ["A", "B"].
        /// </summary>
        public List<string> Required_OR() {
            return Globals.Cfg.me.FindCountry(country_tag).required.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Makes a new instance that takes the given name and country and copies the display
        /// settings. Assets, textures and sprites are shared by reference. Fields not copied, such
        /// as frags_count, dlc, portal and map_angle, keep their declared defaults.
        /// </summary>
        public PuzzleEntrySetup CloneAsPlaceholder(string name, string country) {
            var clone = CreateInstance<PuzzleEntrySetup>();
            clone.puzzle_name = name;
            clone.assets = assets;
            clone.badge = badge;
            clone.badge_spr = badge_spr;
            clone.thumb = thumb;
            clone.thumb_spr = thumb_spr;
            clone.text = text;
            clone.color = color;
            clone.country_tag = country;
            clone.__difficulty = __difficulty;
            clone.fragments = fragments;
            clone.__lobby_scale = __lobby_scale;
            clone.__ribbon_counter_shift = __ribbon_counter_shift;
            clone.theme = theme;
            clone.__ticks_ui_thumb_offset = __ticks_ui_thumb_offset;
            clone.__ticks_ui_thumb_scale = __ticks_ui_thumb_scale;
            return clone;
        }
    }
}
