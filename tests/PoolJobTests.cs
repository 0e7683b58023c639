// Jobs 2, 9-14 and 19: the nature pools' vanilla tables, item edits, bulk actions, items per
// roll, spawn chance, copy roll, each copy and reset all, seen in the menu, loot.json and the
// next level's spawns.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PEAKNatureItems;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the five nature pools end to end: the vanilla weight tables written to loot.json on
/// entering a level, ticking, unticking and weighting items, the bulk actions, items per roll, the
/// spawn chance, the copy roll and the each-copy mode, and Reset all. Each test edits through the
/// menu, then reads the menu's text, the saved JSON and the spawns of a freshly loaded level. The
/// tests share one game fixture and start from its reset state.
/// </summary>
[Collection("Game")]
public sealed class PoolJobTests
{
    private readonly GameFixture _game;

    public PoolJobTests(GameFixture game)
    {
        _game = game;
        // xUnit creates a new instance per test, so every test starts from the fixture's reset
        // state.
        _game.Reset();
    }

    [Fact]
    public void EnteringALevelWritesEveryNaturePoolsVanillaTable()
    {
        _game.LoadLevel();

        // The five single nature pools. Combined flags are covered by the catalogue rules.
        foreach (SpawnPool pool in new[] { SpawnPool.Thicket, SpawnPool.Creeper, SpawnPool.Meadow, SpawnPool.Grotto, SpawnPool.Shoreline })
        {
            // Expected table: every database item whose spawn-location flags include this pool,
            // keyed by item id and weighted by its rarity's weight.
            Dictionary<int, int> expected = ItemDatabase.Instance.Objects.Select(i => i.GetComponent<LootData>())
                .Where(d => (d.spawnLocations & pool) != 0)
                .ToDictionary(d => (int)d.GetComponent<Item>().itemID, d => LootData.RarityWeights[d.Rarity]);
            Dictionary<int, int> saved = GameFixture.Entry(_game.LootPath, "vanilla", pool.ToString()).GetProperty("weights")
                .EnumerateArray().ToDictionary(w => w.GetProperty("id").GetInt32(), w => w.GetProperty("weight").GetInt32());
            // Both sides are sorted by id, so only the contents are compared and the order in the
            // file does not matter.
            Assert.Equal(expected.OrderBy(p => p.Key), saved.OrderBy(p => p.Key));
        }
    }

    [Fact]
    public void TickingUntickingAndWeightsAreSavedAndTheNextLevelRollsFollowThem()
    {
        _game.LoadLevel();
        _game.OpenPool("Thicket");
        // Unticking and re-ticking must leave the live Thicket table back at weight 25 for entry
        // 7, so a round trip changes nothing.
        _game.Click("Dusk Berry/CheckBox");
        _game.Click("Dusk Berry/CheckBox");
        Assert.Equal(25, LootData.AllSpawnWeightData[SpawnPool.Thicket][7]);
        _game.Click("Banded Stone/CheckBox");
        // A newly ticked item starts at the weight shown here, 15, before it is retyped to 40.
        Assert.Equal("15", _game.Text("Banded Stone/Number"));
        _game.Type("Banded Stone/Number", "40");
        _game.Click("Yellow Winterberry/CheckBox");
        _game.Click("Dusk Berry/CheckBox");
        // A weight of 0 turns the row off, like unticking it.
        _game.Type("Crimson Berry/Number", "0");

        Assert.Equal("100%", _game.Text("Banded Stone/Odds"));
        Assert.Equal("off", _game.Text("Crimson Berry/Odds"));
        JsonElement saved = GameFixture.Entry(_game.LootPath, "pools", "Thicket");
        // Only Banded Stone (id 12) is left with a weight.
        Assert.Equal("[{\"id\": 12, \"weight\": 40}]", saved.GetProperty("weights").GetRawText());
        // Ids 5 and 7 are the two unticked berries and 6 is the Crimson Berry set to 0. A zero
        // weight is stored as removed, not as a weight.
        Assert.Equal(new[] { 5, 6, 7 }, saved.GetProperty("removed").EnumerateArray().Select(e => e.GetInt32()).OrderBy(i => i));

        string[] bush = GameFixture.Spawned(_game.LoadLevel(), "BerryBush_Thicket");
        Assert.NotEmpty(bush);
        // With Banded Stone as the only weighted item, every bush roll must give it.
        Assert.All(bush, item => Assert.Equal("Stone Banded", item));
    }

    [Fact]
    public void BulkActionsSelectDeselectEqualiseAndResetAPool()
    {
        _game.OpenPool("Grotto");
        _game.Click("Select all");
        Assert.StartsWith("Edited · 12 checked.", _game.Text("DetailMeta"));
        _game.Click("Equal chances");
        // Equal chances gives all twelve ticked items 100, so each has 100 / 1200 ≈ 8.3%.
        Assert.Equal("100", _game.Text("Shelf Shroom/Number"));
        Assert.Equal(Enumerable.Repeat("8.3%", 12), Odds());

        _game.Click("Deselect all");
        Assert.StartsWith("Edited · 0 checked.", _game.Text("DetailMeta"));
        Assert.Equal(Enumerable.Repeat("off", 12), Odds());

        _game.Click("Reset");
        // Reset restores the Grotto's vanilla state of two ticked items with weights 50 and 25.
        Assert.StartsWith("Vanilla · 2 checked.", _game.Text("DetailMeta"));
        Assert.Equal("50", _game.Text("Shelf Shroom/Number"));
        Assert.Equal("25", _game.Text("Healing Puff Shroom/Number"));
        // A reset pool has no entry left, so the saved pools array is empty.
        Assert.Equal("[]", GameFixture.ReadJson(_game.LootPath).GetProperty("pools").GetRawText());
    }

    private IEnumerable<string> Odds()
    {
        // Reads the odds text of every "Odds" object in the open list, in the order FindAll
        // returns them.
        return _game.FindAll("Odds").Select(o => o.GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void ItemsPerRollSpawnExtraCopies()
    {
        _game.OpenPool("Shoreline");
        _game.Type("Num_Items_per_roll__1_8_", "3");
        _game.Click("Back");
        // The pool list's meta line ends with the multiplier.
        Assert.EndsWith("x3", _game.Text("Shoreline/Meta"));
        _game.Click("Meadow");
        _game.Type("Num_Items_per_roll__1_8_", "2");
        _game.Pick("CopyRow/Vanilla", "Every attach point");

        // Shoreline spawns two items in vanilla, so x3 gives 6.
        Assert.Equal(6, GameFixture.Spawned(_game.LoadLevel(), "Spawner_Shoreline").Length);
        // Every spot holds an original, so the copies go around them, never onto them.
        List<Vector3> meadow = Object.FindObjectsByType<GroundPlaceSpawner>(FindObjectsSortMode.None)
            .Single(s => s.name == "GroundSpawner_Meadow").SpawnTracker.GetLiveItems().Select(v => v.transform.position).ToList();
        // Every Meadow item sits at its own position, so no copy shares a spot with an original or
        // with another copy.
        Assert.Equal(8, meadow.Distinct().Count());
    }

    [Fact]
    public void ACustomSpawnChanceOfZeroSpawnsNothing()
    {
        _game.OpenPool("Meadow");
        _game.Click("ChanceRow/Vanilla");
        var field = new Vector3[4];
        ((RectTransform)ChoiceDropdown.OpenInstance.transform).GetWorldCorners(field);
        Assert.Equal((field[1] + field[2]) * 0.5f, ChoiceDropdown.OpenInstance.ListRoot.transform.position);
        _game.Click("Options/Custom %");
        _game.Type("ChanceRow/Number", "0");
        _game.Click("Back");
        Assert.EndsWith("0%", _game.Text("Meadow/Meta"));
        // The custom chance is saved as a whole percent under spawnChance.
        Assert.Equal(0, GameFixture.Entry(_game.LootPath, "pools", "Meadow").GetProperty("spawnChance").GetInt32());

        List<string> level = _game.LoadLevel();
        Assert.Empty(GameFixture.Spawned(level, "GroundSpawner_Meadow"));
        // Grotto still spawning shows that the 0% applies only to Meadow.
        Assert.NotEmpty(GameFixture.Spawned(level, "GroundSpawner_Grotto"));
    }

    [Fact]
    public void CopyRollOfEveryAttachPointOrACustomPercentSetsHowManySpawn()
    {
        _game.OpenPool("Creeper");
        _game.Pick("CopyRow/Vanilla", "Every attach point");
        // On the Creeper vine, Every attach point gives 5 spawns, a custom 100% gives 4 and 0%
        // gives 2, the count without copies.
        Assert.Equal(5, GameFixture.Spawned(_game.LoadLevel(), "BerryVine_Creeper").Length);

        _game.OpenPool("Creeper");
        _game.Pick("CopyRow/Every attach point", "Custom %");
        _game.Type("CopyRow/Number", "100");
        Assert.Equal(4, GameFixture.Spawned(_game.LoadLevel(), "BerryVine_Creeper").Length);

        _game.OpenPool("Creeper");
        _game.Type("CopyRow/Number", "0");
        Assert.Equal(2, GameFixture.Spawned(_game.LoadLevel(), "BerryVine_Creeper").Length);
    }

    [Fact]
    public void EachCopyRepeatsTheSameItemMixesOrUsesEveryItemOncePerPass()
    {
        _game.OpenPool("Shoreline");
        _game.Type("Num_Items_per_roll__1_8_", "8");
        string[] same = GameFixture.Spawned(_game.LoadLevel(), "Spawner_Shoreline");
        Assert.Equal(16, same.Length);
        // In Same item mode one name fills at least 15 of the 16 spawns. The joined names become
        // the failure message.
        Assert.True(same.GroupBy(i => i).Max(g => g.Count()) >= 15, string.Join(", ", same));

        _game.OpenPool("Shoreline");
        _game.Pick("EachRow/Same item", "Mix");
        // Fixing Unity's random seed makes this Mix roll repeatable, so the spread check below
        // holds every run.
        Random.InitState(7);
        string[] mix = GameFixture.Spawned(_game.LoadLevel(), "Spawner_Shoreline");
        Assert.Equal(16, mix.Length);
        Assert.True(mix.GroupBy(i => i).Max(g => g.Count()) < 15, string.Join(", ", mix));

        _game.OpenPool("Shoreline");
        _game.Pick("EachRow/Mix", "New item");
        string[] fresh = GameFixture.Spawned(_game.LoadLevel(), "Spawner_Shoreline");
        // New item deals each Shoreline item once per pass, so eight passes give exactly eight of
        // each of its two items.
        Assert.Equal(8, fresh.Count(i => i == "Shell Big"));
        Assert.Equal(8, fresh.Count(i => i == "Stone Smooth"));
    }

    [Fact]
    public void ResetAllRestoresEveryPoolAndSceneProp()
    {
        _game.OpenPool("Thicket");
        _game.Click("Crimson Berry/CheckBox");
        _game.Click("Back");
        _game.Click("Scene props");
        _game.Click("Flare");
        _game.Type("Num_Copies__1_8_", "3");
        _game.Click("Back");
        _game.Click("Back");
        // An edited pool's meta line starts with "edited" instead of "vanilla".
        Assert.StartsWith("edited", _game.Text("Thicket/Meta"));

        _game.Click("Reset all");
        Assert.Equal("vanilla  ·  3", _game.Text("Thicket/Meta"));
        JsonElement saved = GameFixture.ReadJson(_game.LootPath);
        Assert.Equal("[]", saved.GetProperty("pools").GetRawText());
        // Scene-prop edits are saved under "fixed". Reset all empties it together with "pools".
        Assert.Equal("[]", saved.GetProperty("fixed").GetRawText());
        _game.Click("Scene props");
        Assert.Equal("x1  ·  Original", _game.Text("Flare/Meta"));
        // The Flare's three copies are gone, and one spawns as in vanilla.
        Assert.Single(GameFixture.Spawned(_game.LoadLevel(), "FlareSpawner"));
    }
}
