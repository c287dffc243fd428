/*
 * Developer shortcuts checked every frame, each needing both Shift keys held. W starts a new game,
 * saves and restarts. P sticks every fragment to the clock on the open puzzle screen, or completes
 * the focused lobby puzzle. A with L marks all puzzles complete as a cheat.
 */
using PELTALIN.Glass.Globals;
using PELTALIN.Glass.Meta;
using UnityEngine;

namespace PELTALIN.Glass.Puzzle {
    internal class PuzzleEditor : MonoBehaviour {
        public GUISkin skin;

        void Update() {
            if (Input.GetKeyUp(KeyCode.W) && Input.GetKey(KeyCode.RightShift) && Input.GetKey(KeyCode.LeftShift)) {
                Env.me.meta.NewGame();
                Env.me.SaveProfile();
                App.Restart(false, default(Resolution));
            }

            if (Input.GetKeyUp(KeyCode.P) && Input.GetKey(KeyCode.RightShift) && Input.GetKey(KeyCode.LeftShift)) {
                if (Env.me.ux.puzzle_screen.activeSelf) {
                    Env.me.ux.puzzle_screen.GetComponentInChildren<PuzzleHandler>().AllFragments().ForEach(f => f.StickToClock(true));
                }
                else {
                    Env.me.meta.CompletePuzzle(Env.me.lobby.GetFocusedPuzzle().puzzle_name, true);
                }
            }

            if (Input.GetKey(KeyCode.RightShift) && Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.A) && Input.GetKeyDown(KeyCode.L)) {
                foreach (PuzzleCard p in Env.me.meta.GetPuzzles()) {
                    Env.me.meta.CompletePuzzle(p.puzzle_name, false, cheat: true);
                    Env.me.lobby.ribbon.UpdateAllCardsOnCheat();
                }
            }
        }

        static System.Action<FragmentHandler> fr;


    }
}
