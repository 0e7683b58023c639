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

/// <summary>
/// Main does what the game and plug-in loader would: it sets a game root, copies the built plug-in
/// into the plug-in folder and hands that assembly to the chainloader, whereas BepInEx scans that
/// folder itself. It then loads the airport scene and runs frames itself, taking input as line
/// commands from standard input rather than from a player. Each line is tokenized, dispatched by
/// Run and followed by at least one frame. A failing command prints an error and the loop goes on.
/// Click and type targets are found by name, label text or PARENT/CHILD path, and show prints the
/// visible widgets as a tree plus a status line.
/// </summary>
public static class Program
{
    private const string ProcessName = "PEAK.exe";
    private const string PluginFile = "PEAKNatureItems.dll";
    private const int MaxText = 100;

    private static readonly Regex _richTags = new Regex("<[^>]+>");
    private static bool _quit;

    /// <summary>A command that can't be carried out; the loop prints its message as an error.</summary>
    private sealed class CommandError : Exception
    {
        public CommandError(string message) : base(message)
        {
        }
    }

    /// <summary>One line of the show listing and the lines below it.</summary>
    private sealed class Node
    {
        public string Text;
        public bool IsContainer;
        public List<Node> Kids = new List<Node>();
    }

    public static int Main(string[] args)
    {
        Paths.SetGameRoot(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "game"));
        GameSetup.Install();
        Chainloader.ProcessName = ProcessName;
        string source = Path.Combine(AppContext.BaseDirectory, "plugin", PluginFile);
        string target = Path.Combine(Paths.PluginPath, PluginFile);
        if (!File.Exists(source))
        {
            Console.WriteLine("error: the built plug-in is missing: " + source);
            return 1;
        }

        File.Copy(source, target, true);
        Chainloader.LoadPlugins(Assembly.LoadFrom(target));
        SceneManager.LoadScene(GameSetup.AirportScene);
        EngineLoop.RunFrames(2);

        string line;
        while (!_quit && (line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                continue;
            Console.WriteLine("> " + line);
            int frame = Time.frameCount;
            try
            {
                Run(Tokenize(line));
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine("error: " + (inner is CommandError ? string.Empty : inner.GetType().Name + ": ") + inner.Message);
            }

            // Every command is followed by at least one frame.
            if (!_quit && Time.frameCount == frame)
                EngineLoop.RunFrame();
        }

        if (!_quit)
            EngineLoop.Quit();
        return 0;
    }

    private static void Run(List<string> words)
    {
        string rest = string.Join(" ", words.GetRange(1, words.Count - 1));
        float dx, dy;
        int count;
        switch (words[0].ToLowerInvariant())
        {
            case "scene":
                LoadScene(rest);
                break;
            case "press":
                Press(words);
                break;
            case "click":
                GameObject go = Find(rest);
                if (!EventSystem.Click(go))
                    throw new CommandError("nothing handled the click on \"" + go.name + "\"");
                break;
            case "type":
                Type(words);
                break;
            case "pause":
                if (GUIManager.instance == null)
                    throw new CommandError("the scene has no GUIManager");
                GUIManager.instance.OpenPauseMenu();
                break;
            case "mouse":
                if (words.Count != 3 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                    || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out dy))
                    throw new CommandError("usage: mouse DX DY");
                Input.MoveMouseForFrame(dx, dy);
                break;
            case "show":
                Show();
                break;
            case "frames":
                if (words.Count != 2 || !int.TryParse(words[1], out count) || count < 0)
                    throw new CommandError("usage: frames N");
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
                throw new CommandError("unknown command \"" + words[0] + "\" (try help)");
        }
    }

    private static void LoadScene(string name)
    {
        foreach (string known in new[] { GameSetup.AirportScene, GameSetup.LevelScene })
        {
            if (string.Equals(name, known, StringComparison.OrdinalIgnoreCase))
                name = known;
        }

        SceneManager.LoadScene(name);
        if (SceneManager.GetActiveScene().name != name)
            throw new CommandError("no scene named \"" + name + "\"");

        // The level spawns during its first frame.
        EngineLoop.RunFrames(3);
        List<string> spawns = SpawnReport.Describe();
        Console.WriteLine("scene " + name + " loaded" + (spawns.Count > 0 ? ", spawns:" : string.Empty));
        foreach (string spawn in spawns)
            Console.WriteLine("  " + spawn);
    }

    private static void Press(List<string> words)
    {
        List<KeyCode> keys = new List<KeyCode>();
        foreach (string word in words.GetRange(1, words.Count - 1))
        {
            KeyCode key;
            if (!Enum.TryParse(word, true, out key) || !Enum.IsDefined(typeof(KeyCode), key))
                throw new CommandError("no key named \"" + word + "\"");
            keys.Add(key);
        }

        if (keys.Count == 0)
            throw new CommandError("usage: press KEY...");
        Input.PressForFrame(keys.ToArray());
    }

    private static void Type(List<string> words)
    {
        if (words.Count < 2)
            throw new CommandError("usage: type TARGET TEXT");
        GameObject go = Find(words[1]);
        TMP_InputField field = go.GetComponentInChildren<TMP_InputField>() ?? go.GetComponentInParent<TMP_InputField>();
        if (field == null)
            throw new CommandError("\"" + go.name + "\" holds no input field");
        string fieldName = field.name;
        if (!field.TypeText(string.Join(" ", words.GetRange(2, words.Count - 2))))
            throw new CommandError("the field \"" + fieldName + "\" does not take input");

        // Read before the frame: the plug-in may rebuild the row, field and all.
        Console.WriteLine(fieldName + " field: \"" + field.text + "\"");
    }

    /// <summary>The first active object the target names: as a whole, else as PARENT/CHILD/...</summary>
    private static GameObject Find(string target)
    {
        target = target.Trim();
        if (target.Length == 0)
            throw new CommandError("no target given");
        List<Transform> roots = ActiveRoots();
        GameObject found = FindPath(roots, new[] { target }, 0);
        if (found == null && target.IndexOf('/') > 0)
            found = FindPath(roots, target.Split('/'), 0);
        if (found == null)
            throw new CommandError("no active object named \"" + target + "\"");
        return found;
    }

    /// <summary>Depth-first from each scope object; a PARENT part tries every match until its CHILD is found.</summary>
    private static GameObject FindPath(List<Transform> scope, string[] parts, int index)
    {
        List<Transform> matches = new List<Transform>();
        foreach (Transform t in scope)
            CollectMatches(t, parts[index].Trim(), matches);
        foreach (Transform match in matches)
        {
            GameObject found = index == parts.Length - 1 ? match.gameObject : FindPath(ActiveChildren(match), parts, index + 1);
            if (found != null)
                return found;
        }
        return null;
    }

    private static void CollectMatches(Transform t, string target, List<Transform> matches)
    {
        if (Same(t.name, target) || Same(LabelOf(t), target))
            matches.Add(t);
        foreach (Transform child in ActiveChildren(t))
            CollectMatches(child, target, matches);
    }

    /// <summary>The object's own label text, else that of its first active direct child that is a label.</summary>
    private static string LabelOf(Transform t)
    {
        TMP_Text own = t.GetComponent<TMP_Text>();
        Transform child = own == null ? FirstLabelChild(t) : null;
        return own != null ? own.text : child != null ? child.GetComponent<TMP_Text>().text : null;
    }

    private static Transform FirstLabelChild(Transform t)
    {
        foreach (Transform child in ActiveChildren(t))
        {
            if (child.GetComponent<TMP_Text>() != null && child.GetComponent<Selectable>() == null)
                return child;
        }
        return null;
    }

    private static bool Same(string text, string target)
    {
        return text != null && string.Equals(_richTags.Replace(text, string.Empty).Trim(), target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Active root objects in creation order.</summary>
    private static List<Transform> ActiveRoots()
    {
        List<Transform> roots = new List<Transform>();
        foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (t.parent == null && t.gameObject.activeInHierarchy)
                roots.Add(t);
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
                children.Add(child);
        }
        return children;
    }

    private static void Show()
    {
        foreach (Transform root in ActiveRoots())
        {
            if (root.GetComponentInChildren<Canvas>() == null && root.GetComponentInChildren<Graphic>() == null
                && root.GetComponentInChildren<Selectable>() == null)
                continue;
            string text = Describe(root);
            Print(new Node { Text = text ?? root.name, IsContainer = text == null, Kids = CollectChildren(root) }, 0);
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

    /// <summary>
    /// Widgets below t. A button's or toggle's label goes on its line, a field's insides are not
    /// listed, and a plain object shows up (as a container) only when a direct child is a widget.
    /// </summary>
    private static List<Node> CollectChildren(Transform t)
    {
        List<Node> nodes = new List<Node>();
        Transform merged = t.GetComponent<Button>() != null || t.GetComponent<Toggle>() != null ? FirstLabelChild(t) : null;
        foreach (Transform child in ActiveChildren(t))
        {
            if (child == merged)
                continue;
            string text = Describe(child);
            List<Node> kids = child.GetComponent<TMP_InputField>() != null ? new List<Node>() : CollectChildren(child);
            if (text != null || ActiveChildren(child).Exists(c => Describe(c) != null))
                nodes.Add(new Node { Text = text ?? child.name, IsContainer = text == null, Kids = kids });
            else
                nodes.AddRange(kids);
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
            bool hint = field.text.Length == 0 && placeholder != null;
            return t.name + " field: " + (hint ? "(" + Clean(placeholder.text) + ")" : "\"" + Clean(field.text) + "\"") + disabled;
        }

        Transform label = FirstLabelChild(t);
        string labelText = label != null ? " \"" + Clean(label.GetComponent<TMP_Text>().text) + "\"" : string.Empty;
        Toggle toggle = t.GetComponent<Toggle>();
        if (toggle != null)
            return t.name + (toggle.isOn ? " [x]" : " [ ]") + labelText + disabled;
        if (t.GetComponent<Button>() != null)
            return t.name + " button" + labelText + disabled;
        TMP_Text text = t.GetComponent<TMP_Text>();
        return text != null && Clean(text.text).Length > 0 ? t.name + " \"" + Clean(text.text) + "\"" : null;
    }

    /// <summary>Prints a node, two spaces per depth; a few leaf kids go on the node's own line.</summary>
    private static void Print(Node node, int depth)
    {
        string indent = new string(' ', depth * 2);
        if (node.Kids.Count > 0 && node.Kids.Count <= 5 && node.Kids.TrueForAll(k => k.Kids.Count == 0))
        {
            string inline = indent + node.Text + ": " + string.Join(" | ", node.Kids.ConvertAll(k => k.Text));
            if (inline.Length <= 130)
            {
                Console.WriteLine(inline);
                return;
            }
        }

        Console.WriteLine(indent + node.Text + (node.IsContainer && node.Kids.Count > 0 ? ":" : string.Empty));
        foreach (Node kid in node.Kids)
            Print(kid, depth + 1);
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
                    words.Add(word.ToString());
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
            words.Add(word.ToString());
        return words;
    }
}
