// Jobs 24 and 25: the scene dump written with debug logs on, and spawn errors: a want of view ids
// is logged once and swallowed, any other error reaches the game.
using System;
using System.IO;
using System.Linq;
using PEAKNatureItems;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("Game")]
public sealed class LogJobTests
{
    private readonly GameFixture _game;

    public LogJobTests(GameFixture game)
    {
        _game = game;
        // Every test starts from the same reset state. Debug logs are off, the view-id limit is
        // 1000 and no presets exist.
        _game.Reset();
    }

    [Fact]
    public void WithDebugLogsOnEachSceneIsDumpedOnce()
    {
        _game.OpenMenu();
        // The toggle is addressed by its object name rather than its label. Reset left debug logs
        // off, so this click turns them on before the level loads.
        _game.Click("Toggle_Debug_logs__writes__PNI__lines_to_BepInEx_LogOutput_log_");
        _game.Click("Close");

        _game.LoadLevel();
        Assert.Contains(_game.LogLines(), line => line.EndsWith("[PNI] BerryBush_Thicket BerryBush|mode=SpawnPool|field=Thicket|resolved=Thicket|list=0|prefab="));
        Assert.Contains(_game.LogLines(), line => line.EndsWith("[PNI] ShellSpawner SingleItemSpawner|prefab=Shell Big (fixed prefab, not a loot table)"));
        Assert.Single(_game.LogLines(), line => line.Contains("[PNI] Spawn path dump for Level_0 ("));
        // Loading the same scene again writes no second dump line. Only one dump line exists since
        // Reset.
        _game.LoadLevel();
        Assert.Single(_game.LogLines(), line => line.Contains("[PNI] Spawn path dump for"));
    }

    [Fact]
    public void AWantOfViewIdsIsLoggedOnceAndSwallowedWhileOtherSpawnErrorsReachTheGame()
    {
        // With only three view ids, the level's spawners run out of Photon view ids partway
        // through.
        PhotonNetwork.MaxViewIds = 3;
        // Errors that reach the game are read from console output, so Console.Out is captured. It
        // is put back in finally even if loading throws.
        TextWriter console = Console.Out;
        StringWriter captured = new StringWriter();
        Console.SetOut(captured);
        try
        {
            SceneManager.LoadScene("Level_0");
            // The spawner is added after LoadScene but before any frame runs. It therefore spawns
            // on the level's first frame along with the scene's own spawners.
            new GameObject("BrokenSpawner").AddComponent<BrokenSpawner>().spawnPool = SpawnPool.Shoreline;
            _game.Frames(2);
        }
        finally
        {
            Console.SetOut(console);
        }

        // Several spawners lack ids, yet the shortage is logged exactly once.
        Assert.Single(_game.LogLines(), line => line.Contains("Photon ran out of room item ids"));
        string failure = Assert.Single(captured.ToString().Split('\n'), line => line.StartsWith("Error: Spawner "));
        Assert.StartsWith("Error: Spawner BrokenSpawner failed: System.InvalidOperationException: broken", failure);
        // Level generation still finishes despite both errors.
        Assert.True(UnityEngine.Object.FindFirstObjectByType<LevelGenerator>().HasGenerated);

        // An error while the plug-in spawns a prop's extra copies reaches the game too.
        PhotonNetwork.MaxViewIds = 1000;
        // A fixed multiplier of 2 makes the plug-in spawn one extra copy of the Flare prop.
        LootStore.SetFixedMultiplier("Flare", 2);
        ItemDatabase.TryGetItem("Flare", out Item flare);
        // Calls is static, so it is zeroed before the run.
        FailingFreeze.Calls = 0;
        Component failing = flare.gameObject.AddComponent<FailingFreeze>();
        Console.SetOut(captured = new StringWriter());
        try
        {
            _game.LoadLevel();
        }
        finally
        {
            Console.SetOut(console);
            // The component sits on the shared Flare prefab, so it is removed at once to keep
            // later tests unaffected.
            UnityEngine.Object.DestroyImmediate(failing);
        }
        string output = captured.ToString();
        Assert.Contains("Error: Spawner FlareSpawner failed:", output);
        Assert.Contains("copy freeze failed", output);
    }

    /// <summary>Lets the spawner's own item freeze, then fails for its copies.</summary>
    private sealed class FailingFreeze : MonoBehaviour
    {
        /// <summary>
        /// Counts every freeze call across all items this component is on.
        /// </summary>
        public static int Calls;

        /// <summary>
        /// Marked as a Photon RPC so it runs when SetKinematicRPC is sent to an item. The first
        /// call, for the spawner's own item, passes, and each later call, for a copy, throws.
        /// </summary>
        [PunRPC]
        private void SetKinematicRPC(bool kinematic, Vector3 position, Quaternion rotation)
        {
            if (++Calls > 1)
                throw new InvalidOperationException("copy freeze failed");
        }
    }

    /// <summary>A spawner whose placement throws for a reason other than view ids.</summary>
    private sealed class BrokenSpawner : Spawner
    {
        /// <summary>
        /// Throws on every placement, an error unrelated to view ids.
        /// </summary>
        protected override Item PlaceItem(GameObject prefab, Transform spot)
        {
            throw new InvalidOperationException("broken");
        }
    }
}
