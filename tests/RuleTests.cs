// The rules the jobs rest on: SpawnDeal's shuffled bag and weighted draw, LootJson's round trip
// and a malformed or truncated file, PresetStore's name rules and refusals, NatureCatalog's pool
// rules and name guess, ItemCatalog's name resolving and the multiplier clamp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PEAKNatureItems;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests the rules under the menu jobs directly, without the menu. It covers SpawnDeal in bag and
/// weighted modes, LootJson's writing and reading of every field plus malformed, truncated, gapped
/// and lenient input, and PresetStore's name cleaning, refusals, listing and failed loads. It also
/// covers NatureCatalog's pool list, flag resolving and name guessing, and ItemCatalog's name
/// lookup. Each test runs on the shared game fixture after its reset, so catalogue and store state
/// start fresh.
/// </summary>
[Collection("Game")]
public sealed class RuleTests
{
    private readonly GameFixture _game;

    public RuleTests(GameFixture game)
    {
        _game = game;
        // xUnit creates a new instance per test, so this reset precedes every test.
        _game.Reset();
    }

    [Fact]
    public void SpawnDealBagDealsEachPositiveNameOnceARoundAndNoteUsedTakesOneCopy()
    {
        // The last argument picks bag mode. Weights only decide whether a name is in the bag: a
        // zero weight leaves C out, and A and B come once a round despite weights 1 and 5.
        var bag = new SpawnDeal(new List<string> { "A", "B", "C" }, new List<int> { 1, 5, 0 }, true);
        for (int round = 0; round < 3; round++)
        {
            var dealt = new[] { bag.NextName(), bag.NextName() };
            Assert.Equal(new[] { "A", "B" }, dealt.OrderBy(n => n));
        }

        var noted = new SpawnDeal(new List<string> { "A", "B" }, new List<int> { 1, 1 }, true);
        // NoteUsed matches "a" to "A" without regard to case and takes A out of the current round,
        // so B comes next and a new round deals both.
        noted.NoteUsed("a");
        Assert.Equal("B", noted.NextName());
        Assert.Equal(new[] { "A", "B" }, new[] { noted.NextName(), noted.NextName() }.OrderBy(n => n));

        // A bag with no positive weight deals null.
        Assert.Null(new SpawnDeal(new List<string> { "A" }, new List<int> { 0 }, true).NextName());
    }

    [Fact]
    public void SpawnDealWeightedDrawFollowsWeightsAndSkipsZero()
    {
        var draw = new SpawnDeal(new List<string> { "A", "B", "C" }, new List<int> { 3, 1, 0 }, false);
        var counts = new Dictionary<string, int> { { "A", 0 }, { "B", 0 } };
        for (int i = 0; i < 4000; i++)
            counts[draw.NextName()]++;
        // Weights 3 and 1 should give A about three times B over 4000 draws. The range allows for
        // chance.
        Assert.InRange(counts["A"] / (double)counts["B"], 2.5, 3.6);
        // Fewer weights than names, or null lists, make the draw return null.
        Assert.Null(new SpawnDeal(new List<string> { "A" }, new List<int>(), false).NextName());
        Assert.Null(new SpawnDeal(null, null, false).NextName());
    }

    [Fact]
    public void LootJsonRoundTripsEveryFieldAndRejectsAMalformedFile()
    {
        var file = new SavedLootFile
        {
            pools = new List<SavedPool>
            {
                new SavedPool
                {
                    pool = "Thicket", multiplier = 3, spawnChance = 40, copyRoll = 1, copyChance = 55, eachCopy = 2,
                    weights = new List<SavedWeight> { new SavedWeight { id = 6, weight = 70 } },
                    removed = new List<int> { 5, 7 }
                }
            },
            vanilla = new List<SavedPool> { new SavedPool { pool = "Meadow", weights = new List<SavedWeight> { new SavedWeight { id = 9, weight = 50 } } } },
            fixedSpawners = new List<SavedFixed>
            {
                new SavedFixed
                {
                    // Quotes, a backslash and, below, a tab check that strings are escaped on
                    // write and unescaped on read.
                    prefab = "Shell \"Big\"\\", multiplier = 4, replace = "Flare", mix = 1,
                    picks = new List<SavedPick> { new SavedPick { name = "Lantern", weight = 30 } }
                }
            },
            seenFixed = new List<string> { "Flare", "Tab\there" }
        };

        SavedLootFile back = LootJson.FromJson(LootJson.ToJson(file));

        // Writing the read-back file gives the same text, so nothing is lost or reordered in the
        // round trip.
        Assert.Equal(LootJson.ToJson(file), LootJson.ToJson(back));
        SavedPool pool = back.pools.Single();
        Assert.Equal(new object[] { "Thicket", 3, 40, 1, 55, 2, 6, 70 },
            new object[] { pool.pool, pool.multiplier, pool.spawnChance, pool.copyRoll, pool.copyChance, pool.eachCopy, pool.weights[0].id, pool.weights[0].weight });
        Assert.Equal(new[] { 5, 7 }, pool.removed);
        Assert.Equal("Shell \"Big\"\\", back.fixedSpawners[0].prefab);
        Assert.Equal("Lantern", back.fixedSpawners[0].picks[0].name);
        Assert.Equal("Tab\there", back.seenFixed[1]);

        // A fractional multiplier and each truncated form, whether a string, an unknown array or a
        // picks list, throw FormatException rather than returning partial data.
        Assert.Throws<FormatException>(() => LootJson.FromJson("{\"pools\": [{\"pool\": \"Thicket\", \"multiplier\": 1.5}]}"));
        Assert.Throws<FormatException>(() => LootJson.FromJson("{\"pools\": [{\"pool\": \"Thicket"));
        Assert.Throws<FormatException>(() => LootJson.FromJson("{\"extra\": [1, "));
        Assert.Throws<FormatException>(() => LootJson.FromJson("{\"fixed\": [{\"prefab\": \"Flare\", \"picks\": ["));
        var gap = new SavedLootFile { pools = new List<SavedPool> { new SavedPool { pool = "Thicket", weights = new List<SavedWeight> { null, new SavedWeight { id = 6, weight = 70 } } } } };
        // A null weight entry is written but dropped on reading, leaving only id 6.
        Assert.Equal(6, LootJson.FromJson(LootJson.ToJson(gap)).pools[0].weights.Single().id);
        // The unknown "extra" object is skipped, and a pick given as a bare string gets weight
        // 100.
        SavedLootFile lenient = LootJson.FromJson("{\"extra\": {\"a\": [1, true, null]}, \"fixed\": [{\"prefab\": \"Flare\", \"picks\": [\"Lantern\"]}]}");
        Assert.Equal(100, lenient.fixedSpawners[0].picks[0].weight);
        // Input of only whitespace reads as an empty file, not as an error.
        Assert.Empty(LootJson.FromJson("  ").pools);
    }

    [Fact]
    public void PresetNamesAreSanitizedAndBadRequestsRefused()
    {
        // Sanitize trims the name and turns "/" into "_".
        Assert.Equal("my_preset", PresetStore.Sanitize("  my/preset "));
        // Names are cut to 40 characters.
        Assert.Equal(40, PresetStore.Sanitize(new string('x', 60)).Length);
        // The default name is matched after trimming and without regard to case.
        Assert.True(PresetStore.IsDefaultName(" Default "));

        Assert.False(PresetStore.Save("   ", out string error));
        Assert.Equal("Type a name for this preset first.", error);
        Assert.False(PresetStore.Load("missing", out error));
        Assert.Equal("No preset named \"missing\".", error);
        Assert.False(PresetStore.Delete("", out error));

        LootStore.SetMultiplier(SpawnPool.Meadow, 2);
        Assert.True(PresetStore.Save("zeta", out error));
        Assert.True(PresetStore.Save("Alpha", out error));
        Assert.True(PresetStore.SaveDefault());
        // "default" is listed first, then the other names.
        Assert.Equal(new[] { "default", "Alpha", "zeta" }, PresetStore.ListNames());

        File.WriteAllText(Path.Combine(_game.PresetFolder, "broken.json"), "{\"pools\": [");
        Assert.False(PresetStore.Load("broken", out error));
        Assert.StartsWith("Failed to load preset:", error);
        // A preset that fails to parse is reported and leaves the current settings, here Meadow's
        // x2, untouched.
        Assert.Equal(2, LootStore.GetMultiplier(SpawnPool.Meadow));
    }

    [Fact]
    public void NatureCatalogKeepsSingleNaturePoolsAndResolvesSpawners()
    {
        Assert.Equal(new[] { "Creeper", "Grotto", "Meadow", "Shoreline", "Thicket" },
            NatureCatalog.All.Select(e => e.EnumName));
        foreach (SpawnPool other in new[] { SpawnPool.None, SpawnPool.All, SpawnPool.UnusedDrift,
            SpawnPool.LuggageCommon, SpawnPool.RespawnCoffin, SpawnPool.Thicket | SpawnPool.Creeper })
            Assert.False(NatureCatalog.IsNaturePool(other), other.ToString());

        Spawner combined = Spawner("Bush", SpawnPool.Creeper | SpawnPool.Meadow);
        // Two nature flags resolve to Meadow, and the choice is logged.
        Assert.Equal(SpawnPool.Meadow, NatureCatalog.ResolveAuthored(combined));
        Assert.Contains(_game.LogLines(), l => l.Contains("has several nature flags set. Rolling Meadow"));
        // A nature flag mixed with a non-nature flag resolves to None.
        Assert.Equal(SpawnPool.None, NatureCatalog.ResolveAuthored(Spawner("Odd", SpawnPool.Creeper | SpawnPool.UnusedDrift)));
        // With no flag set, the roll falls back to the spawner's name, and "grotto" in it gives
        // Grotto.
        Assert.Equal(SpawnPool.Grotto, NatureCatalog.ResolveForRoll(Spawner("Deep_grotto_rocks", SpawnPool.None)));
        Assert.Equal(SpawnPool.None, NatureCatalog.GuessFromName("Cave"));
    }

    private static Spawner Spawner(string name, SpawnPool pool)
    {
        // Builds a bare spawner in the scene with only its pool set, enough for the catalogue's
        // resolving.
        Spawner spawner = new GameObject(name).AddComponent<Spawner>();
        spawner.spawnPool = pool;
        return spawner;
    }

    [Fact]
    public void ItemCatalogResolvesNamesFoldedNamesIdsAndPrefabNames()
    {
        Assert.True(ItemCatalog.IsReady);
        // The first dropdown entry is the empty label.
        Assert.Equal(ItemCatalog.EmptyLabel, ItemCatalog.DropdownNames[0]);
        // The display name, a hyphenated or upper-case spelling with spaces, the id 6 and the
        // prefab name all resolve to the same item.
        foreach (string typed in new[] { "Crimson Berry", "crimson-berry", "6", "Berry Crimson", " CRIMSON BERRY " })
        {
            Assert.True(ItemCatalog.TryResolveCatalog(typed, out CatalogItem item), typed);
            Assert.Equal("Berry Crimson", item.PrefabName);
        }
        // The empty label and unknown names do not resolve.
        Assert.False(ItemCatalog.TryResolveCatalog(ItemCatalog.EmptyLabel, out _));
        Assert.False(ItemCatalog.TryResolveCatalog("Golden Apple", out _));
        // Unknown ids get a fallback name that includes the number.
        Assert.Equal("Unknown item 999", ItemCatalog.GetName(999));
    }

    [Fact]
    public void MultiplierIsClampedFromOneToEight()
    {
        // Values below 1 become 1 and values above 8 become 8.
        Assert.Equal(new[] { 1, 1, 5, 8 }, new[] { -3, 0, 5, 12 }.Select(LootStore.ClampMultiplier));
        LootStore.SetMultiplier(SpawnPool.Thicket, 20);
        Assert.Equal(8, LootStore.GetMultiplier(SpawnPool.Thicket));
        LootStore.SetMultiplier(SpawnPool.Thicket, 1);
        // Setting x1 again leaves Thicket with no loot edits, so x1 counts as vanilla.
        Assert.False(LootStore.HasLootEdits(SpawnPool.Thicket));
    }
}
