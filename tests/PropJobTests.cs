// Jobs 15-18: scene props (fixed spawners) listed from the levels seen, their copies, their
// replacement item, and their Mix / New item picks with weights and bulk actions.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks scene props, the fixed spawners, through the menu and the next level's spawns. Props are
/// listed from those known at install and those seen in levels, then given extra copies, a
/// replacement item, or New item / Mix picks with weights. The tests use the shared game fixture
/// and check the menu's meta and odds text, the saved "seen" list, the spawns and the plug-in's
/// "[PNI]" log lines.
/// </summary>
[Collection("Game")]
public sealed class PropJobTests
{
    private readonly GameFixture _game;

    public PropJobTests(GameFixture game)
    {
        _game = game;
        // xUnit creates a new instance per test, so this reset runs before every test.
        _game.Reset();
    }

    [Fact]
    public void PropsSeenInALevelAreListedAndRemembered()
    {
        // A fresh install: no loot.json yet, so only the plug-in's known props are listed.
        _game.Restart(() => File.Delete(_game.LootPath), () =>
        {
            _game.Press(KeyCode.LeftControl, KeyCode.N);
            _game.Click("Scene props");
            Assert.NotNull(_game.Find("Flare"));
            Assert.NotNull(_game.Find("Shell Big"));
            // Vine Gourd is not known until a level containing it has loaded.
            Assert.Null(_game.Find("Vine Gourd"));

            _game.LoadLevel();
            _game.Press(KeyCode.LeftControl, KeyCode.N);
            _game.Click("Scene props");
            Assert.NotNull(_game.Find("Vine Gourd"));
            // The seen prop is stored in loot.json's "seen" list, so it stays listed after later
            // restarts.
            Assert.Contains("Vine Gourd", GameFixture.ReadJson(_game.LootPath).GetProperty("seen")
                .EnumerateArray().Select(e => e.GetString()));
        });
    }

    [Fact]
    public void APropsCopiesSpawnAroundIt()
    {
        _game.OpenProp("Flare");
        _game.Type("Num_Copies__1_8_", "3");
        _game.Click("Back");
        // A prop's meta reads copies, then what it spawns as. "Original" means its own item.
        Assert.Equal("x3  ·  Original", _game.Text("Flare/Meta"));
        _game.Click("Shell Big");
        _game.Type("Num_Copies__1_8_", "2");

        List<string> level = _game.LoadLevel();
        Assert.Equal(new[] { "Flare", "Flare", "Flare" }, GameFixture.Spawned(level, "FlareSpawner"));
        Assert.Equal(new[] { "Shell Big", "Shell Big" }, GameFixture.Spawned(level, "ShellSpawner"));
        // x3 means the original plus two extra spawns.
        Assert.Contains(_game.LogLines(), line => line.EndsWith("[PNI] Flare x3 (2 extra)"));
    }

    [Fact]
    public void APropsReplacementItemSpawnsInsteadOfItsOwn()
    {
        _game.OpenProp("Shell Big");
        // In Same item mode, ticking one item makes it the prop's replacement, shown in place of
        // "Original" in the meta.
        _game.Click("Compass/CheckBox");
        _game.Click("Back");
        Assert.Equal("x1  ·  Compass", _game.Text("Shell Big/Meta"));
        _game.Click("Flare");
        _game.Click("Lantern/CheckBox");

        List<string> level = _game.LoadLevel();
        Assert.Equal(new[] { "Compass" }, GameFixture.Spawned(level, "ShellSpawner"));
        Assert.Equal(new[] { "Lantern" }, GameFixture.Spawned(level, "FlareSpawner"));
        Assert.Contains(_game.LogLines(), line => line.EndsWith("[PNI] Shell Big spawns as Compass"));
    }

    [Fact]
    public void APropsNewItemAndMixPicksUseTheirWeightsAndBulkActions()
    {
        _game.OpenProp("Shell Big");
        _game.Type("Num_Copies__1_8_", "4");
        _game.Pick("PropMode/Same item", "New item");
        _game.Click("Compass/CheckBox");
        _game.Click("Lantern/CheckBox");
        // In New item mode an item's odds read "once", because each pick is used once per pass.
        Assert.Equal("once", _game.Text("Compass/Odds"));
        string[] shells = GameFixture.Spawned(_game.LoadLevel(), "ShellSpawner");
        // Four copies over two picks give each pick twice. Sorting ignores spawn order.
        Assert.Equal(new[] { "Compass", "Compass", "Lantern", "Lantern" }, shells.OrderBy(s => s));

        _game.OpenProp("Shell Big");
        _game.Pick("PropMode/New item", "Mix");
        _game.Type("Lantern/Number", "300");
        // Compass keeps its weight of 100 and Lantern has 300, so the odds are 100 / 400 = 25% and
        // 300 / 400 = 75%.
        Assert.Equal(new[] { "25%", "75%" }, new[] { _game.Text("Compass/Odds"), _game.Text("Lantern/Odds") });
        _game.Click("Equal chances");
        Assert.Equal("100", _game.Text("Lantern/Number"));
        _game.Click("Select all");
        // Twelve items at equal weight give 1 / 12 ≈ 8.3% each.
        Assert.Equal(Enumerable.Repeat("8.3%", 12), Odds());
        _game.Click("Deselect all");
        Assert.Equal(Enumerable.Repeat("off", 12), Odds());
        _game.Click("Reset");
        Assert.Equal("Same item", _game.Text("PropMode/Btn_Same_item"));
        // Reset returns the prop to Same item and one copy.
        Assert.Equal("1", _game.Text("Num_Copies__1_8_/Number"));
    }

    private IEnumerable<string> Odds()
    {
        return _game.FindAll("Odds").Select(o => o.GetComponent<TMP_Text>().text);
    }
}
