// Test fixture: one temporary game folder for the whole run, the game's stand-in installed and
// the plug-in loaded through the loader routine, as the host program does. The plug-in keeps
// static state (LootStore.Initialize runs once a process), so every test shares this one game
// and starts from Reset().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using PEAKNatureItems;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}

public sealed class GameFixture : IDisposable
{
    public readonly string Root;
    public readonly List<string> Log = new List<string>();
    private int _mark;

    public GameFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "pni-tests-" + Guid.NewGuid().ToString("N"));
        Paths.SetGameRoot(Root);
        if (Directory.Exists(PresetFolder))
            Directory.Delete(PresetFolder, true);
        ManualLogSource.LineWritten += line =>
        {
            lock (Log)
                Log.Add(line);
        };
        GameSetup.Install();
        Chainloader.ProcessName = "PEAK.exe";
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        SceneManager.LoadScene("Airport");
        Frames(2);
    }

    public string PresetFolder
    {
        get { return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "NaturePresets"); }
    }

    public string LootPath
    {
        get { return Path.Combine(Paths.ConfigPath, "telvedex.PEAK_Nature_Items.loot.json"); }
    }

    public string CfgPath
    {
        get { return Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"); }
    }

    /// <summary>Back to a fresh game in the Airport: menu closed, no edits, default settings, no presets.</summary>
    public void Reset()
    {
        if (NatureMenu.IsOpen)
        {
            Frames(1);
            NatureMenu.Toggle();
        }
        // A fresh menu object, so no page or search text carries over from the last test.
        NatureMenu.DestroyInstance();
        NatureMenu.EnsureCreated();
        LootStore.ResetAll();
        Plugin.SetDebug(false);
        Plugin.SetShowPauseMenuButton(true);
        Plugin.SetMenuModifier(KeyCode.LeftControl);
        Plugin.SetMenuKey(KeyCode.N);
        PhotonNetwork.MaxViewIds = 1000;
        SceneManager.LoadScene("Airport");
        Frames(2);
        foreach (string file in Directory.GetFiles(PresetFolder))
            File.Delete(file);
        lock (Log)
            _mark = Log.Count;
    }

    public void Frames(int count)
    {
        EngineLoop.RunFrames(count);
    }

    public void Press(params KeyCode[] keys)
    {
        Input.PressForFrame(keys);
        EngineLoop.RunFrame();
    }

    public void OpenMenu()
    {
        if (!NatureMenu.IsOpen)
            Press(KeyCode.LeftControl, KeyCode.N);
        Assert.True(NatureMenu.IsOpen);
    }

    /// <summary>Loads the level; it spawns on its first frame. Returns the spawn report, a line a spawner.</summary>
    public List<string> LoadLevel()
    {
        SceneManager.LoadScene("Level_0");
        Frames(2);
        return SpawnReport.Describe();
    }

    /// <summary>The log lines written since the last Reset.</summary>
    public List<string> LogLines()
    {
        lock (Log)
            return Log.Skip(_mark).ToList();
    }

    /// <summary>
    /// The first active object that a target names: "A/B/C" names an object by its name or the
    /// text of its label, under ancestors named the same way.
    /// </summary>
    public GameObject Find(string target)
    {
        return FindAll(target).FirstOrDefault();
    }

    /// <summary>Every active object that a target names, in creation order.</summary>
    public IEnumerable<GameObject> FindAll(string target)
    {
        string[] parts = target.Split('/');
        foreach (GameObject go in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Select(t => t.gameObject))
        {
            if (!Names(go, parts[parts.Length - 1]))
                continue;
            int next = parts.Length - 2;
            for (Transform t = go.transform.parent; t != null && next >= 0; t = t.parent)
            {
                if (Names(t.gameObject, parts[next]))
                    next--;
            }
            if (next < 0)
                yield return go;
        }
    }

    private static bool Names(GameObject go, string part)
    {
        if (go.name == part)
            return true;
        TMP_Text label = go.GetComponent<TMP_Text>();
        if (label == null && go.transform.childCount > 0)
            label = go.transform.Find("Text")?.GetComponent<TMP_Text>() ?? go.transform.Find("Name")?.GetComponent<TMP_Text>();
        return label != null && string.Equals(label.text.Trim(), part, StringComparison.OrdinalIgnoreCase);
    }

    public void Click(string target)
    {
        GameObject go = Find(target);
        Assert.True(go != null, "no active object " + target);
        Assert.True(EventSystem.Click(go), "nothing took the click on " + target);
        Frames(1);
    }

    public void Type(string target, string text)
    {
        GameObject go = Find(target);
        Assert.True(go != null, "no active object " + target);
        TMP_InputField field = go.GetComponentInChildren<TMP_InputField>() ?? go.GetComponentInParent<TMP_InputField>();
        Assert.True(field.TypeText(text), "the field took no typing: " + target);
        Frames(1);
    }

    /// <summary>The text a target shows: an input field's text, else its (or its first child's) label.</summary>
    public string Text(string target)
    {
        GameObject go = Find(target);
        Assert.True(go != null, "no active object " + target);
        TMP_InputField field = go.GetComponent<TMP_InputField>();
        return field != null ? field.text : go.GetComponentInChildren<TMP_Text>().text;
    }

    /// <summary>Opens one of the menu's dropdowns and picks an option from its list.</summary>
    public void Pick(string dropdown, string option)
    {
        Click(dropdown);
        Click("Options/" + option);
    }

    /// <summary>Opens the menu on a pool's detail page.</summary>
    public void OpenPool(string pool)
    {
        OpenMenu();
        Click(pool);
    }

    /// <summary>Opens the menu on a scene prop's picker page.</summary>
    public void OpenProp(string prop)
    {
        OpenMenu();
        Click("Scene props");
        Click(prop);
    }

    /// <summary>The prefab names a spawner's report line lists, in report order.</summary>
    public static string[] Spawned(List<string> report, string spawner)
    {
        string line = report.Single(l => l.StartsWith(spawner + " ("));
        string items = line.Substring(line.IndexOf("): ") + 3);
        return items == "(nothing)" ? new string[0] : items.Split(", ");
    }

    public string PresetPath(string name)
    {
        return Path.Combine(PresetFolder, name + ".json");
    }

    public static JsonElement ReadJson(string path)
    {
        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            return doc.RootElement.Clone();
    }

    /// <summary>A pool's entry in one of a saved loot file's lists ("pools" or "vanilla").</summary>
    public static JsonElement Entry(string path, string list, string pool)
    {
        return ReadJson(path).GetProperty(list).EnumerateArray().Single(e => e.GetProperty("pool").GetString() == pool);
    }

    /// <summary>
    /// Restarts the game's plug-in in this process: the running one shuts down (its OnDestroy
    /// saves and unpatches), the game's loot tables go back to none as in a new process, whileDown
    /// runs, a fresh copy of the assembly with fresh statics loads through the loader and run runs
    /// against it. Afterwards the fresh copy shuts down and
    /// the original plug-in is loaded again.
    /// </summary>
    public void Restart(Action whileDown, Action run)
    {
        ShutDown(Plugin.Instance);
        LootData.AllSpawnWeightData = null;
        BaseUnityPlugin fresh = null;
        try
        {
            whileDown?.Invoke();
            fresh = Chainloader.LoadPlugins(FreshCopy()).Single();
            Frames(1);
            run?.Invoke();
        }
        finally
        {
            if (fresh != null)
                ShutDown(fresh);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            Frames(1);
        }
    }

    /// <summary>
    /// A fresh load of the plug-in's assembly, with fresh statics, from a copy next to it. The copy
    /// gets its own module id: Harmony finds patch methods by module id and token, so two loads of
    /// one file would run each other's patches.
    /// </summary>
    private static Assembly FreshCopy()
    {
        string original = typeof(Plugin).Assembly.Location;
        byte[] image = File.ReadAllBytes(original);
        byte[] mvid = typeof(Plugin).Module.ModuleVersionId.ToByteArray();
        Guid.NewGuid().ToByteArray().CopyTo(image, image.AsSpan().IndexOf(mvid));
        string path = Path.Combine(Path.GetDirectoryName(original), "PEAKNatureItems.restart-" + Guid.NewGuid().ToString("N") + ".dll");
        File.WriteAllBytes(path, image);
        Assembly copy = new AssemblyLoadContext("restart").LoadFromAssemblyPath(path);
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
        return copy;
    }

    /// <summary>Destroys a plug-in and lets its deferred destroys run.</summary>
    private void ShutDown(UnityEngine.Object plugin)
    {
        UnityEngine.Object.DestroyImmediate(plugin);
        Frames(1);
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
