// Stand-in for the game's UI and player input (GUIManager, pause menu page, cursor handler, local
// character, localized labels), written for this project.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public PauseMenuMainPage pauseMenuMainPage;
    public bool windowBlockingInput;
    public bool windowShowingCursor;
    private bool _otherWindowOpen;

    public bool IsPauseMenuOpen => pauseMenuMainPage != null && pauseMenuMainPage.gameObject.activeSelf;

    public void OpenPauseMenu()
    {
        if (pauseMenuMainPage != null)
        {
            pauseMenuMainPage.gameObject.SetActive(true);
        }

        UpdateWindowStatus();
    }

    public void ClosePauseMenu()
    {
        if (pauseMenuMainPage != null)
        {
            pauseMenuMainPage.gameObject.SetActive(false);
        }

        UpdateWindowStatus();
    }

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdateWindowStatus();
    }

    /// <summary>Recomputes the input and cursor flags from the game's own windows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindowStatus()
    {
        bool open = IsPauseMenuOpen;
        windowBlockingInput = open;
        windowShowingCursor = open;
    }

    /// <summary>
    /// Escape opens or closes the pause menu, unless another window blocked input last frame:
    /// that window takes the key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        bool otherWindow = _otherWindowOpen;
        _otherWindowOpen = windowBlockingInput && !IsPauseMenuOpen;
        if (!Input.GetKeyDown(KeyCode.Escape) || otherWindow)
        {
            return;
        }

        if (IsPauseMenuOpen)
        {
            ClosePauseMenu();
        }
        else
        {
            OpenPauseMenu();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class PauseMenuMainPage : MonoBehaviour
{
    public Button m_resumeButton;
    public Button m_settingsButton;
    public Button m_quitButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_resumeButton.onClick.AddListener(OnResume);
        m_settingsButton.onClick.AddListener(OnSettings);
        m_quitButton.onClick.AddListener(OnQuit);
    }

    /// <summary>Each opening makes the page's buttons usable again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        foreach (Button button in new[] { m_resumeButton, m_settingsButton, m_quitButton })
        {
            button.interactable = true;
        }
    }

    private void OnResume()
    {
        gameObject.SetActive(false);
    }

    private void OnSettings()
    {
        Debug.Log("Settings requested from the pause menu.");
    }

    private void OnQuit()
    {
        OnResume();
        SceneManager.LoadScene("Airport");
    }
}

/// <summary>Locks the cursor every frame unless a window wants it.</summary>
public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool show = GUIManager.instance != null && GUIManager.instance.windowShowingCursor;
        Cursor.lockState = show ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = show;
    }
}

public class CharacterData
{
    public Vector2 lookValues;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public CharacterData data = new CharacterData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoInput()
    {
        return GUIManager.instance == null || !GUIManager.instance.windowBlockingInput;
    }

    private void Awake()
    {
        localCharacter = this;
    }

    /// <summary>The mouse turns the look direction while input is allowed.</summary>
    private void Update()
    {
        if (CanDoInput())
        {
            data.lookValues += new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        }
    }

    private void OnDestroy()
    {
        if (localCharacter == this)
        {
            localCharacter = null;
        }
    }
}

/// <summary>Writes the text of a localisation key into the TextMeshProUGUI on its object.</summary>
public class LocalizedText : MonoBehaviour
{
    private static readonly Dictionary<string, string> _english = new Dictionary<string, string>
    {
        { "RESUME", "Resume" },
        { "SETTINGS", "Settings" },
        { "QUIT", "Quit" }
    };

    public string index;

    public static string GetText(string key)
    {
        string text;
        return key != null && _english.TryGetValue(key, out text) ? text : key;
    }

    private void OnEnable()
    {
        TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
        if (label != null && !string.IsNullOrEmpty(index))
        {
            label.text = GetText(index);
        }
    }
}
