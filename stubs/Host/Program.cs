// Stand-in host program written for this project: it does the host's part (the game with its loader) and no more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program
{
    private const string ProcessName = "PEAK.exe";
    private const string PluginFile = "PEAKNatureItems.dll";
    private const int MaxText = 100;

    private static readonly Regex _richTags = new Regex("<[^>]+>");
    private static bool _quit;

    public static int Main(string[] args)
    {
        string gameFolder = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "game");
        Paths.SetGameRoot(gameFolder);
        GameSetup.Install();
        Chainloader.ProcessName = ProcessName;

        string source = Path.Combine(AppContext.BaseDirectory, "plugin", PluginFile);
        string target = Path.Combine(Paths.PluginPath, PluginFile);
        File.Copy(source, target, true);
        Chainloader.LoadPlugins(Assembly.LoadFrom(target));

        SceneManager.LoadScene(GameSetup.AirportScene);
        EngineLoop.RunFrames(2);

        string line;
        while (!_quit && (line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            Console.WriteLine("> " + line);
            try
            {
                Run(Tokenize(line));
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine("error: " + inner.GetType().Name + ": " + inner.Message);
            }
        }

        if (!_quit)
        {
            EngineLoop.Quit();
        }

        return 0;
    }

    private static void Run(List<string> words)
    {
        string command = words[0].ToLowerInvariant();
        string rest = words.Count > 1 ? string.Join(" ", words.GetRange(1, words.Count - 1)) : string.Empty;
        switch (command)
        {
            case "scene":
                LoadScene(rest);
                break;
            case "press":
                Press(words);
                break;
            case "click":
                Click(rest);
                break;
            case "type":
                Type(words);
                break;
            case "pause":
                if (GUIManager.instance == null)
                {
                    Console.WriteLine("error: the scene has no GUIManager");
                    return;
                }
                GUIManager.instance.OpenPauseMenu();
                EngineLoop.RunFrame();
                break;
            case "mouse":
                float dx, dy;
                if (words.Count != 3 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                    || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out dy))
                {
                    Console.WriteLine("error: usage: mouse DX DY");
                    return;
                }
                Input.MoveMouseForFrame(dx, dy);
                EngineLoop.RunFrame();
                break;
            case "show":
                Show();
                break;
            case "frames":
                int count;
                if (words.Count != 2 || !int.TryParse(words[1], out count) || count < 0)
                {
                    Console.WriteLine("error: usage: frames N");
                    return;
                }
                EngineLoop.RunFrames(count);
                break;
            case "quit":
                EngineLoop.Quit();
                _quit = true;
                break;
            case "help":
                Console.WriteLine("commands: scene NAME | press KEY... | click TARGET | type TARGET TEXT | pause | mouse DX DY | show | frames N | quit");
                Console.WriteLine("TARGET: an object name, a label's text, or PARENT/CHILD; quote it when it has spaces");
                break;
            default:
                Console.WriteLine("error: unknown command \"" + words[0] + "\" (try help)");
                break;
        }
    }

    private static void LoadScene(string name)
    {
        foreach (string known in new[] { GameSetup.AirportScene, GameSetup.LevelScene })
        {
            if (string.Equals(name, known, StringComparison.OrdinalIgnoreCase))
            {
                name = known;
            }
        }

        SceneManager.LoadScene(name);
        if (SceneManager.GetActiveScene().name != name)
        {
            Console.WriteLine("error: no scene named \"" + name + "\"");
            return;
        }

        // The level spawns during its first frame.
        EngineLoop.RunFrames(3);
        List<string> spawns = SpawnReport.Describe();
        Console.WriteLine("scene " + name + " loaded" + (spawns.Count > 0 ? ", spawns:" : string.Empty));
        foreach (string spawn in spawns)
        {
            Console.WriteLine("  " + spawn);
        }
    }

    private static void Press(List<string> words)
    {
        List<KeyCode> keys = new List<KeyCode>();
        for (int i = 1; i < words.Count; i++)
        {
            KeyCode key;
            if (!Enum.TryParse(words[i], true, out key) || !Enum.IsDefined(typeof(KeyCode), key))
            {
                Console.WriteLine("error: no key named \"" + words[i] + "\"");
                return;
            }
            keys.Add(key);
        }

        if (keys.Count == 0)
        {
            Console.WriteLine("error: usage: press KEY...");
            return;
        }

        Input.PressForFrame(keys.ToArray());
        EngineLoop.RunFrame();
    }

    private static void Click(string target)
    {
        GameObject go = Find(target);
        if (go == null)
        {
            return;
        }

        if (!EventSystem.Click(go))
        {
            Console.WriteLine("error: nothing handled the click on \"" + go.name + "\"");
        }
        EngineLoop.RunFrame();
    }

    private static void Type(List<string> words)
    {
        if (words.Count < 2)
        {
            Console.WriteLine("error: usage: type TARGET TEXT");
            return;
        }

        GameObject go = Find(words[1]);
        if (go == null)
        {
            return;
        }

        TMP_InputField field = go.GetComponentInChildren<TMP_InputField>() ?? go.GetComponentInParent<TMP_InputField>();
        if (field == null)
        {
            Console.WriteLine("error: \"" + go.name + "\" holds no input field");
            return;
        }

        string text = words.Count > 2 ? string.Join(" ", words.GetRange(2, words.Count - 2)) : string.Empty;
        string fieldName = field.name;
        if (!field.TypeText(text))
        {
            Console.WriteLine("error: the field \"" + fieldName + "\" does not take input");
        }
        else
        {
            // Read before the frame: the plug-in may rebuild the row, field and all.
            Console.WriteLine(fieldName + " field: \"" + field.text + "\"");
        }
        EngineLoop.RunFrame();
    }

    /// <summary>The first active object the target names (whole, else as PARENT/CHILD/...), or null after an error line.</summary>
    private static GameObject Find(string target)
    {
        target = target.Trim();
        if (target.Length == 0)
        {
            Console.WriteLine("error: no target given");
            return null;
        }

        List<Transform> roots = ActiveRoots();
        GameObject found = FindPath(roots, new[] { target }, 0);
        if (found == null && target.IndexOf('/') > 0)
        {
            found = FindPath(roots, target.Split('/'), 0);
        }

        if (found == null)
        {
            Console.WriteLine("error: no active object named \"" + target + "\"");
        }
        return found;
    }

    private static GameObject FindPath(List<Transform> scope, string[] parts, int index)
    {
        List<Transform> matches = new List<Transform>();
        foreach (Transform t in scope)
        {
            CollectMatches(t, parts[index].Trim(), matches);
        }

        foreach (Transform match in matches)
        {
            if (index == parts.Length - 1)
            {
                return match.gameObject;
            }

            GameObject found = FindPath(ActiveChildren(match), parts, index + 1);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private static void CollectMatches(Transform t, string target, List<Transform> matches)
    {
        if (!t.gameObject.activeInHierarchy)
        {
            return;
        }

        if (Same(t.name, target) || Same(LabelOf(t), target))
        {
            matches.Add(t);
        }
        foreach (Transform child in ActiveChildren(t))
        {
            CollectMatches(child, target, matches);
        }
    }

    /// <summary>The object's own label text, else that of its first active direct child that is a label.</summary>
    private static string LabelOf(Transform t)
    {
        TMP_Text own = t.GetComponent<TMP_Text>();
        if (own != null)
        {
            return own.text;
        }

        Transform child = FirstLabelChild(t);
        return child != null ? child.GetComponent<TMP_Text>().text : null;
    }

    private static Transform FirstLabelChild(Transform t)
    {
        foreach (Transform child in ActiveChildren(t))
        {
            if (child.GetComponent<TMP_Text>() != null && child.GetComponent<Selectable>() == null)
            {
                return child;
            }
        }
        return null;
    }

    private static bool Same(string text, string target)
    {
        return text != null && string.Equals(_richTags.Replace(text, string.Empty).Trim(), target, StringComparison.OrdinalIgnoreCase);
    }

    private static List<Transform> ActiveRoots()
    {
        List<Transform> roots = new List<Transform>();
        foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (t.parent == null && t.gameObject.activeInHierarchy)
            {
                roots.Add(t);
            }
        }
        return roots;
    }

    private static List<Transform> ActiveChildren(Transform t)
    {
        List<Transform> children = new List<Transform>();
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            if (child != null && child.gameObject.activeInHierarchy)
            {
                children.Add(child);
            }
        }
        return children;
    }

    private sealed class Node
    {
        public string Text;
        public bool IsContainer;
        public List<Node> Kids = new List<Node>();
    }

    private static void Show()
    {
        foreach (Transform root in ActiveRoots())
        {
            if (root.GetComponentInChildren<Canvas>() == null && root.GetComponentInChildren<Graphic>() == null
                && root.GetComponentInChildren<Selectable>() == null)
            {
                continue;
            }

            Node node = new Node { Text = Describe(root) ?? root.name, IsContainer = Describe(root) == null };
            node.Kids = CollectChildren(root);
            Print(node, 0);
        }

        GUIManager gui = GUIManager.instance;
        Character player = Character.localCharacter;
        StringBuilder status = new StringBuilder("status: blocking input=");
        status.Append(gui != null ? gui.windowBlockingInput.ToString() : "(no GUIManager)");
        status.Append(", can do input=").Append(player != null ? player.CanDoInput().ToString() : "(no player)");
        if (player != null && player.data != null)
        {
            Vector2 look = player.data.lookValues;
            status.Append(", look=(").Append(look.x.ToString("0.##", CultureInfo.InvariantCulture)).Append(", ")
                .Append(look.y.ToString("0.##", CultureInfo.InvariantCulture)).Append(')');
        }
        status.Append(", cursor=").Append(Cursor.lockState).Append(Cursor.visible ? " visible" : " hidden");
        Console.WriteLine(status.ToString());
    }

    private static List<Node> CollectChildren(Transform t)
    {
        List<Node> nodes = new List<Node>();
        Transform merged = t.GetComponent<Button>() != null || t.GetComponent<Toggle>() != null ? FirstLabelChild(t) : null;
        foreach (Transform child in ActiveChildren(t))
        {
            if (child == merged)
            {
                continue;
            }

            string text = Describe(child);
            List<Node> kids = child.GetComponent<TMP_InputField>() != null ? new List<Node>() : CollectChildren(child);
            bool directWidget = false;
            foreach (Transform grandChild in ActiveChildren(child))
            {
                directWidget |= Describe(grandChild) != null;
            }

            if (text != null || directWidget)
            {
                nodes.Add(new Node { Text = text ?? child.name, IsContainer = text == null, Kids = kids });
            }
            else
            {
                nodes.AddRange(kids);
            }
        }
        return nodes;
    }

    /// <summary>One line for a button, toggle, input field or non-empty label; null for anything else.</summary>
    private static string Describe(Transform t)
    {
        Selectable selectable = t.GetComponent<Selectable>();
        string disabled = selectable != null && !selectable.interactable ? " (disabled)" : string.Empty;
        TMP_InputField field = t.GetComponent<TMP_InputField>();
        if (field != null)
        {
            TMP_Text placeholder = field.placeholder as TMP_Text;
            string shown = field.text.Length == 0 && placeholder != null ? "(" + Clean(placeholder.text) + ")" : "\"" + Clean(field.text) + "\"";
            return t.name + " field: " + shown + disabled;
        }

        Transform label = FirstLabelChild(t);
        string labelText = label != null ? " \"" + Clean(label.GetComponent<TMP_Text>().text) + "\"" : string.Empty;
        Toggle toggle = t.GetComponent<Toggle>();
        if (toggle != null)
        {
            return t.name + (toggle.isOn ? " [x]" : " [ ]") + labelText + disabled;
        }

        if (t.GetComponent<Button>() != null)
        {
            return t.name + " button" + labelText + disabled;
        }

        TMP_Text text = t.GetComponent<TMP_Text>();
        return text != null && Clean(text.text).Length > 0 ? t.name + " \"" + Clean(text.text) + "\"" : null;
    }

    private static void Print(Node node, int depth)
    {
        string indent = new string(' ', depth * 2);
        if (node.Kids.Count > 0 && node.Kids.Count <= 5 && node.Kids.TrueForAll(k => k.Kids.Count == 0))
        {
            List<string> parts = node.Kids.ConvertAll(k => k.Text);
            string inline = indent + node.Text + ": " + string.Join(" | ", parts);
            if (inline.Length <= 130)
            {
                Console.WriteLine(inline);
                return;
            }
        }

        Console.WriteLine(indent + node.Text + (node.IsContainer && node.Kids.Count > 0 ? ":" : string.Empty));
        foreach (Node kid in node.Kids)
        {
            Print(kid, depth + 1);
        }
    }

    private static string Clean(string text)
    {
        string clean = _richTags.Replace(text ?? string.Empty, string.Empty).Replace("\r", string.Empty).Replace('\n', ' ').Trim();
        return clean.Length > MaxText ? clean.Substring(0, MaxText - 3) + "..." : clean;
    }

    /// <summary>Splits on white space; double quotes group words (and may be empty).</summary>
    private static List<string> Tokenize(string line)
    {
        List<string> words = new List<string>();
        StringBuilder word = new StringBuilder();
        bool quoted = false;
        bool started = false;
        foreach (char c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
                started = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (started)
                {
                    words.Add(word.ToString());
                }
                word.Clear();
                started = false;
            }
            else
            {
                word.Append(c);
                started = true;
            }
        }

        if (started)
        {
            words.Add(word.ToString());
        }
        return words;
    }
}
