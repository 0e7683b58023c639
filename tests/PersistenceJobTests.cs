// Jobs 20-22 and 26: presets, the default preset, edits kept across a restart and the shutdown.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the running game through its menu and across restarts to check where pool edits are kept.
/// It covers named presets saved, listed, loaded and deleted, the default preset written when the
/// menu closes and read at the next start, loot.json read back after a restart, and what a shutdown
/// leaves behind. Each test checks the help text, preset files, log lines and the next level's
/// spawns.
/// </summary>
[Collection("Game")]
public sealed class PersistenceJobTests
{
    private readonly GameFixture _game;

    public PersistenceJobTests(GameFixture game)
    {
        _game = game;
        // xUnit builds a new instance for every test, so this Reset runs before each one, and the
        // shared "Game" collection keeps these tests from running in parallel.
        _game.Reset();
    }

    [Fact]
    public void PresetsAreSavedListedLoadedAndDeletedButNotDefaultOrEmptyOnes()
    {
        _game.OpenMenu();
        // "empty" is saved before any pool is edited, so loading it later must leave the current
        // edits alone.
        _game.Type("Preset name", "empty");
        _game.Click("Save preset");
        _game.Click("Thicket");
        _game.Type("Num_Items_per_roll__1_8_", "2");
        _game.Click("Back");
        _game.Type("Preset name", "mine");
        _game.Click("Save preset");
        Assert.Equal("Saved preset mine.", _game.Text("Help"));
        Assert.True(File.Exists(_game.PresetPath("mine")));

        _game.Click("PresetLoad/Btn_Load_a_preset___");
        Transform list = _game.Find("PresetList/Content").transform;
        Assert.Equal(new[] { "default", "empty", "mine" },
            Enumerable.Range(0, list.childCount).Select(i => list.GetChild(i).GetComponentInChildren<TMP_Text>().text));
        // A preset with no pool edits only reports so in the help line, and Thicket keeps the x2
        // set earlier.
        _game.Click("PresetList/empty");
        Assert.Equal("Preset \"empty\" has no pool edits.", _game.Text("Help"));
        Assert.EndsWith("x2", _game.Text("Thicket/Meta"));

        _game.Click("Reset all");
        Assert.Equal("vanilla  ·  3", _game.Text("Thicket/Meta"));
        // After Reset all shows Thicket as vanilla with three items, loading "mine" brings its x2
        // back.
        _game.Click("PresetList/mine");
        Assert.EndsWith("x2", _game.Text("Thicket/Meta"));

        // Delete acts on the preset picked last, here "mine", and removes both its file and its
        // list entry.
        _game.Click("Delete");
        Assert.False(File.Exists(_game.PresetPath("mine")));
        Assert.Null(_game.Find("PresetList/mine"));
        _game.Click("PresetList/default");
        // Deleting the default preset is refused with a help message, and its file stays.
        _game.Click("Delete");
        Assert.Equal("The default preset is updated automatically when you close the menu.", _game.Text("Help"));
        Assert.True(File.Exists(_game.PresetPath("default")));
    }

    [Fact]
    public void ClosingTheMenuWritesTheDefaultPresetThatTheNextStartReads()
    {
        _game.OpenPool("Shoreline");
        _game.Type("Num_Items_per_roll__1_8_", "3");
        // With the file gone first, finding it at the check below shows that the Ctrl+N close
        // wrote it.
        File.Delete(_game.PresetPath("default"));
        _game.Press(KeyCode.LeftControl, KeyCode.N);
        Assert.Equal(3, GameFixture.Entry(_game.PresetPath("default"), "pools", "Shoreline").GetProperty("multiplier").GetInt32());

        // Without loot.json the edit can only come back from the default preset.
        _game.Restart(() => File.Delete(_game.LootPath), () =>
        {
            Assert.Contains(_game.LogLines(), line => line.EndsWith("Loaded last-used nature settings from the default preset."));
            // Ctrl+N toggles the menu. Here it opens it again so the restored multiplier can be
            // read.
            _game.Press(KeyCode.LeftControl, KeyCode.N);
            Assert.EndsWith("x3", _game.Text("Shoreline/Meta"));
            // Vanilla Shoreline spawns two items.
            Assert.Equal(6, GameFixture.Spawned(_game.LoadLevel(), "Spawner_Shoreline").Length);
        });
    }

    [Fact]
    public void EditsInLootJsonSurviveARestart()
    {
        _game.OpenPool("Thicket");
        _game.Click("Yellow Winterberry/CheckBox");
        _game.Click("Dusk Berry/CheckBox");
        _game.Click("Back");
        _game.Click("Scene props");
        _game.Click("Flare");
        _game.Type("Num_Copies__1_8_", "3");

        // Without the default preset the edits can only come back from loot.json.
        _game.Restart(() => File.Delete(_game.PresetPath("default")), () =>
        {
            List<string> level = _game.LoadLevel();
            Assert.All(GameFixture.Spawned(level, "BerryBush_Thicket"), item => Assert.Equal("Berry Crimson", item));
            Assert.Equal(new[] { "Flare", "Flare", "Flare" }, GameFixture.Spawned(level, "FlareSpawner"));
        });
    }

    [Fact]
    public void ShutdownSavesTheDefaultPresetAndRemovesThePatches()
    {
        _game.OpenPool("Shoreline");
        _game.Type("Num_Items_per_roll__1_8_", "3");
        File.Delete(_game.PresetPath("default"));

        // Only the first callback is given. It runs once the game has shut down, so it sees what
        // shutting down wrote and what it left in place.
        _game.Restart(() =>
        {
            Assert.Equal(3, GameFixture.Entry(_game.PresetPath("default"), "pools", "Shoreline").GetProperty("multiplier").GetInt32());
            Assert.True(Character.localCharacter.CanDoInput());
            // Two Shoreline spawns is the vanilla count, so the x3 no longer applies once the
            // patches are gone.
            Assert.Equal(2, GameFixture.Spawned(_game.LoadLevel(), "Spawner_Shoreline").Length);
            _game.Press(KeyCode.LeftControl, KeyCode.N);
            // Ctrl+N no longer brings up the plug-in's menu.
            Assert.Null(_game.Find("PEAK Nature Items"));
        }, null);
    }
}
