/*
 * Checks the game's music through the text lines a player would send. Entering the lobby
 * crossfades the Entry theme into the Lobby theme, and dragging the options' music slider sets
 * every music source to the slider's value. Each test runs in Game.Isolated, waits long enough for
 * the boot and the fades, then finds the AudioSource children of Env.me.music by name.
 */
using PELTALIN.Glass.Globals;
using UnityEngine;

namespace Glass.Tests;

[Collection("game")]
public class AudioTests
{
    [Fact]
    public void EnteringTheLobby_SwitchesFromEntryToLobbyTheme() => Game.Isolated(() =>
    {
        var game = new Game();
        game.Do("wait 3");
        var entry = Env.me.music.transform.Find("Entry").GetComponent<AudioSource>();
        var lobby = Env.me.music.transform.Find("Lobby").GetComponent<AudioSource>();
        Assert.True(entry.isPlaying);
        Assert.False(lobby.isPlaying);
        // The entry theme's volume after the boot is the full level that the lobby theme must
        // reach once its fade-in ends.
        float full = entry.volume;

        game.Do("click Entry/Menu/btn_enter_lobby; wait 0.05");
        Assert.True(entry.isPlaying && entry.volume < full); // fading out
        Assert.True(lobby.isPlaying);
        game.Do("wait 2");
        Assert.False(entry.isPlaying);
        Assert.True(lobby.isPlaying);
        Assert.Equal(full, lobby.volume);
    });

    [Fact]
    public void MusicVolumeOption_ReachesTheMusicSources() => Game.Isolated(() =>
    {
        var game = new Game();
        // A press puts the slider's value under the pointer (its middle, 0.5); a drag of 30 of its 100 pixels to the left, 0.2.
        game.Do("wait 3; click Entry/Menu/btn_show_options; wait 2; drag Options/sl_music -30 0");

        // The true argument includes inactive children, so the sources that are not playing must
        // also carry the new volume.
        var sources = Env.me.music.GetComponentsInChildren<AudioSource>(true);
        Assert.All(sources, s => Assert.Equal(0.2f, s.volume, 3));
        Assert.True(sources.Single(s => s.name == "Entry").isPlaying);
    });
}
