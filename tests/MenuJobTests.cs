// Jobs 3-8 and 23: opening and closing the menu, the pause-menu button, the settings toggles, the
// hotkey rebind, the input block, the search fields and the rebuild after a scene change.
using System.IO;
using PEAKNatureItems;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("Game")]
public sealed class MenuJobTests
{
    private readonly GameFixture _game;

    public MenuJobTests(GameFixture game)
    {
        _game = game;
        // Every test starts from the reset state. The menu is closed, the hotkey is LeftControl
        // plus N and the pause-menu button is shown.
        _game.Reset();
    }

    [Fact]
    public void HotkeyTogglesTheMenuAndEscStepsBackOnePageAtATime()
    {
        // N alone does nothing because Reset set LeftControl as the modifier.
        _game.Press(KeyCode.N);
        Assert.False(NatureMenu.IsOpen);
        _game.Press(KeyCode.LeftControl, KeyCode.N);
        Assert.NotNull(_game.Find("PEAK Nature Items"));
        // RightControl also counts as the control modifier, so this press closes the menu.
        _game.Press(KeyCode.RightControl, KeyCode.N);
        Assert.Null(_game.Find("PEAK Nature Items"));

        // Esc steps back one page at a time. The pool page goes to the list, whose search field
        // shows, and the prop picker goes to the props page. Then the props page goes to the list,
        // and the list closes the menu.
        _game.OpenPool("Thicket");
        _game.Press(KeyCode.Escape);
        Assert.NotNull(_game.Find("Search spawns..."));
        _game.Click("Scene props");
        _game.Click("Flare");
        _game.Press(KeyCode.Escape);
        Assert.NotNull(_game.Find("Reset props"));
        _game.Press(KeyCode.Escape);
        Assert.NotNull(_game.Find("Search spawns..."));
        _game.Press(KeyCode.Escape);
        Assert.False(NatureMenu.IsOpen);
        Assert.Null(_game.Find("PEAK Nature Items"));
    }

    [Fact]
    public void PauseMenuButtonOpensTheMenuAndHidesWhenItsSettingIsOff()
    {
        GUIManager.instance.OpenPauseMenu();
        _game.Frames(1);
        _game.Click("Nature Items");
        Assert.True(NatureMenu.IsOpen);

        // Reset turned the setting on, so this click turns the button off.
        _game.Click("Show Nature Items on the pause menu");
        _game.Click("Close");
        // The pause menu is closed and reopened so its buttons are built again without ours.
        GUIManager.instance.ClosePauseMenu();
        GUIManager.instance.OpenPauseMenu();
        _game.Frames(1);
        Assert.NotNull(_game.Find("Resume"));
        Assert.Null(_game.Find("Nature Items"));
    }

    [Fact]
    public void SettingsTogglesAreSavedToTheCfg()
    {
        _game.OpenMenu();
        // Each toggle writes the cfg at once. No close or save step is needed before reading the
        // file.
        _game.Click("Toggle_Debug_logs__writes__PNI__lines_to_BepInEx_LogOutput_log_");
        Assert.Contains("DebugLogs = true", File.ReadAllText(_game.CfgPath));
        _game.Click("Show Nature Items on the pause menu");
        Assert.Contains("ShowPauseMenuButton = false", File.ReadAllText(_game.CfgPath));
    }

    [Fact]
    public void HotkeyIsReboundFromTheMenuAndEscCancelsAKeyCapture()
    {
        _game.OpenMenu();
        // The modifier dropdown shows its current value, Left Ctrl, so it is addressed by that
        // label under HotkeyRow.
        _game.Pick("HotkeyRow/Left Ctrl", "None");
        // Clicking the key button starts a key capture. The button object stays named Btn_N after
        // its label changes, which is why later checks use that name.
        _game.Click("HotkeyRow/N");
        Assert.Equal("Press a key...", _game.Text("HotkeyRow/Btn_N"));
        // The captured key is bound and consumed, so the menu stays open. With the modifier set to
        // None, K alone is now the hotkey.
        _game.Press(KeyCode.K);
        Assert.True(NatureMenu.IsOpen);
        Assert.Equal("K", _game.Text("HotkeyRow/Btn_N"));
        string cfg = File.ReadAllText(_game.CfgPath);
        Assert.Contains("MenuKey = K", cfg);
        Assert.Contains("MenuModifier = None", cfg);

        _game.Click("HotkeyRow/K");
        // Esc during a capture cancels only the capture. It neither closes the menu nor steps
        // back, and the binding stays K.
        _game.Press(KeyCode.Escape);
        Assert.True(NatureMenu.IsOpen);
        Assert.Equal("K", _game.Text("HotkeyRow/Btn_N"));

        _game.Click("Close");
        // The old combination no longer opens the menu.
        _game.Press(KeyCode.LeftControl, KeyCode.N);
        Assert.False(NatureMenu.IsOpen);
        _game.Press(KeyCode.K);
        Assert.True(NatureMenu.IsOpen);
    }

    [Fact]
    public void GameInputCameraAndCursorAreBlockedWhileTheMenuIsOpen()
    {
        Character player = Character.localCharacter;
        _game.OpenMenu();
        // The look values are recorded before the mouse moves. While the menu is open they must
        // not change.
        Vector2 look = player.data.lookValues;
        Input.MoveMouseForFrame(5f, 3f);
        _game.Frames(1);
        Assert.True(GUIManager.instance.windowBlockingInput);
        Assert.False(player.CanDoInput());
        Assert.Equal(look, player.data.lookValues);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);

        _game.Press(KeyCode.LeftControl, KeyCode.N);
        Input.MoveMouseForFrame(5f, 3f);
        _game.Frames(1);
        Assert.False(GUIManager.instance.windowBlockingInput);
        Assert.True(player.CanDoInput());
        // Once the menu is closed, the look moves by exactly the mouse delta of (5, 3) and the
        // cursor is locked again.
        Assert.Equal(look + new Vector2(5f, 3f), player.data.lookValues);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
    }

    [Fact]
    public void SearchFieldsFilterPoolsItemsPropsAndThePicker()
    {
        _game.OpenMenu();
        // The search is case-insensitive and matches part of a name, so "mea" keeps Meadow and
        // hides Thicket.
        _game.Type("Search spawns...", "mea");
        Assert.NotNull(_game.Find("Meadow"));
        Assert.Null(_game.Find("Thicket"));

        _game.Click("Meadow");
        _game.Type("Search items...", "stone");
        Assert.NotNull(_game.Find("Smooth Stone"));
        Assert.NotNull(_game.Find("Banded Stone"));
        Assert.Null(_game.Find("Shelf Shroom"));

        _game.Click("Back");
        _game.Click("Scene props");
        _game.Type("Search props...", "shell");
        Assert.NotNull(_game.Find("Shell Big"));
        Assert.Null(_game.Find("Flare"));

        _game.Click("Shell Big");
        // The search on the picker page hides the "Original" option as well as items that don't
        // match.
        _game.Type("Search items...", "comp");
        Assert.NotNull(_game.Find("Compass"));
        Assert.Null(_game.Find("Lantern"));
        Assert.Null(_game.Find("Original"));
    }

    [Fact]
    public void SceneChangeClosesTheMenuAndTheNextOpenBuildsItAgain()
    {
        _game.OpenMenu();
        _game.Type("Search spawns...", "mea");
        _game.Click("Meadow");
        // The old panel is kept to check that the scene change destroyed it.
        GameObject oldPanel = _game.Find("PNI_NatureMenu/Panel");

        SceneManager.LoadScene("Airport");
        _game.Frames(1);
        Assert.False(NatureMenu.IsOpen);
        Assert.True(Character.localCharacter.CanDoInput());
        // This compares with == rather than Assert.Null, because a destroyed Unity object equals
        // null only through Unity's overloaded operator.
        Assert.True(oldPanel == null);

        // The rebuilt list page starts with an empty search and every pool listed.
        _game.OpenMenu();
        // The "mea" search typed before the scene change does not carry over. Grotto being
        // clickable shows the full pool list is back.
        Assert.Equal(string.Empty, _game.Text("ListPage/Search"));
        _game.Click("Grotto");
        Assert.Equal("Grotto", _game.Text("DetailTitle"));
    }
}
