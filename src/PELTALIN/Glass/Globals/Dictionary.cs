/*
 * Shared enums for the game's globals: Evt names button events with none as its zero default,
 * alongside zoom, fade and eject directions. No member has an explicit value, so each one's number
 * is its position, and inserting a member shifts every later one.
 */
using UnityEngine;


namespace PELTALIN.Glass.Globals
{
    public enum Evt
    {
        none,
        btn_quit_from_lobby,
        btn_use_hint,
        btn_quit_from_puzzle,
        btn_restart_puzzle,
        btn_play_puzzle,
        btn_enter_lobby,
        btn_quit_from_entry,
        btn_enter_credits,
        btn_quit_from_credits,
        btn_show_options,
        btn_close_options,
        btn_exit_application_now,
        btn_close_escape_panel,
        btn_complete_from_puzzle,
        btn_close_tickets_panel,
        btn_show_tickets_panel,
        btn_toggle_description,
        btn_zoom_puzzle,
        btn_toggle_diff,
        btn_toggle_timer,
        btn_hide_description,
        btn_show_reset_confirmation,
        btn_hide_reset_confirmation,
        btn_reset_game_progress,
        btn_dorvovo_hub,
        btn_get_more_content,
    }

    /// <summary>
    /// None is declared last, so default(ZoomDirection) is In, not None.
    /// </summary>
    public enum ZoomDirection
    {
        In, Out, None
    }
    public enum FadeDirection
    {
        In__ToBlack, Out__FromBlack
    }

    public enum EjectDirection
    {
        Up, Down, Left, Right,
        Outside,
        Inside,
    }


}
