/*
 * Controls the tutorial hint overlays in response to game events. Awake hides all the hints. After
 * that, the handlers show or hide them based on the msg_intro_shown and msg_anchors_shown flags
 * stored in the game state. Because those flags persist, a hint that has been dismissed stays
 * hidden.
 */
using PELTALIN.Glass.Globals;
using UnityEngine;

namespace PELTALIN.Glass.Meta
{
    public class TutorialHandler : MonoBehaviour
    {
        public RectTransform msg_iceland;
        public RectTransform msg_iceland_big;
        public RectTransform msg_anchors;
        public RectTransform msg_anchors_big;

        public void Awake()
        {
            msg_iceland.gameObject.SetActive(false);
            msg_anchors.gameObject.SetActive(false);
            msg_iceland_big.gameObject.SetActive(false);
            msg_anchors_big.gameObject.SetActive(false);
        }

        public void Handle_PuzzleClicked()
        {
            msg_iceland.gameObject.SetActive(false);
            msg_iceland_big.gameObject.SetActive(false);
            Env.me.meta.State().msg_intro_shown = true;
        }

        public void Handle_PuzzleEject(FadeDirection dir)
        {
            Env.me.meta.State().msg_intro_shown = true;

            // The anchors hint appears only if it has not been dismissed and the starters hint
            // option is on.
            bool anchors_enabled = !Env.me.meta.State().msg_anchors_shown && Env.me.options.GetStartersHintSetting();
            msg_anchors.gameObject.SetActive(anchors_enabled);
        }

        /// <summary>
        /// The intro hint reappears each time the lobby opens, until a puzzle click, globe drag or
        /// puzzle eject sets msg_intro_shown.
        /// </summary>
        public void Handle_LobbyEject(FadeDirection dir)
        {
            bool lobby_enabled = !Env.me.meta.State().msg_intro_shown;
            msg_iceland.gameObject.SetActive(lobby_enabled);
        }

        /// <summary>
        /// The flag check makes this a no-op once the intro has been dismissed.
        /// </summary>
        public void Handle_GlobeDrag()
        {
            if (!Env.me.meta.State().msg_intro_shown)
            {
                msg_iceland.gameObject.SetActive(false);
                msg_iceland_big.gameObject.SetActive(false);
                Env.me.meta.State().msg_intro_shown = true;
            }
        }

        public void Handle_FragmentDrag()
        {
        }

        /// <summary>
        /// Only a stick with anchored true dismisses the anchors hint. Other sticks leave it
        /// visible.
        /// </summary>
        public void Handle_FragmentStick(bool anchored)
        {
            if (anchored)
            {
                Env.me.meta.State().msg_anchors_shown = true;
                msg_anchors.gameObject.SetActive(false);
                msg_anchors_big.gameObject.SetActive(false);
            }
        }
    }
}
