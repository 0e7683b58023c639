// Job 1: the plug-in, loaded the way the loader loads it, completes Awake with every patch applied.
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PEAKNatureItems;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class LoadTests
{
    private readonly GameFixture _game;

    public LoadTests(GameFixture game)
    {
        _game = game;
        // Every test starts from the same reset state of the shared game. Tests in the Game
        // collection share one fixture, so xUnit never runs them in parallel.
        _game.Reset();
    }

    [Fact]
    public void AwakeBindsSettingsCreatesHiddenMenuAndAppliesEveryPatch()
    {
        Assert.NotNull(Plugin.Instance);
        string cfg = File.ReadAllText(_game.CfgPath);
        foreach (string key in new[] { "DebugLogs", "ShowPauseMenuButton", "MenuKey", "MenuModifier" })
            Assert.Contains(key + " = ", cfg);

        Assert.Contains(_game.Log, line => line.Contains("PEAK Nature Items v1.0.0 loaded ("));
        // The menu is looked up with Resources.FindObjectsOfTypeAll because it is inactive. Find
        // and FindObjectsByType skip inactive objects.
        GameObject menu = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "PNI_NatureMenu");
        Assert.NotNull(menu);
        Assert.False(menu.activeSelf);
        Assert.False(NatureMenu.IsOpen);

        // Each class that carries HarmonyPatch attributes is one patch. Its attributes are merged
        // to find the target method, which must hold a prefix, postfix or finalizer from that
        // class owned by the plug-in's GUID. Transpilers are not counted here.
        foreach (System.Type patch in typeof(Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()))
        {
            HarmonyMethod info = HarmonyMethod.Merge(patch.GetCustomAttributes<HarmonyPatch>()
                .Select(a => a.info).ToList());
            MethodBase target = AccessTools.Method(info.declaringType, info.methodName);
            Patches applied = Harmony.GetPatchInfo(target);
            Assert.True(applied != null && applied.Prefixes.Concat(applied.Postfixes).Concat(applied.Finalizers)
                .Any(p => p.PatchMethod.DeclaringType == patch && p.owner == Plugin.PluginGuid), patch.Name);
        }
    }
}
