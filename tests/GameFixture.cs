// Test fixture: one temporary game folder for the whole run, the game's stand-in installed and
// the plug-in loaded through the loader routine, as the host program does. The plug-in keeps
// static state (LootStore.Initialize runs once a process), so every test shares this one game
// and starts from Reset().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
                return go;
        }
        return null;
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
