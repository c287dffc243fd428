/*
 * Holds the textures, portal thumbnail sprite and prefab for one puzzle entry as an asset;
 * PuzzleEntrySetup refers to it through its assets field.
 */
using UnityEngine;

namespace PELTALIN.Glass.Puzzle {
    public class PuzzleEntryAssets : ScriptableObject {
        [SerializeField]
        public Texture2D blank;
        [SerializeField]
        public Texture2D key;
        [SerializeField]
        public Texture2D glass;
        [SerializeField]
        public Texture2D gloss;
        [SerializeField]
        public Texture2D portal;
        [SerializeField]
        public Sprite portal_thumb;
        [SerializeField]
        public Texture2D mask;
        [SerializeField]
        public Texture2D back;
        [SerializeField]
        public GameObject prefab;
    }
}
