/*
 * Runs an in-game overlay editor for item spawn settings: a home list of spawn pools, a detail
 * page of items with checkboxes and weights for one pool, a list of scene props, and an item
 * picker for one prop. One hidden instance is created and kept across scene loads. Toggle calls
 * Open, which builds the UI on first use, shows the home list and blocks game input; CloseInternal
 * saves the default preset and hides the menu. Edits go straight into LootStore or PresetStore,
 * and the affected rows are then rebuilt from the store. Harmony postfixes keep GUIManager,
 * character input and the cursor deferring to the menu while it is open, poll the hotkey, and add
 * a button to the pause menu.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PEAKNatureItems
{
    /// <summary>
    /// Large in game editor: a page listing the spawn pools, then a detail page with
    /// every item, its weight, and whether it is enabled.
    /// </summary>
    internal sealed class NatureMenu : MonoBehaviour
    {
        /// <summary>
        /// Sort order passed to the overlay canvas. Unity draws screen-space overlay canvases with
        /// a higher sort order over those with a lower one.
        /// </summary>
        private const int SortOrder = 32010;

        /// <summary>
        /// Help text for the home page. ShowListPage and ResetEverything put it back, because the
        /// other pages, the hotkey editor and the preset actions all write their own text into the
        /// same _help label.
        /// </summary>
        private const string HomeHelp = "Pick a world spawn. Vanilla items start checked. " +
            "Weight is relative — 100 and 100 is 50/50. Items per roll fills empty attach points first. " +
            "Scene props (conches, flares, capybara berries) are on their own page. " +
            "Select all, deselect all, and reset are on each spawn. Reset all restores every pool and every scene prop. " +
            "Only the host rolls new spawns. Closing the menu keeps your last settings as the default preset.";

        /// <summary>
        /// The one live menu. EnsureCreated sets it and DestroyInstance clears it. Every static
        /// entry point reads it and returns early or recreates it when it is null.
        /// </summary>
        private static NatureMenu _instance;
        /// <summary>
        /// One flag per Harmony patch. Each patch logs only its first exception, because the
        /// patched methods run over and over and would otherwise repeat the same error in the log.
        /// </summary>
        private static bool _loggedInput;
        private static bool _loggedWindow;
        private static bool _loggedCursor;
        private static bool _loggedHotkey;

        private Canvas _canvas;
        /// <summary>
        /// Root of the UI. The list, detail, props and picker pages are sibling children of this
        /// panel, and the Show methods keep just one of them active at a time.
        /// </summary>
        private RectTransform _panel;
        private GameObject _listPage;
        private GameObject _detailPage;
        private GameObject _propsPage;
        private GameObject _pickerPage;
        private TextMeshProUGUI _help;
        private TextMeshProUGUI _detailTitle;
        private TextMeshProUGUI _pickerTitle;
        private TextMeshProUGUI _detailMeta;
        private TMP_InputField _multiplierField;
        private ChoiceDropdown _spawnChanceMode;
        private TMP_InputField _spawnChanceField;
        private ChoiceDropdown _copyRollDrop;
        private TMP_InputField _copyChanceField;
        private ChoiceDropdown _eachCopyDrop;
        private TMP_InputField _propCopiesField;
        private ChoiceDropdown _propModeDrop;
        private Toggle _debugToggle;
        private Toggle _pauseButtonToggle;
        private ChoiceDropdown _hotkeyModDropdown;
        private Button _hotkeyKeyButton;
        private TextMeshProUGUI _hotkeyKeyLabel;
        private int _listenHotkey; // 0 idle, 1 capturing the base key
        /// <summary>
        /// Frame in which the last key capture ended. It starts at -1, and Time.frameCount is never
        /// negative, so IsListeningForHotkey cannot match it before the first capture finishes.
        /// </summary>
        private int _listenEndFrame = -1;
        private TMP_InputField _listSearch;
        private TMP_InputField _detailSearch;
        private TMP_InputField _propsSearch;
        private TMP_InputField _pickerSearch;
        private TMP_InputField _presetNameField;
        private TextMeshProUGUI _presetDropLabel;
        private GameObject _presetListGo;
        private RectTransform _presetListContent;
        /// <summary>
        /// Name of the preset last saved or loaded, or empty when none is chosen.
        /// DeleteSelectedPreset falls back to the typed name when this is empty.
        /// </summary>
        private string _selectedPreset = string.Empty;
        private RectTransform _listContent;
        private RectTransform _detailContent;
        private RectTransform _propsContent;
        private RectTransform _pickerContent;
        /// <summary>
        /// Prefab name of the scene prop whose picker is open. It is empty on every other page, and
        /// each picker handler returns early when it is empty, so stray callbacks cannot write to
        /// the store.
        /// </summary>
        private string _pickingPrefab = string.Empty;
        /// <summary>
        /// Rows currently shown on the home and detail pages. The filters and FindLootRow read
        /// these lists. The capacities are only starting sizes and set no limit.
        /// </summary>
        private readonly List<PoolRow> _poolRows = new List<PoolRow>(24);
        private readonly List<LootItemRow> _lootRows = new List<LootItemRow>(256);
        /// <summary>
        /// The menu's own open flag. IsOpen also requires the object to be active in the hierarchy,
        /// so the object Open deactivates after a failed build counts as closed.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Set at the start of Build so later opens reuse the existing UI. TearDownUi clears it so
        /// the next Open builds again.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Pool shown on the detail page. It is null on the home, props and picker pages, and
        /// Update's Escape handling uses HasValue to tell whether the detail page is up.
        /// </summary>
        private SpawnPool? _selectedPool;
        /// <summary>
        /// Search text per page, kept so that rebuilt rows get the current search applied again.
        /// </summary>
        private string _listFilter = string.Empty;
        private string _detailFilter = string.Empty;
        private string _propsFilter = string.Empty;
        private string _pickerFilter = string.Empty;
        /// <summary>
        /// Look values of the local character, captured when the menu opens. LateUpdate writes them
        /// back every frame while the menu is open, so the character's look values stay fixed while
        /// the cursor moves over the menu.
        /// </summary>
        private Vector2 _frozenLookValues;
        private bool _hasFrozenLook;
        /// <summary>
        /// Parallel to HotkeyModValues: label i goes with value i. Keep both arrays the same length
        /// and order.
        /// </summary>
        private static readonly string[] HotkeyModLabels = { "None", "Left Ctrl", "Right Ctrl", "Left Alt",
            "Right Alt", "Left Shift", "Right Shift" };
        /// <summary>
        /// Modifier values are KeyCode integers, with 0 (KeyCode.None) for no modifier.
        /// OnHotkeyModifierPicked casts the chosen value straight back to KeyCode.
        /// </summary>
        private static readonly int[] HotkeyModValues = { 0, (int)KeyCode.LeftControl, (int)KeyCode.RightControl,
            (int)KeyCode.LeftAlt, (int)KeyCode.RightAlt, (int)KeyCode.LeftShift, (int)KeyCode.RightShift };

        /// <summary>
        /// Read by the Harmony patches to decide whether to override game input, cursor and window
        /// flags.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._visible && _instance.gameObject.activeInHierarchy;

        /// <summary>
        /// True while the hotkey editor is waiting for a key and for the rest of the frame that ends
        /// the capture, so the trigger can stand down and the captured key does not toggle the menu.
        /// </summary>
        public static bool IsListeningForHotkey => _instance != null
            && (_instance._listenHotkey != 0 || _instance._listenEndFrame == Time.frameCount);

        /// <summary>
        /// Creates the menu once. The host object is hidden at once, so Update and LateUpdate do
        /// not run until Open activates it.
        /// </summary>
        public static void EnsureCreated()
        {
            if (_instance != null)
                return;

            var host = new GameObject("PNI_NatureMenu");
            // Kept across scene loads. OnAfterSceneLoad tears down only the UI children and leaves
            // this host alive.
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<NatureMenu>();
            host.SetActive(false);
        }

        /// <summary>
        /// Frame of the last Toggle. A second call in the same frame is ignored. For example, if
        /// both the hotkey postfix and the pause-menu button call Toggle in one frame, the menu
        /// opens once instead of opening and closing again.
        /// </summary>
        private static int _toggleFrame = -1;

        public static void Toggle()
        {
            if (Time.frameCount == _toggleFrame)
                return;

            _toggleFrame = Time.frameCount;

            EnsureCreated();

            if (_instance == null)
                return;

            // Open only when the flag is set and the object is really active. If _visible is still
            // true on an inactive object, Toggle calls Open, which sets everything up again,
            // instead of trying to close.
            var reallyOpen = _instance._visible
                && _instance.gameObject != null
                && _instance.gameObject.activeInHierarchy;

            if (reallyOpen)
                _instance.CloseInternal();
            else
                _instance.Open();
        }

        /// <summary>Called after every scene load. Drops UI from the previous run without touching user data.</summary>
        public static void OnAfterSceneLoad()
        {
            // Shared dropdown and button-donor state is reset before any early return, so it is
            // cleared even on the first load, when no menu exists yet.
            ChoiceDropdown.CloseOpen();
            NatureUi.InvalidateButtonDonor();

            if (_instance == null)
            {
                // On the first load there is no UI to tear down, so the hidden menu is only
                // created.
                EnsureCreated();
                return;
            }

            // Each step has its own empty catch, so a failure while closing cannot stop the input
            // release and teardown that follow.
            try
            {
                if (_instance._visible)
                    _instance.CloseInternal();
            }
            catch
            {
            }

            // Runs whether or not the menu was visible, so the GUIManager flags are never left set
            // across a scene change.
            ReleaseMenuBlock();

            try
            {
                _instance.TearDownUi();
            }
            catch
            {
            }

            // Set again after teardown, because CloseInternal may have thrown before clearing
            // them.
            _instance._visible = false;
            _instance._hasFrozenLook = false;
            _instance._selectedPool = null;
        }

        /// <summary>
        /// Destroys the menu object entirely. A later EnsureCreated or Toggle makes a fresh one.
        /// </summary>
        public static void DestroyInstance()
        {
            var old = _instance;
            // The static is cleared before Destroy, so code that runs while the object is being
            // destroyed already sees no menu.
            _instance = null;
            if (old == null)
                return;

            try
            {
                if (old.gameObject != null)
                    Destroy(old.gameObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes only the UI that exists. Pool rows are rebuilt whenever the UI is built, prop
        /// rows only while the props page is showing, and loot rows only while a pool's detail page
        /// is open.
        /// </summary>
        public static void OnCatalogReady()
        {
            if (_instance == null || !_instance._built)
                return;

            _instance.RebuildPoolRows();

            if (_instance._propsPage != null && _instance._propsPage.activeSelf)
                _instance.RebuildPropRows();

            if (_instance._visible && _instance._selectedPool.HasValue)
                _instance.RebuildLootRows();
        }

        /// <summary>
        /// Order matters here. The object is activated and the store defaults ensured first, then
        /// the UI is built and the home page shown, and only after that are the look values frozen
        /// and input blocked. A failed build therefore returns before any input block is applied.
        /// </summary>
        private void Open()
        {
            _visible = true;
            gameObject.SetActive(true);

            try
            {
                // A failure to load defaults is only logged. The menu still opens and shows
                // whatever the store returns.
                LootStore.TryEnsureDefaults();
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Menu open failed to read loot: {ex.Message}");
            }

            try
            {
                Build();
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Menu build failed: {ex.Message}");
                // On a failed build the menu goes back to closed so IsOpen stays false and input
                // is not blocked behind a broken panel. The half-built UI goes too, so the next
                // open builds it again.
                TearDownUi();
                _visible = false;
                gameObject.SetActive(false);
                return;
            }

            // The menu reopens on the home list with no pool selected, whichever page was showing
            // when it closed.
            ShowListPage();

            // Captured here so LateUpdate can hold the look values from the moment the menu
            // appears.
            CaptureFrozenLook();
            ApplyMenuInputBlock(true);
            // The cursor is unlocked for the opening frame. Patch_CursorHandler then keeps it that
            // way each frame while the menu is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Reverse of Open. The built UI is kept, so the next Open skips Build and only switches
        /// pages.
        /// </summary>
        private void CloseInternal()
        {
            _visible = false;
            // Ends any key capture still running, so it does not resume on the next open.
            _listenHotkey = 0;
            // Text fields give up focus before the object is hidden, so none of them keeps
            // keyboard focus.
            DeactivateSearches();
            ChoiceDropdown.CloseOpen();
            ApplyMenuInputBlock(false);
            _hasFrozenLook = false;
            // Closing writes the current settings as the default preset. A failing save is
            // swallowed so the menu still closes.
            try
            {
                PresetStore.SaveDefault();
            }
            catch
            {
            }

            // Deactivating last stops Update and LateUpdate, which also ends the look freeze.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Drops every reference to UI objects and then destroys all children. The Show, Refresh
        /// and Rebuild methods test these fields for null, so clearing them makes those methods
        /// skip their work until Build runs again.
        /// </summary>
        private void TearDownUi()
        {
            _built = false;
            _listPage = null;
            _detailPage = null;
            _propsPage = null;
            _pickerPage = null;
            _help = null;
            _detailTitle = null;
            _pickerTitle = null;
            _detailMeta = null;
            _multiplierField = null;
            _spawnChanceMode = null;
            _spawnChanceField = null;
            _copyRollDrop = null;
            _copyChanceField = null;
            _eachCopyDrop = null;
            _propCopiesField = null;
            _propModeDrop = null;
            _debugToggle = null;
            _pauseButtonToggle = null;
            _hotkeyModDropdown = null;
            _hotkeyKeyButton = null;
            _hotkeyKeyLabel = null;
            _listSearch = null;
            _detailSearch = null;
            _propsSearch = null;
            _pickerSearch = null;
            _presetNameField = null;
            _presetDropLabel = null;
            _presetListGo = null;
            _presetListContent = null;
            _listContent = null;
            _detailContent = null;
            _propsContent = null;
            _pickerContent = null;
            _pickingPrefab = string.Empty;
            // The new search fields start empty, so the filters they applied go with the old ones.
            _listFilter = _detailFilter = _propsFilter = _pickerFilter = string.Empty;
            // The row lists are cleared because their objects are destroyed just below.
            _poolRows.Clear();
            _lootRows.Clear();

            // Destroy takes effect at the end of the frame, so the objects stay in the hierarchy
            // until then even though nothing refers to them any more.
            for (var i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
        }

        /// <summary>
        /// Builds the canvas, the panel with its title and help label, and then the four pages.
        /// Every page except the home list hides itself at the end of its builder.
        /// </summary>
        private void Build()
        {
            // Build runs once per UI lifetime. If it throws part way, Open calls TearDownUi, which
            // clears _built so the next attempt starts over.
            if (_built)
                return;
            _built = true;

            // The canvas is created on the menu's own object with the SortOrder above.
            _canvas = NatureUi.CreateOverlayCanvas(gameObject, SortOrder);

            _panel = NatureUi.CreatePanel(transform, "Panel", new Vector2(820f, 960f), NatureUi.PanelColor);
            NatureUi.AddVerticalLayout(_panel.gameObject, 6f, new RectOffset(20, 20, 16, 16));

            var titleBar = new GameObject("TitleBar", typeof(RectTransform));
            titleBar.transform.SetParent(_panel, false);
            NatureUi.MakeNonCollapsing(titleBar, 36f, flexible: 0f);

            var title = NatureUi.CreateLabel(titleBar.transform, "Title", "PEAK Nature Items", 26f, FontStyles.Normal, TextAlignmentOptions.Center);
            NatureUi.Stretch(title.rectTransform);
            NatureUi.MakeDraggable(titleBar, _panel);

            _help = NatureUi.CreateLabel(_panel, "Help", HomeHelp, 15f, FontStyles.Normal, TextAlignmentOptions.Center);
            _help.color = NatureUi.CreamDim;
            NatureUi.MakeNonCollapsing(_help.gameObject, 148f, flexible: 0f);
            _help.enableWordWrapping = true;

            // The pages are created in this order as children of the panel, under the help label.
            BuildListPage();
            BuildDetailPage();
            BuildPropsPage();
            BuildPickerPage();
        }

        /// <summary>
        /// Builds the home page from top to bottom: the debug and pause-menu toggles, the hotkey
        /// row, the search field, the preset section, the scrolling pool list, and a footer with
        /// the props, reset-all and close buttons.
        /// </summary>
        private void BuildListPage()
        {
            _listPage = new GameObject("ListPage", typeof(RectTransform));
            _listPage.transform.SetParent(_panel, false);
            var pageLayout = _listPage.AddComponent<LayoutElement>();
            pageLayout.flexibleHeight = 1f;
            pageLayout.minHeight = 520f;
            NatureUi.AddVerticalLayout(_listPage, 8f, new RectOffset(0, 0, 0, 0));

            // Both toggles start from the plugin's current settings and report changes straight
            // back through their handlers.
            _debugToggle = NatureUi.CreateToggle(
                _listPage.transform,
                "Debug logs (writes [PNI] lines to BepInEx/LogOutput.log)",
                Plugin.IsDebug,
                OnDebugToggled,
                30f);
            NatureUi.MakeNonCollapsing(_debugToggle.gameObject, 32f, flexible: 0f);

            _pauseButtonToggle = NatureUi.CreateToggle(
                _listPage.transform,
                "Show Nature Items on the pause menu",
                Plugin.GetShowPauseMenuButton(),
                OnPauseButtonToggled,
                30f);
            NatureUi.MakeNonCollapsing(_pauseButtonToggle.gameObject, 32f, flexible: 0f);

            BuildHotkeyRow(_listPage.transform);

            // Typing in this field filters the pool rows through FilterPools.
            _listSearch = NatureUi.CreateSearchField(_listPage.transform, "Search spawns...", FilterPools);
            BuildPresetSection(_listPage.transform);

            // The scroll view takes the spare height of the page.
            var scroll = NatureUi.CreateScrollView(_listPage.transform, out _listContent);
            scroll.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            NatureUi.AddVerticalLayout(_listContent.gameObject, 4f, new RectOffset(4, 4, 4, 4));

            // With preferred-size vertical fitting, the content's height follows its rows, which
            // lets the scroll view scroll when the list is taller than the view.
            var fitter = _listContent.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var footer = new GameObject("Footer", typeof(RectTransform));
            footer.transform.SetParent(_listPage.transform, false);
            NatureUi.MakeNonCollapsing(footer, 44f, flexible: 0f);
            var footerLayout = NatureUi.AddHorizontalLayout(footer, 10f);
            footerLayout.childAlignment = TextAnchor.MiddleCenter;

            NatureUi.CreateButton(footer.transform, "Scene props", ShowPropsPage, new Vector2(170f, 40f));
            NatureUi.CreateButton(footer.transform, "Reset all", ResetEverything, new Vector2(150f, 40f));
            NatureUi.CreateButton(footer.transform, "Close", CloseInternal, new Vector2(140f, 40f));
            // Needs _listContent from above. Without it RebuildPoolRows returns after clearing.
            RebuildPoolRows();
        }

        /// <summary>
        /// Builds a row to save under a typed name, a row whose wide button opens and closes the
        /// list of saved presets, and a collapsible list. The list starts hidden with zero layout
        /// heights so it takes no room.
        /// </summary>
        private void BuildPresetSection(Transform parent)
        {
            var header = NatureUi.CreateLabel(parent, "PresetHdr", "Presets", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            header.color = NatureUi.CreamDim;
            NatureUi.MakeNonCollapsing(header.gameObject, 20f, flexible: 0f);

            var saveRow = new GameObject("PresetSave", typeof(RectTransform));
            saveRow.transform.SetParent(parent, false);
            NatureUi.MakeNonCollapsing(saveRow, 38f, flexible: 0f);
            var saveHl = NatureUi.AddHorizontalLayout(saveRow, 8f);
            saveHl.childAlignment = TextAnchor.MiddleLeft;
            _presetNameField = NatureUi.CreateTextField(saveRow.transform, "Preset name", 280f, 36f);
            NatureUi.CreateButton(saveRow.transform, "Save preset", SaveCurrentPreset, new Vector2(150f, 36f));

            var loadRow = new GameObject("PresetLoad", typeof(RectTransform));
            loadRow.transform.SetParent(parent, false);
            NatureUi.MakeNonCollapsing(loadRow, 38f, flexible: 0f);
            var loadHl = NatureUi.AddHorizontalLayout(loadRow, 8f);
            loadHl.childAlignment = TextAnchor.MiddleLeft;
            // Together with flexibleWidth on the load button, the load button takes the spare
            // width of the row.
            loadHl.childForceExpandWidth = true;
            var drop = NatureUi.CreateButton(loadRow.transform, "Load a preset...", TogglePresetList, new Vector2(360f, 36f));
            var dropLayout = drop.GetComponent<LayoutElement>();
            if (dropLayout != null)
                dropLayout.flexibleWidth = 1f;
            // The label inside the load button is reused to show the chosen preset's name.
            _presetDropLabel = drop.GetComponentInChildren<TextMeshProUGUI>(true);
            NatureUi.CreateButton(loadRow.transform, "Delete", DeleteSelectedPreset, new Vector2(110f, 36f));

            // The layout heights here are 0. TogglePresetList sets them to 160 when it shows the
            // list and back to 0 when it hides it.
            var listGo = new GameObject("PresetList", typeof(RectTransform));
            listGo.transform.SetParent(parent, false);
            var listLayout = listGo.AddComponent<LayoutElement>();
            listLayout.minHeight = 0f;
            listLayout.preferredHeight = 0f;
            listLayout.flexibleHeight = 0f;
            _presetListGo = listGo;

            var presetScroll = NatureUi.CreateScrollView(listGo.transform, out _presetListContent);
            NatureUi.Stretch(presetScroll.GetComponent<RectTransform>());
            NatureUi.AddVerticalLayout(_presetListContent.gameObject, 3f, new RectOffset(4, 4, 4, 4));
            var fitter = _presetListContent.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The list stays hidden until the load button is pressed.
            _presetListGo.SetActive(false);
            RebuildPresetList();
        }

        /// <summary>
        /// Builds the detail page for one pool. The initial texts and dropdown choices set here are
        /// overwritten by ShowDetailPage and RefreshRollControls each time a pool is opened.
        /// </summary>
        private void BuildDetailPage()
        {
            _detailPage = new GameObject("DetailPage", typeof(RectTransform));
            _detailPage.transform.SetParent(_panel, false);
            var pageLayout = _detailPage.AddComponent<LayoutElement>();
            pageLayout.flexibleHeight = 1f;
            pageLayout.minHeight = 520f;
            NatureUi.AddVerticalLayout(_detailPage, 6f, new RectOffset(0, 0, 0, 0));

            _detailTitle = NatureUi.CreateLabel(_detailPage.transform, "DetailTitle", "Spawn", 22f, FontStyles.Normal, TextAlignmentOptions.Center);
            NatureUi.MakeNonCollapsing(_detailTitle.gameObject, 32f, flexible: 0f);

            _detailMeta = NatureUi.CreateLabel(_detailPage.transform, "DetailMeta", string.Empty, 15f, FontStyles.Normal, TextAlignmentOptions.Center);
            _detailMeta.color = NatureUi.CreamDim;
            NatureUi.MakeNonCollapsing(_detailMeta.gameObject, 40f, flexible: 0f);
            _detailMeta.enableWordWrapping = true;

            // The field's text is only written without notification, so filling it in does not
            // call OnMultiplierEdited.
            _multiplierField = NatureUi.CreateLabeledNumber(
                _detailPage.transform,
                "Items per roll (1-8)",
                "1",
                OnMultiplierEdited);

            var spawnRow = new GameObject("ChanceRow", typeof(RectTransform));
            spawnRow.transform.SetParent(_detailPage.transform, false);
            NatureUi.MakeNonCollapsing(spawnRow, 40f, flexible: 0f);
            var spawnHl = NatureUi.AddHorizontalLayout(spawnRow, 8f);
            spawnHl.childAlignment = TextAnchor.MiddleLeft;
            var spawnLbl = NatureUi.CreateLabel(spawnRow.transform, "ChanceLbl", "Spawn chance", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            var spawnLblLayout = spawnLbl.gameObject.AddComponent<LayoutElement>();
            spawnLblLayout.minWidth = 130f; spawnLblLayout.preferredWidth = 130f; spawnLblLayout.flexibleWidth = 0f;
            // Values 0 and 1 mean vanilla and custom. OnSpawnChanceMode and OnSpawnChanceEdited
            // test for 1.
            _spawnChanceMode = NatureUi.CreateChoiceDropdown(
                spawnRow.transform, new[] { "Vanilla", "Custom %" }, new[] { 0, 1 }, 0, OnSpawnChanceMode, 150f);
            _spawnChanceField = NatureUi.CreateNumberField(
                spawnRow.transform, "100", OnSpawnChanceEdited, 72f, 34f);

            var copyRow = new GameObject("CopyRow", typeof(RectTransform));
            copyRow.transform.SetParent(_detailPage.transform, false);
            NatureUi.MakeNonCollapsing(copyRow, 40f, flexible: 0f);
            var copyHl = NatureUi.AddHorizontalLayout(copyRow, 8f);
            copyHl.childAlignment = TextAnchor.MiddleLeft;
            var copyLbl = NatureUi.CreateLabel(copyRow.transform, "CopyLbl", "Copy roll", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            var copyLblLayout = copyLbl.gameObject.AddComponent<LayoutElement>();
            copyLblLayout.minWidth = 130f; copyLblLayout.preferredWidth = 130f; copyLblLayout.flexibleWidth = 0f;
            // The third choice has no number of its own. RefreshRollControls makes the copy chance
            // field editable only while the mode is Custom.
            _copyRollDrop = NatureUi.CreateChoiceDropdown(
                copyRow.transform,
                new[] { "Vanilla", "Custom %", "Every attach point" },
                new[] { (int)CopyRollMode.Vanilla, (int)CopyRollMode.Custom, (int)CopyRollMode.EverySpot },
                0,
                OnCopyRollPicked,
                200f);
            _copyChanceField = NatureUi.CreateNumberField(
                copyRow.transform, "100", OnCopyChanceEdited, 72f, 34f);

            var eachRow = new GameObject("EachRow", typeof(RectTransform));
            eachRow.transform.SetParent(_detailPage.transform, false);
            NatureUi.MakeNonCollapsing(eachRow, 40f, flexible: 0f);
            var eachHl = NatureUi.AddHorizontalLayout(eachRow, 8f);
            eachHl.childAlignment = TextAnchor.MiddleLeft;
            var eachLbl = NatureUi.CreateLabel(eachRow.transform, "EachLbl", "Each copy", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            var eachLblLayout = eachLbl.gameObject.AddComponent<LayoutElement>();
            eachLblLayout.minWidth = 130f; eachLblLayout.preferredWidth = 130f; eachLblLayout.flexibleWidth = 0f;
            // The values are CopyVariety integers. OnEachCopyPicked maps them back and treats any
            // other value as Same.
            _eachCopyDrop = NatureUi.CreateChoiceDropdown(
                eachRow.transform, new[] { "Same item", "Mix", "New item" },
                new[] { (int)CopyVariety.Same, (int)CopyVariety.Mix, (int)CopyVariety.NewItem }, 0,
                OnEachCopyPicked, 200f);

            var weightHint = NatureUi.CreateLabel(
                _detailPage.transform,
                "WeightHint",
                "Weight is relative, not a percent. 100 and 100 is 50/50. Checked items include custom items from other mods.",
                14f,
                FontStyles.Normal,
                TextAlignmentOptions.Center);
            weightHint.color = NatureUi.CreamDim;
            NatureUi.MakeNonCollapsing(weightHint.gameObject, 36f, flexible: 0f);
            weightHint.enableWordWrapping = true;

            // Filters the loot rows in place through FilterLoot.
            _detailSearch = NatureUi.CreateSearchField(_detailPage.transform, "Search items...", FilterLoot);

            // The first child of _detailContent is the column header from RebuildLootRows. The
            // item rows follow it.
            var scroll = NatureUi.CreateScrollView(_detailPage.transform, out _detailContent);
            scroll.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            NatureUi.AddVerticalLayout(_detailContent.gameObject, 4f, new RectOffset(4, 4, 4, 4));

            var fitter = _detailContent.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Two rows of bulk actions, each of which goes through BeginBulkLootAction.
            var actions = new GameObject("Actions", typeof(RectTransform));
            actions.transform.SetParent(_detailPage.transform, false);
            NatureUi.MakeNonCollapsing(actions, 88f, flexible: 0f);
            NatureUi.AddVerticalLayout(actions, 6f, new RectOffset(0, 0, 0, 0));

            var actionTop = new GameObject("ActionTop", typeof(RectTransform));
            actionTop.transform.SetParent(actions.transform, false);
            NatureUi.MakeNonCollapsing(actionTop, 40f, flexible: 0f);
            var actionTopLayout = NatureUi.AddHorizontalLayout(actionTop, 8f);
            actionTopLayout.childAlignment = TextAnchor.MiddleCenter;
            NatureUi.CreateButton(actionTop.transform, "Select all", SelectAllItems, new Vector2(150f, 36f));
            NatureUi.CreateButton(actionTop.transform, "Deselect all", ClearSelected, new Vector2(160f, 36f));
            NatureUi.CreateButton(actionTop.transform, "Equal chances", SetCheckedTo100, new Vector2(170f, 36f));

            var actionBottom = new GameObject("ActionBottom", typeof(RectTransform));
            actionBottom.transform.SetParent(actions.transform, false);
            NatureUi.MakeNonCollapsing(actionBottom, 40f, flexible: 0f);
            var actionBottomLayout = NatureUi.AddHorizontalLayout(actionBottom, 8f);
            actionBottomLayout.childAlignment = TextAnchor.MiddleCenter;
            NatureUi.CreateButton(actionBottom.transform, "Reset", ResetSelected, new Vector2(140f, 36f));

            var back = new GameObject("BackRow", typeof(RectTransform));
            back.transform.SetParent(_detailPage.transform, false);
            NatureUi.MakeNonCollapsing(back, 44f, flexible: 0f);
            var backLayout = NatureUi.AddHorizontalLayout(back, 8f);
            backLayout.childAlignment = TextAnchor.MiddleCenter;
            NatureUi.CreateButton(back.transform, "Back", ShowListPage, new Vector2(140f, 40f));

            // Hidden until OpenDetail shows it.
            _detailPage.SetActive(false);
        }

        /// <summary>
        /// Replaces all pool rows with one clickable row per NatureCatalog entry, showing its name
        /// and a summary from PoolMeta. The current search is applied again and fonts are applied
        /// to the new labels after a forced canvas update.
        /// </summary>
        private void RebuildPoolRows()
        {
            // Destroy is deferred, so the old rows linger until the end of the frame. Clearing
            // _poolRows right after means the filter only sees the new rows.
            for (var i = 0; i < _poolRows.Count; i++)
            {
                if (_poolRows[i] != null)
                    Destroy(_poolRows[i].gameObject);
            }

            _poolRows.Clear();

            // With no list content the old rows are gone and nothing is built.
            if (_listContent == null)
                return;

            var pools = NatureCatalog.All;
            for (var i = 0; i < pools.Count; i++)
            {
                var entry = pools[i];
                // Declared inside the loop, so each click listener captures its own pool and not
                // the last one in the list.
                var pool = entry.Pool;

                // The object name carries the pool's enum name. The search matches the display
                // label instead.
                var go = new GameObject($"Pool_{entry.EnumName}", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                go.transform.SetParent(_listContent, false);

                NatureUi.MakeNonCollapsing(go, 44f, flexible: 0f);

                var image = go.GetComponent<Image>();
                image.sprite = NatureUi.WhiteSprite();
                image.color = NatureUi.ButtonColor;

                var button = go.GetComponent<Button>();
                button.targetGraphic = image;
                var colors = button.colors;
                colors.normalColor = NatureUi.ButtonColor;
                colors.highlightedColor = NatureUi.ButtonHover;
                colors.pressedColor = NatureUi.AccentOn;
                colors.selectedColor = NatureUi.ButtonHover;
                button.colors = colors;
                // Clicking a row selects that pool and switches to its detail page.
                button.onClick.AddListener(() => OpenDetail(pool));

                var rowLayout = NatureUi.AddHorizontalLayout(go, 10f);
                rowLayout.padding = new RectOffset(12, 12, 4, 4);
                rowLayout.childForceExpandWidth = true;
                rowLayout.childAlignment = TextAnchor.MiddleLeft;

                var label = NatureUi.CreateLabel(go.transform, "Name", entry.DisplayName, 18f, FontStyles.Normal, TextAlignmentOptions.Left);
                var nameLayout = label.gameObject.AddComponent<LayoutElement>();
                nameLayout.flexibleWidth = 1f;
                nameLayout.minWidth = 160f;

                var meta = NatureUi.CreateLabel(go.transform, "Meta", PoolMeta(pool), 15f, FontStyles.Normal, TextAlignmentOptions.Right);
                // Edited pools get the edited color so changes stand out on the home list.
                meta.color = LootStore.IsEdited(pool) ? NatureUi.EditedColor : NatureUi.CreamDim;
                var metaLayout = meta.gameObject.AddComponent<LayoutElement>();
                metaLayout.preferredWidth = 280f;
                metaLayout.minWidth = 180f;
                metaLayout.flexibleWidth = 0f;

                var row = go.AddComponent<PoolRow>();
                row.Pool = pool;
                row.NameLabel = label;
                row.MetaLabel = meta;
                _poolRows.Add(row);
            }

            // Applies the last search to the new rows before fonts and layout are settled.
            FilterPools(_listFilter);
            Canvas.ForceUpdateCanvases();
            NatureUi.ApplyAllFonts(_listContent);
        }

        /// <summary>
        /// Builds the summary for a pool row from the store. For example, an edited pool with 5
        /// items, multiplier 3, custom spawn chance 40, copy roll Custom at 60 and variety Mix
        /// gives "edited  ·  5  ·  x3  ·  40%  ·  copies 60%  ·  mix". A vanilla pool with 12 items
        /// and no other changes gives "vanilla  ·  12".
        /// </summary>
        private static string PoolMeta(SpawnPool pool)
        {
            var enabled = LootStore.GetEffectiveItems(pool).Count;
            var state = LootStore.IsEdited(pool) ? "edited" : "vanilla";
            var multiplier = LootStore.GetMultiplier(pool);

            var meta = $"{state}  ·  {enabled}";
            // A multiplier of 1 is left out of the summary.
            if (multiplier > 1)
                meta += $"  ·  x{multiplier}";
            if (LootStore.TryGetSpawnChance(pool, out var chance))
                meta += $"  ·  {chance}%";

            // Vanilla copy roll adds nothing. Custom shows its percent and EverySpot shows
            // "spots".
            switch (LootStore.GetCopyRoll(pool))
            {
                case CopyRollMode.Custom:
                    meta += $"  ·  copies {LootStore.GetCopyChance(pool)}%";
                    break;
                case CopyRollMode.EverySpot:
                    meta += "  ·  spots";
                    break;
            }

            // Same adds nothing. Only Mix and NewItem are named.
            switch (LootStore.GetCopyVariety(pool))
            {
                case CopyVariety.Mix:
                    meta += "  ·  mix";
                    break;
                case CopyVariety.NewItem:
                    meta += "  ·  new item";
                    break;
            }

            return meta;
        }

        /// <summary>
        /// Rebuilds the item rows for the selected pool: one row per catalog item, plus rows for
        /// any stored entries the catalog lacks. Enabled items sort first, then by name. Rows are
        /// placed after the header, and then the meta text, filter and fonts are applied.
        /// </summary>
        private void RebuildLootRows()
        {
            // DestroyImmediate is used here, unlike in the other rebuilds, so old rows are gone
            // before the new sibling indices are set. Deferred Destroy would leave the old
            // children counted among the siblings.
            for (var i = 0; i < _lootRows.Count; i++)
            {
                if (_lootRows[i] != null)
                    DestroyImmediate(_lootRows[i].gameObject);
            }
            _lootRows.Clear();

            if (_detailContent == null || !_selectedPool.HasValue)
                return;

            // Clears whatever else is left under the content, including the old header, before a
            // new header is created.
            for (var i = _detailContent.childCount - 1; i >= 0; i--)
                DestroyImmediate(_detailContent.GetChild(i).gameObject);

            // The header is created first, so it sits at sibling index 0.
            CreateLootHeader(_detailContent);

            var pool = _selectedPool.Value;
            // Stored entries by item id. If an id appears twice, the later entry wins.
            var effective = new Dictionary<ushort, LootEntry>();
            var entries = LootStore.GetEffectiveItems(pool);
            for (var i = 0; i < entries.Count; i++)
                effective[entries[i].Id] = entries[i];

            // The catalog pass adds one row per item id. The seen set drops duplicate ids and null
            // catalog entries.
            var rows = new List<LootItemRow>(ItemCatalog.Count);
            var seen = new HashSet<ushort>();

            var catalog = ItemCatalog.Items;
            for (var i = 0; i < catalog.Count; i++)
            {
                var item = catalog[i];
                if (item == null || !seen.Add(item.Id))
                    continue;
                rows.Add(CreateLootRow(pool, item.Id, effective));
            }

            // Stored entries whose ids were not in the catalog still get rows, so no stored item
            // is left without a row on the page.
            for (var i = 0; i < entries.Count; i++)
            {
                var itemId = entries[i].Id;
                if (!seen.Add(itemId))
                    continue;
                rows.Add(CreateLootRow(pool, itemId, effective));
            }

            // Enabled rows come first, then rows by name, ignoring case. For example, an enabled
            // "Moss" sorts above a disabled "Apple", and two enabled rows sort alphabetically.
            rows.Sort((a, b) =>
            {
                if (a.Enabled != b.Enabled)
                    return a.Enabled ? -1 : 1;
                var nameA = a.NameLabel != null ? a.NameLabel.text : ItemCatalog.GetName(a.ItemId);
                var nameB = b.NameLabel != null ? b.NameLabel.text : ItemCatalog.GetName(b.ItemId);
                return string.Compare(nameA, nameB, StringComparison.OrdinalIgnoreCase);
            });

            // Index i + 1 keeps the header at index 0 above the sorted rows.
            for (var i = 0; i < rows.Count; i++)
                rows[i].transform.SetSiblingIndex(i + 1);

            _lootRows.AddRange(rows);

            // The meta line is refreshed together with the rows because the checked count may have
            // changed.
            RefreshDetailMeta();
            FilterLoot(_detailFilter);
            Canvas.ForceUpdateCanvases();
            NatureUi.ApplyAllFonts(_detailContent);
        }

        private static void CreateLootHeader(Transform parent)
        {
            var go = new GameObject("LootHeader", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            NatureUi.MakeNonCollapsing(go, 24f, flexible: 0f);

            var layout = NatureUi.AddHorizontalLayout(go, 8f);
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.padding = new RectOffset(2, 2, 0, 0);

            var checkSpace = new GameObject("CheckSpace", typeof(RectTransform));
            checkSpace.transform.SetParent(go.transform, false);
            var checkLayout = checkSpace.AddComponent<LayoutElement>();
            checkLayout.minWidth = 26f;
            checkLayout.preferredWidth = 26f;
            checkLayout.flexibleWidth = 0f;

            var itemLabel = NatureUi.CreateLabel(go.transform, "ItemHdr", "Item", 14f, FontStyles.Normal, TextAlignmentOptions.Left);
            itemLabel.color = NatureUi.CreamDim;
            var itemLayout = itemLabel.gameObject.AddComponent<LayoutElement>();
            itemLayout.flexibleWidth = 1f;
            itemLayout.minWidth = 180f;

            var chanceLabel = NatureUi.CreateLabel(go.transform, "ChanceHdr", "Chance", 14f, FontStyles.Normal, TextAlignmentOptions.Right);
            chanceLabel.color = NatureUi.CreamDim;
            var chanceLayout = chanceLabel.gameObject.AddComponent<LayoutElement>();
            chanceLayout.preferredWidth = 70f;
            chanceLayout.minWidth = 70f;
            chanceLayout.flexibleWidth = 0f;

            var weightLabel = NatureUi.CreateLabel(go.transform, "WeightHdr", "Weight", 14f, FontStyles.Normal, TextAlignmentOptions.Center);
            weightLabel.color = NatureUi.CreamDim;
            var weightHeaderLayout = weightLabel.gameObject.AddComponent<LayoutElement>();
            weightHeaderLayout.preferredWidth = 88f;
            weightHeaderLayout.minWidth = 88f;
            weightHeaderLayout.flexibleWidth = 0f;
        }

        /// <summary>
        /// Creates one item row: a checkbox, the name, the odds and a weight field. An item counts
        /// as enabled only when its stored weight is above 0. The weight field shows the stored
        /// weight when enabled, otherwise the pool's vanilla weight if there is one, otherwise
        /// nothing.
        /// </summary>
        private LootItemRow CreateLootRow(SpawnPool pool, ushort id, Dictionary<ushort, LootEntry> effective)
        {
            // An entry with weight 0 is shown as unchecked, the same as having no entry at all.
            var enabled = effective.TryGetValue(id, out var entry) && entry.Weight > 0;
            var custom = enabled && entry.IsCustom;

            // A vanilla weight shown on an unchecked row is what OnItemEnabled uses if the box is
            // ticked without typing a number.
            string weightLabel;
            if (enabled)
            {
                weightLabel = entry.Weight.ToString();
            }
            else if (LootStore.TryGetVanillaWeight(pool, id, out var vanillaWeight))
            {
                weightLabel = vanillaWeight.ToString();
            }
            else
            {
                weightLabel = string.Empty;
            }

            var go = new GameObject($"Loot_{id}", typeof(RectTransform));
            go.transform.SetParent(_detailContent, false);

            NatureUi.MakeNonCollapsing(go, 40f, flexible: 0f);

            var layout = NatureUi.AddHorizontalLayout(go, 8f);
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childForceExpandWidth = false;

            // The checkbox callback captures the item id and goes through OnItemEnabled, which
            // rebuilds every row.
            var toggle = NatureUi.CreateCheckBox(go.transform, enabled, on => OnItemEnabled(id, on));

            var itemName = ItemCatalog.GetName(id);

            var name = NatureUi.CreateLabel(go.transform, "Name", itemName, 17f, FontStyles.Normal, TextAlignmentOptions.Left);
            name.color = !enabled ? NatureUi.CreamDim : (custom ? NatureUi.EditedColor : NatureUi.Cream);
            var nameLayout = name.gameObject.AddComponent<LayoutElement>();
            nameLayout.flexibleWidth = 1f;
            nameLayout.minWidth = 180f;

            // Odds are this weight as a share of the pool total, with at most one decimal. For
            // example, weight 100 with a total of 300 gives "33.3%". Unchecked rows, or a total of
            // 0, show "off".
            var total = LootStore.GetTotalWeight(pool);
            var odds = "off";
            if (enabled && total > 0)
                odds = (entry.Weight * 100f / total).ToString("0.#") + "%";

            var oddsLabel = NatureUi.CreateLabel(go.transform, "Odds", odds, 15f, FontStyles.Normal, TextAlignmentOptions.Right);
            oddsLabel.color = NatureUi.CreamDim;
            var oddsLayout = oddsLabel.gameObject.AddComponent<LayoutElement>();
            oddsLayout.preferredWidth = 70f;
            oddsLayout.minWidth = 70f;
            oddsLayout.flexibleWidth = 0f;

            // Committed weights go through OnWeightEdited, where 0 unchecks the item.
            var weight = NatureUi.CreateNumberField(
                go.transform,
                weightLabel,
                raw => OnWeightEdited(id, raw),
                88f);

            var row = go.AddComponent<LootItemRow>();
            row.ItemId = id;
            row.Enabled = enabled;
            row.EnabledToggle = toggle;
            row.WeightField = weight;
            row.NameLabel = name;
            row.OddsLabel = oddsLabel;
            return row;
        }

        /// <summary>
        /// The pool is set before ShowDetailPage, which reads it for the title, fields and rows.
        /// </summary>
        private void OpenDetail(SpawnPool pool)
        {
            _selectedPool = pool;
            ShowDetailPage();
        }

        /// <summary>
        /// Returns to the home page. It clears the pool and prop selection, ends text editing and
        /// any open dropdown, then shows only the list page and restores the home help text.
        /// </summary>
        private void ShowListPage()
        {
            _selectedPool = null;
            _pickingPrefab = string.Empty;
            DeactivateSearches();
            ChoiceDropdown.CloseOpen();

            if (_listPage != null)
                _listPage.SetActive(true);

            if (_detailPage != null)
                _detailPage.SetActive(false);

            if (_propsPage != null)
                _propsPage.SetActive(false);

            if (_pickerPage != null)
                _pickerPage.SetActive(false);

            if (_help != null)
                _help.text = HomeHelp;

            // Rebuilt on every return so that each row's summary reflects edits made on the detail
            // page.
            RebuildPoolRows();
            RebuildPresetList();
        }

        /// <summary>
        /// Shows the scene prop list and clears any pool or prop selection, so handlers for the
        /// other pages do nothing while it is showing.
        /// </summary>
        private void ShowPropsPage()
        {
            _selectedPool = null;
            _pickingPrefab = string.Empty;
            DeactivateSearches();
            ChoiceDropdown.CloseOpen();

            if (_listPage != null)
                _listPage.SetActive(false);

            if (_detailPage != null)
                _detailPage.SetActive(false);

            if (_pickerPage != null)
                _pickerPage.SetActive(false);

            if (_propsPage != null)
                _propsPage.SetActive(true);

            if (_help != null)
                _help.text = "Pick a scene prop. Same item keeps one drop. Mix rolls the weighted list for each copy. New item uses each ticked item once, then starts over. Reset props clears this page.";

            // The list is read fresh from LootStore each time the page is shown.
            RebuildPropRows();
        }

        /// <summary>
        /// Opens the item picker for one scene prop. The prop is stored first because the title,
        /// the copies field, the mode dropdown and the rows all read _pickingPrefab.
        /// </summary>
        private void ShowPicker(string prefab)
        {
            // A null prefab becomes empty, and the picker handlers then return early.
            _pickingPrefab = prefab ?? string.Empty;
            _pickerFilter = string.Empty;
            // Each prop opens with an empty search. The text is set without notification so
            // FilterPicker does not trigger an extra rebuild.
            if (_pickerSearch != null)
                _pickerSearch.SetTextWithoutNotify(string.Empty);

            if (_propsPage != null)
                _propsPage.SetActive(false);

            if (_pickerPage != null)
                _pickerPage.SetActive(true);

            if (_pickerTitle != null)
                _pickerTitle.text = string.IsNullOrEmpty(_pickingPrefab) ? "Scene prop" : _pickingPrefab;

            // The copies and mode controls show the stored values for this prop.
            if (_propCopiesField != null)
                _propCopiesField.SetTextWithoutNotify(LootStore.GetFixedMultiplier(_pickingPrefab).ToString());

            if (_propModeDrop != null)
                _propModeDrop.SetValue((int)LootStore.GetFixedMode(_pickingPrefab));

            if (_help != null)
                _help.text = "Same item repeats one drop for every copy. Mix rolls the weights again each copy, so the same item can repeat. New item uses each ticked item once, then starts the list over when more copies are still needed. Weight is relative: 100 and 100 is 50/50.";

            // The rows depend on the mode just shown, which decides whether the weight columns
            // appear.
            RebuildPickerRows();
        }

        /// <summary>
        /// Builds the scene prop page: a title, a search field, a scroll list filled by
        /// RebuildPropRows, and reset and back buttons.
        /// </summary>
        private void BuildPropsPage()
        {
            _propsPage = new GameObject("PropsPage", typeof(RectTransform));
            _propsPage.transform.SetParent(_panel, false);
            var pageLayout = _propsPage.AddComponent<LayoutElement>();
            pageLayout.flexibleHeight = 1f;
            pageLayout.minHeight = 520f;
            NatureUi.AddVerticalLayout(_propsPage, 8f, new RectOffset(0, 0, 0, 0));

            var title = NatureUi.CreateLabel(_propsPage.transform, "PropsTitle", "Scene props", 22f, FontStyles.Normal, TextAlignmentOptions.Center);
            NatureUi.MakeNonCollapsing(title.gameObject, 28f, flexible: 0f);

            _propsSearch = NatureUi.CreateSearchField(_propsPage.transform, "Search props...", FilterProps);

            var scroll = NatureUi.CreateScrollView(_propsPage.transform, out _propsContent);
            scroll.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            NatureUi.AddVerticalLayout(_propsContent.gameObject, 4f, new RectOffset(4, 4, 4, 4));
            var fitter = _propsContent.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var footer = new GameObject("PropsFooter", typeof(RectTransform));
            footer.transform.SetParent(_propsPage.transform, false);
            NatureUi.MakeNonCollapsing(footer, 44f, flexible: 0f);
            var footerLayout = NatureUi.AddHorizontalLayout(footer, 10f);
            footerLayout.childAlignment = TextAnchor.MiddleCenter;
            NatureUi.CreateButton(footer.transform, "Reset props", ResetProps, new Vector2(160f, 40f));
            NatureUi.CreateButton(footer.transform, "Back", ShowListPage, new Vector2(140f, 40f));
            _propsPage.SetActive(false);
        }

        /// <summary>
        /// Builds the picker page for one prop: a copies field, a mode dropdown, a search field,
        /// the item list, bulk action buttons and a back button to the props page.
        /// </summary>
        private void BuildPickerPage()
        {
            _pickerPage = new GameObject("PickerPage", typeof(RectTransform));
            _pickerPage.transform.SetParent(_panel, false);
            var pageLayout = _pickerPage.AddComponent<LayoutElement>();
            pageLayout.flexibleHeight = 1f;
            pageLayout.minHeight = 520f;
            NatureUi.AddVerticalLayout(_pickerPage, 8f, new RectOffset(0, 0, 0, 0));

            _pickerTitle = NatureUi.CreateLabel(_pickerPage.transform, "PickerTitle", "Scene prop", 22f, FontStyles.Normal, TextAlignmentOptions.Center);
            NatureUi.MakeNonCollapsing(_pickerTitle.gameObject, 28f, flexible: 0f);

            // OnPropCopiesEdited clamps the value and writes it back to this field.
            _propCopiesField = NatureUi.CreateLabeledNumber(
                _pickerPage.transform,
                "Copies (1-8)",
                "1",
                OnPropCopiesEdited);

            var modeRow = new GameObject("PropMode", typeof(RectTransform));
            modeRow.transform.SetParent(_pickerPage.transform, false);
            NatureUi.MakeNonCollapsing(modeRow, 40f, flexible: 0f);
            var modeHl = NatureUi.AddHorizontalLayout(modeRow, 8f);
            modeHl.childAlignment = TextAnchor.MiddleLeft;
            var modeLbl = NatureUi.CreateLabel(modeRow.transform, "ModeLbl", "Mode", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            var modeLblLayout = modeLbl.gameObject.AddComponent<LayoutElement>();
            modeLblLayout.minWidth = 130f; modeLblLayout.preferredWidth = 130f; modeLblLayout.flexibleWidth = 0f;
            modeLbl.color = NatureUi.CreamDim;
            // The values are CopyVariety integers, matching the detail page's Each copy dropdown.
            // OnPropModePicked maps them back.
            _propModeDrop = NatureUi.CreateChoiceDropdown(
                modeRow.transform, new[] { "Same item", "Mix", "New item" },
                new[] { (int)CopyVariety.Same, (int)CopyVariety.Mix, (int)CopyVariety.NewItem }, 0,
                OnPropModePicked, 200f);

            _pickerSearch = NatureUi.CreateSearchField(_pickerPage.transform, "Search items...", FilterPicker);

            var scroll = NatureUi.CreateScrollView(_pickerPage.transform, out _pickerContent);
            scroll.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            NatureUi.AddVerticalLayout(_pickerContent.gameObject, 3f, new RectOffset(4, 4, 4, 4));
            var fitter = _pickerContent.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var actions = new GameObject("PickerActions", typeof(RectTransform));
            actions.transform.SetParent(_pickerPage.transform, false);
            NatureUi.MakeNonCollapsing(actions, 88f, flexible: 0f);
            NatureUi.AddVerticalLayout(actions, 6f, new RectOffset(0, 0, 0, 0));

            var actionTop = new GameObject("ActionTop", typeof(RectTransform));
            actionTop.transform.SetParent(actions.transform, false);
            NatureUi.MakeNonCollapsing(actionTop, 40f, flexible: 0f);
            var actionTopLayout = NatureUi.AddHorizontalLayout(actionTop, 8f);
            actionTopLayout.childAlignment = TextAnchor.MiddleCenter;
            NatureUi.CreateButton(actionTop.transform, "Select all", SelectAllPropItems, new Vector2(150f, 36f));
            NatureUi.CreateButton(actionTop.transform, "Deselect all", ClearPropItems, new Vector2(160f, 36f));
            NatureUi.CreateButton(actionTop.transform, "Equal chances", EqualPropWeights, new Vector2(170f, 36f));

            var actionBottom = new GameObject("ActionBottom", typeof(RectTransform));
            actionBottom.transform.SetParent(actions.transform, false);
            NatureUi.MakeNonCollapsing(actionBottom, 40f, flexible: 0f);
            var actionBottomLayout = NatureUi.AddHorizontalLayout(actionBottom, 8f);
            actionBottomLayout.childAlignment = TextAnchor.MiddleCenter;
            NatureUi.CreateButton(actionBottom.transform, "Reset", ResetPickedProp, new Vector2(140f, 36f));

            var footer = new GameObject("PickerFooter", typeof(RectTransform));
            footer.transform.SetParent(_pickerPage.transform, false);
            NatureUi.MakeNonCollapsing(footer, 44f, flexible: 0f);
            var footerLayout = NatureUi.AddHorizontalLayout(footer, 10f);
            footerLayout.childAlignment = TextAnchor.MiddleCenter;
            NatureUi.CreateButton(footer.transform, "Back", ShowPropsPage, new Vector2(140f, 40f));
            _pickerPage.SetActive(false);
        }

        /// <summary>
        /// Rebuilds the scene prop list from LootStore, sorted by name ignoring case. Each row
        /// opens the picker for its prop.
        /// </summary>
        private void RebuildPropRows()
        {
            if (_propsContent == null)
                return;

            // Deferred Destroy is enough here because rows are only added after the old ones, with
            // no sibling indexing.
            for (var i = _propsContent.childCount - 1; i >= 0; i--)
                Destroy(_propsContent.GetChild(i).gameObject);

            // With no names, a single note row is shown and nothing else.
            var names = LootStore.FixedPrefabNames();
            if (names.Count == 0)
            {
                var empty = NatureUi.CreateLabel(
                    _propsContent, "PropsEmpty", "No scene props are listed yet.", 15f, FontStyles.Normal, TextAlignmentOptions.Left);
                empty.color = NatureUi.CreamDim;
                NatureUi.MakeNonCollapsing(empty.gameObject, 28f, flexible: 0f);
                return;
            }

            // Case-insensitive order, so names differing only in case sit together.
            names.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));

            for (var i = 0; i < names.Count; i++)
            {
                var prefab = names[i];
                var meta = PropMeta(prefab);

                // The object name carries both the prop name and its summary because FilterProps
                // matches object names. Searching "mix" therefore also finds props whose summary
                // says mix.
                var item = new GameObject($"Prop_{prefab} {meta}",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                item.transform.SetParent(_propsContent, false);
                NatureUi.MakeNonCollapsing(item, 44f, flexible: 0f);

                var image = item.GetComponent<Image>();
                image.sprite = NatureUi.WhiteSprite();
                image.color = NatureUi.ButtonColor;

                var button = item.GetComponent<Button>();
                button.targetGraphic = image;
                var colors = button.colors;
                colors.normalColor = NatureUi.ButtonColor;
                colors.highlightedColor = NatureUi.ButtonHover;
                colors.pressedColor = NatureUi.AccentOn;
                colors.selectedColor = NatureUi.ButtonHover;
                button.colors = colors;
                // A per-iteration copy for the click listener, so each row opens its own prop.
                var captured = prefab;
                button.onClick.AddListener(() => ShowPicker(captured));

                var rowLayout = NatureUi.AddHorizontalLayout(item, 10f);
                rowLayout.padding = new RectOffset(12, 12, 4, 4);
                rowLayout.childAlignment = TextAnchor.MiddleLeft;

                var label = NatureUi.CreateLabel(item.transform, "Name", prefab, 18f, FontStyles.Normal, TextAlignmentOptions.Left);
                var nameLayout = label.gameObject.AddComponent<LayoutElement>();
                nameLayout.flexibleWidth = 1f;
                nameLayout.minWidth = 160f;

                var metaLabel = NatureUi.CreateLabel(item.transform, "Meta", meta, 15f, FontStyles.Normal, TextAlignmentOptions.Right);
                // Props with stored changes get the edited color, as on the home list.
                metaLabel.color = LootStore.IsFixedEdited(prefab) ? NatureUi.EditedColor : NatureUi.CreamDim;
                var metaLayout = metaLabel.gameObject.AddComponent<LayoutElement>();
                metaLayout.preferredWidth = 260f;
                metaLayout.minWidth = 160f;
                metaLayout.flexibleWidth = 0f;
            }

            // Applies the current search to the new rows.
            FilterProps(_propsFilter);
            NatureUi.ApplyAllFonts(_propsContent);
        }

        /// <summary>
        /// Builds the summary for a prop row. It always starts with the copy count. For Mix or
        /// NewItem it adds the mode and the pick count when above 0. For Same it adds LootStore's
        /// choice label. For example, 3 copies in NewItem with 4 picks gives "x3  ·  new 4", and 2
        /// copies in Mix with no picks gives "x2  ·  mix".
        /// </summary>
        private static string PropMeta(string prefab)
        {
            var meta = $"x{LootStore.GetFixedMultiplier(prefab)}";
            // Any mode other than Same lists several picks, so it shows a count instead of a
            // single choice.
            if (LootStore.GetFixedMode(prefab) != CopyVariety.Same)
            {
                var count = LootStore.FixedPickCount(prefab);
                var label = LootStore.GetFixedMode(prefab) == CopyVariety.NewItem ? "new" : "mix";
                meta += count > 0 ? $"  ·  {label} {count}" : $"  ·  {label}";
            }
            else
            {
                meta += $"  ·  {LootStore.FixedChoiceLabel(prefab)}";
            }

            return meta;
        }

        /// <summary>
        /// Rebuilds the picker list by filtering while building, unlike the other pages, which hide
        /// rows. The prop itself is listed as "Original", followed by each catalog item that has a
        /// prefab, with duplicates removed by prefab name ignoring case. Rows are matched against
        /// the search, ticked rows are sorted first and the rest by label, and then the rows are
        /// created.
        /// </summary>
        private void RebuildPickerRows()
        {
            if (_pickerContent == null)
                return;

            for (var i = _pickerContent.childCount - 1; i >= 0; i--)
                Destroy(_pickerContent.GetChild(i).gameObject);

            var header = new GameObject("PickHeader", typeof(RectTransform));
            header.transform.SetParent(_pickerContent, false);
            NatureUi.MakeNonCollapsing(header, 24f, flexible: 0f);
            var headerLayout = NatureUi.AddHorizontalLayout(header, 8f);
            headerLayout.childAlignment = TextAnchor.MiddleLeft;
            headerLayout.padding = new RectOffset(2, 2, 0, 0);

            var checkSpace = new GameObject("CheckSpace", typeof(RectTransform));
            checkSpace.transform.SetParent(header.transform, false);
            var checkLayout = checkSpace.AddComponent<LayoutElement>();
            checkLayout.minWidth = 26f;
            checkLayout.preferredWidth = 26f;
            checkLayout.flexibleWidth = 0f;

            var itemLabel = NatureUi.CreateLabel(header.transform, "ItemHdr", "Item", 14f, FontStyles.Normal, TextAlignmentOptions.Left);
            itemLabel.color = NatureUi.CreamDim;
            var itemLayout = itemLabel.gameObject.AddComponent<LayoutElement>();
            itemLayout.flexibleWidth = 1f;
            itemLayout.minWidth = 160f;

            // Read once here so every row of this rebuild uses the same prop and mode.
            var pickCurrent = _pickingPrefab ?? string.Empty;
            var pickMode = LootStore.GetFixedMode(pickCurrent);
            var pickMixed = pickMode != CopyVariety.Same;

            // Same mode is a single choice with no weights, so its header has no chance or weight
            // columns.
            if (pickMixed)
            {
                // NewItem rows show "once" instead of a percent, so the column is titled "Pass".
                var chanceHeaderText = pickMode == CopyVariety.NewItem ? "Pass" : "Chance";

                var chanceLabel = NatureUi.CreateLabel(header.transform, "ChanceHdr", chanceHeaderText, 14f, FontStyles.Normal, TextAlignmentOptions.Right);
                chanceLabel.color = NatureUi.CreamDim;
                var chanceLayout = chanceLabel.gameObject.AddComponent<LayoutElement>();
                chanceLayout.preferredWidth = 70f;
                chanceLayout.minWidth = 70f;
                chanceLayout.flexibleWidth = 0f;

                var weightLabel = NatureUi.CreateLabel(
                    header.transform, "WeightHdr", "Weight", 14f, FontStyles.Normal, TextAlignmentOptions.Center);
                weightLabel.color = NatureUi.CreamDim;
                var weightHeaderLayout = weightLabel.gameObject.AddComponent<LayoutElement>();
                weightHeaderLayout.preferredWidth = 88f;
                weightHeaderLayout.minWidth = 88f;
                weightHeaderLayout.flexibleWidth = 0f;
            }

            // Already trimmed by FilterPicker. An empty filter keeps every row.
            var filter = _pickerFilter ?? string.Empty;

            // The prop itself is always offered as the first row.
            var rows = new List<PropPick>();
            // The original row is added before filtering and removed afterwards if the search does
            // not match it.
            rows.Add(new PropPick("Original", pickCurrent, PropItemSelected(pickCurrent, pickCurrent, pickMixed)));

            var catalog = ItemCatalog.Items;
            // The prop's own prefab is added first, so a catalog item with the same prefab name
            // does not repeat the Original row.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(pickCurrent))
                seen.Add(pickCurrent);

            for (var idx = 0; idx < catalog.Count; idx++)
            {
                var item = catalog[idx];
                // Only items with a loaded prefab and a prefab name can be picked.
                if (item == null || item.Prefab == null || string.IsNullOrEmpty(item.PrefabName))
                    continue;

                if (!seen.Add(item.PrefabName))
                    continue;

                // The label falls back from dropdown name to display name to prefab name.
                var label = string.IsNullOrEmpty(item.DropdownName) ? item.DisplayName : item.DropdownName;
                if (string.IsNullOrEmpty(label))
                    label = item.PrefabName;

                // A row is kept when the search appears in either its label or its prefab name,
                // ignoring case.
                if (filter.Length > 0
                    && label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                    && item.PrefabName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                rows.Add(new PropPick(label, item.PrefabName,
                    PropItemSelected(pickCurrent, item.PrefabName, pickMixed)));
            }

            // For example, with the search "xyz" the Original row is removed unless "xyz" appears
            // in "Original" or in the prop's own name.
            if (filter.Length > 0
                && "Original".IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                && pickCurrent.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
            {
                rows.RemoveAt(0);
            }

            // Ticked rows come first, then rows by label ignoring case. An unticked Original row
            // sorts as the label "Original".
            rows.Sort((a, b) =>
            {
                if (a.Selected != b.Selected)
                    return a.Selected ? -1 : 1;
                return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
            });

            for (var i = 0; i < rows.Count; i++)
                CreatePropPickRow(rows[i].Label, rows[i].Prefab, rows[i].Selected, pickMode);

            NatureUi.ApplyAllFonts(_pickerContent);
        }

        /// <summary>
        /// Decides whether a picker row is ticked. In Mix or NewItem this is whether the store
        /// lists the item as a pick for the prop. In Same mode exactly one row is ticked: the
        /// stored replacement, or the prop itself when there is none. Comparisons ignore case.
        /// </summary>
        private static bool PropItemSelected(string source, string itemPrefab, bool mix)
        {
            if (mix)
                return LootStore.IsFixedPicked(source, itemPrefab);

            // No replacement means the prop keeps its original item, so only the Original row
            // counts as chosen.
            var replacement = LootStore.GetFixedReplacement(source);
            if (string.IsNullOrEmpty(replacement))
                return string.Equals(itemPrefab, source, StringComparison.OrdinalIgnoreCase);

            return string.Equals(itemPrefab, replacement, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates one picker row. The prop and item are captured at creation, so the callbacks
        /// keep writing to the right prop even after _pickingPrefab changes. Same-mode rows stop
        /// after the label. Mix and NewItem rows also get odds and a weight field.
        /// </summary>
        private void CreatePropPickRow(string labelText, string itemPrefab, bool selected, CopyVariety mode)
        {
            var go = new GameObject($"Pick_{labelText}", typeof(RectTransform));
            go.transform.SetParent(_pickerContent, false);
            // Same-mode rows are 36 units high and weighted rows 40.
            NatureUi.MakeNonCollapsing(go, mode == CopyVariety.Same ? 36f : 40f, flexible: 0f);

            var hl = NatureUi.AddHorizontalLayout(go, 8f);
            hl.childAlignment = TextAnchor.MiddleLeft;

            // Captured here so the closures below do not read _pickingPrefab at click time.
            var source = _pickingPrefab;
            var picked = itemPrefab;
            var multi = mode != CopyVariety.Same;

            NatureUi.CreateCheckBox(go.transform, selected,
                on => OnPropItemToggled(source, picked, multi, on));

            var label = NatureUi.CreateLabel(go.transform, "Name", labelText, 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            label.color = selected ? NatureUi.Cream : NatureUi.CreamDim;
            var nameLayout = label.gameObject.GetComponent<LayoutElement>();
            if (nameLayout == null)
                nameLayout = label.gameObject.AddComponent<LayoutElement>();
            nameLayout.flexibleWidth = 1f;
            nameLayout.minWidth = 160f;

            // Same mode has no weights, so the row ends at the label.
            if (!multi)
                return;

            // Unticked rows count as weight 0, and the odds compare against the prop's stored
            // total.
            var weight = selected ? LootStore.GetFixedWeight(source, picked) : 0;
            var total = LootStore.GetFixedTotalWeight(source);
            // Ticked NewItem rows show "once". A ticked Mix row with weight 50 out of a total of
            // 200 shows "25%". Anything else shows "off".
            var odds = "off";
            if (selected && mode == CopyVariety.NewItem)
                odds = "once";
            else if (selected && total > 0 && weight > 0)
                odds = (weight * 100f / total).ToString("0.#") + "%";

            var oddsLabel = NatureUi.CreateLabel(go.transform, "Odds", odds, 15f, FontStyles.Normal, TextAlignmentOptions.Right);
            oddsLabel.color = NatureUi.CreamDim;
            var oddsLayout = oddsLabel.gameObject.AddComponent<LayoutElement>();
            oddsLayout.preferredWidth = 70f;
            oddsLayout.minWidth = 70f;
            oddsLayout.flexibleWidth = 0f;

            // Ticked rows show their weight, or "100" while their stored weight is 0. Unticked
            // rows show an empty field.
            var weightText = selected && weight > 0 ? weight.ToString() : (selected ? "100" : string.Empty);
            NatureUi.CreateNumberField(
                go.transform,
                weightText,
                value => OnPropWeightEdited(source, picked, value),
                88f);
        }

        /// <summary>Save one item's weight in a scene prop mix. Does not touch the pool list.</summary>
        private void OnPropWeightEdited(string source, string itemPrefab, string raw)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(itemPrefab))
                return;

            // Text that is not a number is ignored and nothing is rebuilt.
            if (!int.TryParse(raw, out var value))
                return;

            // Weights are kept between 0 and 9999, so 12000 is stored as 9999 and -5 as 0.
            LootStore.SetFixedWeight(source, itemPrefab, Mathf.Clamp(value, 0, 9999));
            // Every row is rebuilt because one weight changes the total and so the odds of all
            // rows.
            RebuildPickerRows();
        }

        /// <summary>Tick or untick an item in a scene prop mix.</summary>
        private void OnPropItemToggled(string source, string itemPrefab, bool mix, bool on)
        {
            // In Mix or NewItem a tick adds or removes one pick. In Same mode the rows act as a
            // single choice held as a replacement prefab.
            if (string.IsNullOrEmpty(source))
                return;

            if (mix)
            {
                LootStore.SetFixedPick(source, itemPrefab, on);
                RebuildPickerRows();
                return;
            }

            // Unticking Original changes nothing and only rebuilds, so its box shows ticked again.
            // Unticking the chosen replacement clears it, which falls back to Original.
            if (!on)
            {
                if (string.Equals(itemPrefab, source, StringComparison.OrdinalIgnoreCase))
                    RebuildPickerRows();
                else
                {
                    LootStore.SetFixedReplacement(source, null);
                    RebuildPickerRows();
                }

                return;
            }

            // Ticking Original stores no replacement, and ticking any other item makes it the
            // replacement. The rebuild then unticks the previous choice.
            LootStore.SetFixedReplacement(
                source,
                string.Equals(itemPrefab, source, StringComparison.OrdinalIgnoreCase) ? null : itemPrefab);
            RebuildPickerRows();
        }

        /// <summary>
        /// Sets how many copies a scene prop produces.
        /// </summary>
        private void OnPropCopiesEdited(string text)
        {
            if (string.IsNullOrEmpty(_pickingPrefab))
                return;

            // Text that is not a number counts as 1.
            if (!int.TryParse(text, out var count))
                count = 1;

            // LootStore's clamp decides the range, and the field is rewritten with the clamped
            // value.
            count = LootStore.ClampMultiplier(count);

            // Written without notification so the correction does not call this handler again.
            if (_propCopiesField != null)
                _propCopiesField.SetTextWithoutNotify(count.ToString());

            LootStore.SetFixedMultiplier(_pickingPrefab, count);
        }

        /// <summary>
        /// Switches a prop between Same, Mix and NewItem. Any value other than Mix or NewItem
        /// counts as Same.
        /// </summary>
        private void OnPropModePicked(int value)
        {
            if (string.IsNullOrEmpty(_pickingPrefab))
                return;

            // Defaults to Same for values not listed.
            CopyVariety mode = CopyVariety.Same;
            if (value == (int)CopyVariety.Mix)
                mode = CopyVariety.Mix;
            else if (value == (int)CopyVariety.NewItem)
                mode = CopyVariety.NewItem;

            LootStore.SetFixedMode(_pickingPrefab, mode);
            // When leaving Same mode, the single chosen replacement is added as a pick, so the
            // item already chosen stays ticked in the new list.
            if (mode != CopyVariety.Same)
            {
                var replacement = LootStore.GetFixedReplacement(_pickingPrefab);
                if (!string.IsNullOrEmpty(replacement))
                    LootStore.SetFixedPick(_pickingPrefab, replacement, true);
            }

            RebuildPickerRows();
        }

        /// <summary>
        /// Ticks the prop itself and every catalog item with a loaded prefab, skipping duplicate
        /// prefab names ignoring case.
        /// </summary>
        private void SelectAllPropItems()
        {
            if (string.IsNullOrEmpty(_pickingPrefab))
                return;

            // The prop's own prefab is first in the list and in the seen set, so it is included
            // once.
            var picks = new List<string> { _pickingPrefab };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { _pickingPrefab };
            var catalog = ItemCatalog.Items;
            for (var i = 0; i < catalog.Count; i++)
            {
                var item = catalog[i];
                if (item == null || string.IsNullOrEmpty(item.PrefabName) || item.Prefab == null)
                    continue;

                if (!seen.Add(item.PrefabName))
                    continue;

                picks.Add(item.PrefabName);
            }

            // A list of many picks needs a multi-item mode, so Same is turned into Mix. Mix and
            // NewItem are kept.
            var mode = LootStore.GetFixedMode(_pickingPrefab);
            if (mode == CopyVariety.Same)
                mode = CopyVariety.Mix;

            // The picks and the mode are stored in one call, and the dropdown is then set to
            // match.
            LootStore.SetFixedPicks(_pickingPrefab, picks, mode);

            if (_propModeDrop != null)
                _propModeDrop.SetValue((int)mode);

            RebuildPickerRows();
        }

        /// <summary>
        /// Clears the choice in whatever form the current mode stores it.
        /// </summary>
        private void ClearPropItems()
        {
            if (string.IsNullOrEmpty(_pickingPrefab))
                return;

            // Multi-item modes clear their pick list. Same mode clears the replacement, which
            // leaves the prop's original item chosen.
            if (LootStore.GetFixedMode(_pickingPrefab) != CopyVariety.Same)
                LootStore.ClearFixedPicks(_pickingPrefab);
            else
                LootStore.SetFixedReplacement(_pickingPrefab, null);

            RebuildPickerRows();
        }

        /// <summary>
        /// Resets this prop in the store and sets the copies field to 1 and the mode to Same
        /// directly, without reading them back from the store.
        /// </summary>
        private void ResetPickedProp()
        {
            if (string.IsNullOrEmpty(_pickingPrefab))
                return;

            LootStore.ResetFixed(_pickingPrefab);

            // Written without notification so resetting does not go through OnPropCopiesEdited.
            if (_propCopiesField != null)
                _propCopiesField.SetTextWithoutNotify("1");

            if (_propModeDrop != null)
                _propModeDrop.SetValue((int)CopyVariety.Same);

            RebuildPickerRows();
        }

        /// <summary>
        /// Asks the store to give this prop's picks equal weights, then rebuilds so the odds
        /// refresh.
        /// </summary>
        private void EqualPropWeights()
        {
            if (string.IsNullOrEmpty(_pickingPrefab))
                return;

            LootStore.EqualFixedWeights(_pickingPrefab);
            RebuildPickerRows();
        }

        /// <summary>
        /// Hides prop rows whose object name does not contain the trimmed search, ignoring case.
        /// Object names include the summary text, so the search matches it too.
        /// </summary>
        private void FilterProps(string filter)
        {
            _propsFilter = filter ?? string.Empty;

            if (_propsContent == null)
                return;

            // Trimmed only for matching. The stored filter keeps the text as typed.
            var needle = _propsFilter.Trim();

            for (var i = 0; i < _propsContent.childCount; i++)
            {
                var rowTransform = _propsContent.GetChild(i);
                if (rowTransform == null)
                    continue;

                // An empty search shows every row, including the note shown when no props exist.
                var show = needle.Length == 0
                    || rowTransform.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

                if (rowTransform.gameObject.activeSelf != show)
                    rowTransform.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// The picker filters while building its rows, so a search change means a full rebuild.
        /// </summary>
        private void FilterPicker(string filter)
        {
            _pickerFilter = (filter ?? string.Empty).Trim();
            RebuildPickerRows();
        }

        /// <summary>
        /// Shows the detail page for _selectedPool. The title, multiplier, roll controls and meta
        /// line are filled in before the rows are rebuilt.
        /// </summary>
        private void ShowDetailPage()
        {
            if (_listPage != null)
                _listPage.SetActive(false);

            if (_propsPage != null)
                _propsPage.SetActive(false);

            if (_pickerPage != null)
                _pickerPage.SetActive(false);

            if (_detailPage != null)
                _detailPage.SetActive(true);

            // The title changes only when a pool is selected, so without one the previous title
            // stays.
            if (_detailTitle != null && _selectedPool.HasValue)
                _detailTitle.text = NatureCatalog.GetDisplayName(_selectedPool.Value);

            if (_help != null)
                _help.text = "Spawn chance is whether that object runs at all. Copy roll is the chance of each copy inside that object's own range. Custom 100% places every one of those copies. Every attach point fills the points on that object. Same item repeats the first roll. Mix rolls this list again for every copy, using the weights. New item uses each checked item once, then starts over if more copies are still needed. Both include the extras from Items per roll.";

            // Filled in without notification so showing the page does not call OnMultiplierEdited
            // and write the value back.
            if (_multiplierField != null && _selectedPool.HasValue)
                _multiplierField.SetTextWithoutNotify(LootStore.GetMultiplier(_selectedPool.Value).ToString());

            // Syncs the spawn chance, copy roll and each-copy controls with the store for this
            // pool.
            RefreshRollControls();

            RefreshDetailMeta();
            RebuildLootRows();
        }

        /// <summary>
        /// Sets items per roll for the selected pool.
        /// </summary>
        private void OnMultiplierEdited(string text)
        {
            if (!_selectedPool.HasValue)
                return;

            // Text that is not a number counts as 1. LootStore.ClampMultiplier then fixes the
            // range, and the field is rewritten with the result.
            if (!int.TryParse(text, out var parsed))
                parsed = 1;

            parsed = LootStore.ClampMultiplier(parsed);

            // Written without notification so the correction does not call this handler again.
            if (_multiplierField != null)
                _multiplierField.SetTextWithoutNotify(parsed.ToString());

            LootStore.SetMultiplier(_selectedPool.Value, parsed);
            RefreshDetailMeta();
        }

        /// <summary>
        /// Copies the selected pool's roll settings from the store into the controls, and enables
        /// the number fields only in the modes that use them.
        /// </summary>
        private void RefreshRollControls()
        {
            if (!_selectedPool.HasValue)
                return;

            // A stored spawn chance means custom mode with that percent and an editable field. No
            // stored chance means vanilla mode, with the field showing 100 and locked.
            var hasChance = LootStore.TryGetSpawnChance(_selectedPool.Value, out var chance);
            if (_spawnChanceMode != null)
                _spawnChanceMode.SetValue(hasChance ? 1 : 0);

            if (_spawnChanceField != null)
            {
                // The field shows 100 in vanilla mode, which is also what OnSpawnChanceMode sends
                // if the user switches to custom without typing.
                _spawnChanceField.SetTextWithoutNotify(hasChance ? chance.ToString() : "100");
                _spawnChanceField.interactable = hasChance;
            }

            // The copy roll enum value is passed straight as the dropdown value, so the dropdown
            // values have to stay the CopyRollMode values.
            if (_copyRollDrop != null)
                _copyRollDrop.SetValue((int)LootStore.GetCopyRoll(_selectedPool.Value));

            // Only Custom uses the copy chance percent. Vanilla and EverySpot lock the field but
            // still show the stored value.
            var useCopyField = LootStore.GetCopyRoll(_selectedPool.Value) == CopyRollMode.Custom;
            if (_copyChanceField != null)
            {
                _copyChanceField.SetTextWithoutNotify(LootStore.GetCopyChance(_selectedPool.Value).ToString());
                _copyChanceField.interactable = useCopyField;
            }

            if (_eachCopyDrop != null)
                _eachCopyDrop.SetValue((int)LootStore.GetCopyVariety(_selectedPool.Value));
        }

        /// <summary>
        /// Switches the spawn chance between vanilla and custom. The percent currently typed is
        /// sent along, clamped to 0-100, so "150" is stored as 100 and unreadable text as 100.
        /// </summary>
        private void OnSpawnChanceMode(int value)
        {
            if (!_selectedPool.HasValue)
                return;

            var custom = value == 1;
            if (_spawnChanceField != null)
                _spawnChanceField.interactable = custom;

            // Sent even when switching to vanilla, with the custom flag false.
            var percent = 100;
            if (_spawnChanceField != null && int.TryParse(_spawnChanceField.text, out var parsed))
                percent = Mathf.Clamp(parsed, 0, 100);

            // The meta line is refreshed because the spawn chance changes the pool's edited state.
            LootStore.SetSpawnChance(_selectedPool.Value, custom, percent);
            RefreshDetailMeta();
        }

        /// <summary>
        /// Typed spawn chances count only while the mode is custom. Otherwise the edit is ignored.
        /// </summary>
        private void OnSpawnChanceEdited(string text)
        {
            if (!_selectedPool.HasValue
                || _spawnChanceMode == null
                || _spawnChanceMode.Value != 1)
            {
                return;
            }

            // Unreadable text counts as 100. The value is then clamped to 0-100 and written back
            // to the field.
            if (!int.TryParse(text, out var parsed))
                parsed = 100;

            parsed = Mathf.Clamp(parsed, 0, 100);
            if (_spawnChanceField != null)
                _spawnChanceField.SetTextWithoutNotify(parsed.ToString());

            LootStore.SetSpawnChance(_selectedPool.Value, true, parsed);
            RefreshDetailMeta();
        }

        /// <summary>
        /// Stores the copy roll mode and then calls RefreshRollControls, which enables or locks the
        /// copy chance field for the new mode.
        /// </summary>
        private void OnCopyRollPicked(int value)
        {
            if (!_selectedPool.HasValue)
                return;

            // Dropdown values are the CopyRollMode values; anything else falls back to vanilla.
            var mode = value == (int)CopyRollMode.EverySpot ? CopyRollMode.EverySpot
                : value == (int)CopyRollMode.Custom ? CopyRollMode.Custom
                : CopyRollMode.Vanilla;

            // Stored before the refresh, which reads the mode back from the store.
            LootStore.SetCopyRoll(_selectedPool.Value, mode);
            RefreshRollControls();
            RefreshDetailMeta();
        }

        /// <summary>
        /// Copy chances count only while the copy roll is Custom. Otherwise the edit is ignored.
        /// </summary>
        private void OnCopyChanceEdited(string text)
        {
            if (!_selectedPool.HasValue
                || LootStore.GetCopyRoll(_selectedPool.Value) != CopyRollMode.Custom)
            {
                return;
            }

            // Unreadable text counts as 100. The value is clamped to 0-100 and written back, so
            // "-3" is stored as 0.
            if (!int.TryParse(text, out var parsed))
                parsed = 100;

            parsed = Mathf.Clamp(parsed, 0, 100);
            if (_copyChanceField != null)
                _copyChanceField.SetTextWithoutNotify(parsed.ToString());

            LootStore.SetCopyChance(_selectedPool.Value, parsed);
            RefreshDetailMeta();
        }

        /// <summary>
        /// Stores how later copies choose their item. Unknown values count as Same.
        /// </summary>
        private void OnEachCopyPicked(int value)
        {
            if (!_selectedPool.HasValue)
                return;

            var variety = CopyVariety.Same;
            if (value == (int)CopyVariety.Mix)
                variety = CopyVariety.Mix;
            else if (value == (int)CopyVariety.NewItem)
                variety = CopyVariety.NewItem;

            LootStore.SetCopyVariety(_selectedPool.Value, variety);
            RefreshDetailMeta();
        }

        /// <summary>
        /// Updates the line under the title with the edited or vanilla state and the count of
        /// effective items. For example, an edited pool with 7 effective items shows "Edited · 7
        /// checked." followed by the fixed sentence below.
        /// </summary>
        private void RefreshDetailMeta()
        {
            if (_detailMeta == null || !_selectedPool.HasValue)
                return;

            var enabled = LootStore.GetEffectiveItems(_selectedPool.Value).Count;
            var state = LootStore.IsEdited(_selectedPool.Value) ? "Edited" : "Vanilla";
            _detailMeta.text = $"{state} · {enabled} checked. Bushes, vines, and ground nodes use this list when they roll.";
        }

        /// <summary>
        /// Ticks or unticks one item in the selected pool, then rebuilds the rows so enabled items
        /// move to the top and all odds are recalculated.
        /// </summary>
        private void OnItemEnabled(ushort id, bool enabled)
        {
            if (!_selectedPool.HasValue)
                return;

            // Starts from the store's suggested weight for the item.
            var weight = LootStore.GetSuggestedWeight(_selectedPool.Value, id);

            // Keep whatever number is typed even if the toggle was clicked first.
            var row = FindLootRow(id);
            if (row != null && row.WeightField != null && int.TryParse(row.WeightField.text, out var typed) && typed > 0)
                weight = typed;

            // The weight is also passed when unticking. The store decides what to do with it.
            LootStore.SetEnabled(_selectedPool.Value, id, enabled, weight);
            RebuildLootRows();
        }

        /// <summary>
        /// Applies a typed weight: unreadable text is ignored, the value is clamped to 0-9999, and
        /// 0 unticks the item. For example, "0" disables the item and "20000" stores 9999.
        /// </summary>
        private void OnWeightEdited(ushort id, string raw)
        {
            if (!_selectedPool.HasValue)
                return;

            // Nothing changes and nothing is rebuilt, so the typed text stays in the field.
            if (!int.TryParse(raw, out var value))
                return;

            value = Mathf.Clamp(value, 0, 9999);

            // A weight of 0 is stored by disabling the item, matching CreateLootRow, which treats
            // weight 0 as unchecked.
            if (value <= 0)
                LootStore.SetEnabled(_selectedPool.Value, id, false, 0);
            else
                LootStore.SetWeight(_selectedPool.Value, id, value);

            // Rebuilt because the total, and with it every row's odds and the sort order, may have
            // changed.
            RebuildLootRows();
        }

        /// <summary>
        /// Linear search over the current rows. Returns null when no row has that id.
        /// </summary>
        private LootItemRow FindLootRow(ushort id)
        {
            for (var i = 0; i < _lootRows.Count; i++)
            {
                if (_lootRows[i] != null && _lootRows[i].ItemId == id)
                    return _lootRows[i];
            }

            return null;
        }

        private void OnDebugToggled(bool value)
        {
            Plugin.SetDebug(value);
        }

        private void OnPauseButtonToggled(bool value)
        {
            Plugin.SetShowPauseMenuButton(value);
        }

        /// <summary>
        /// Builds the hotkey row: a label, a modifier dropdown and a button that shows the key and
        /// starts a key capture when clicked.
        /// </summary>
        private void BuildHotkeyRow(Transform parent)
        {
            var go = new GameObject("HotkeyRow", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            NatureUi.MakeNonCollapsing(go, 38f, flexible: 0f);
            var hl = NatureUi.AddHorizontalLayout(go, 8f);
            hl.childAlignment = TextAnchor.MiddleLeft;

            var lbl = NatureUi.CreateLabel(go.transform, "HotkeyLbl", "Open menu", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            var lblLayout = lbl.gameObject.AddComponent<LayoutElement>();
            lblLayout.minWidth = 90f;
            lblLayout.preferredWidth = 90f;
            lblLayout.flexibleWidth = 0f;

            // Starts from the plugin's current modifier, and the value must be one of
            // HotkeyModValues.
            _hotkeyModDropdown = NatureUi.CreateChoiceDropdown(
                go.transform,
                HotkeyModLabels,
                HotkeyModValues,
                (int)Plugin.GetMenuModifier(),
                OnHotkeyModifierPicked,
                140f);

            // The button text is the current key, and _hotkeyKeyLabel below lets the capture
            // change it.
            _hotkeyKeyButton = NatureUi.CreateButton(
                go.transform,
                Plugin.PrettyKey(Plugin.GetMenuKey()),
                BeginListenMenuKey,
                new Vector2(130f, 34f));
            _hotkeyKeyLabel = _hotkeyKeyButton.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        /// <summary>
        /// The value is a KeyCode integer from HotkeyModValues, so the cast gives a valid modifier,
        /// with 0 meaning none.
        /// </summary>
        private void OnHotkeyModifierPicked(int value)
        {
            Plugin.SetMenuModifier((KeyCode)value);
            if (_help != null)
                _help.text = "Menu hotkey is now " + Plugin.FormatHotkey() + ". Also available from the pause menu.";
        }

        /// <summary>
        /// Starts a key capture. Update then reads keys each frame until a key or Escape ends it.
        /// </summary>
        private void BeginListenMenuKey()
        {
            // Any open dropdown is closed first so it does not stay open over the capture.
            ChoiceDropdown.CloseOpen();
            _listenHotkey = 1;
            if (_hotkeyKeyLabel != null)
                _hotkeyKeyLabel.text = "Press a key...";
            if (_help != null)
                _help.text = "Press the key to open this menu. Esc cancels.";
        }

        /// <summary>
        /// Ends a key capture. KeyCode.None means cancelled and keeps the old key. The button and
        /// help text then show the resulting hotkey.
        /// </summary>
        private void FinishListenMenuKey(KeyCode key)
        {
            _listenHotkey = 0;
            // Recording the frame keeps IsListeningForHotkey true for the rest of this frame, as
            // its summary describes.
            _listenEndFrame = Time.frameCount;
            // Only a real key replaces the stored one.
            if (key != KeyCode.None)
                Plugin.SetMenuKey(key);

            if (_hotkeyKeyLabel != null)
                _hotkeyKeyLabel.text = Plugin.PrettyKey(Plugin.GetMenuKey());
            if (_help != null)
                _help.text = "Menu hotkey is now " + Plugin.FormatHotkey() + ". Also available from the pause menu.";
        }

        /// <summary>
        /// Returns the first key pressed this frame, in KeyCode enum order, or None. Escape is
        /// skipped because Update treats it as cancel, and Mouse0 to Mouse6 are skipped so that
        /// mouse clicks are not taken as the hotkey.
        /// </summary>
        private static KeyCode ReadPressedKey()
        {
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                var k = (int)key;
                // None is the "nothing pressed" result, so it is never tested as a key.
                if (key == KeyCode.None || key == KeyCode.Escape)
                    continue;
                // Mouse0 to Mouse6 form one range of KeyCode values, so one range test skips them
                // all.
                if (k >= (int)KeyCode.Mouse0 && k <= (int)KeyCode.Mouse6)
                    continue;
                if (Input.GetKeyDown(key))
                    return key;
            }

            return KeyCode.None;
        }

        /// <summary>
        /// Saves the current settings under the typed name. On failure the store's message replaces
        /// the help text and nothing else changes.
        /// </summary>
        private void SaveCurrentPreset()
        {
            var name = _presetNameField != null ? _presetNameField.text : string.Empty;
            if (!PresetStore.Save(name, out var message))
            {
                if (_help != null)
                    _help.text = message;
                return;
            }

            // The remembered name and the load button show the name as PresetStore.Sanitize
            // returns it, not the raw typed text.
            _selectedPreset = PresetStore.Sanitize(name);
            if (_presetDropLabel != null)
                _presetDropLabel.text = _selectedPreset;

            RebuildPresetList();

            if (_help != null)
                _help.text = "Saved preset " + _selectedPreset + ".";
        }

        /// <summary>
        /// Deletes the chosen preset, or the typed name when none is chosen. On success the choice
        /// is cleared and the load button goes back to its prompt.
        /// </summary>
        private void DeleteSelectedPreset()
        {
            var name = _selectedPreset;
            // Falls back to the typed name only when no preset has been saved or loaded yet.
            if (string.IsNullOrEmpty(name) && _presetNameField != null)
                name = _presetNameField.text;

            if (!PresetStore.Delete(name, out var message))
            {
                if (_help != null)
                    _help.text = message;
                return;
            }

            _selectedPreset = string.Empty;
            if (_presetDropLabel != null)
                _presetDropLabel.text = "Load a preset...";

            RebuildPresetList();
        }

        /// <summary>
        /// Shows or hides the preset list. The layout heights change with it, so the hidden list
        /// takes no room in the page.
        /// </summary>
        private void TogglePresetList()
        {
            if (_presetListGo == null)
                return;

            var show = !_presetListGo.activeSelf;
            _presetListGo.SetActive(show);

            var layout = _presetListGo.GetComponent<LayoutElement>();
            if (layout != null)
            {
                // 160 units while shown and 0 while hidden.
                layout.preferredHeight = show ? 160f : 0f;
                layout.minHeight = show ? 160f : 0f;
            }

            // Rebuilt when shown so presets saved or deleted since then appear correctly.
            if (show)
                RebuildPresetList();
        }

        /// <summary>
        /// Replaces the preset buttons with one button per name from PresetStore, in the order the
        /// store returns.
        /// </summary>
        private void RebuildPresetList()
        {
            if (_presetListContent == null)
                return;

            for (var i = _presetListContent.childCount - 1; i >= 0; i--)
                Destroy(_presetListContent.GetChild(i).gameObject);

            var names = PresetStore.ListNames();
            for (var i = 0; i < names.Count; i++)
            {
                var presetName = names[i];
                // Each button captures its own name, declared inside the loop, for the load call.
                NatureUi.CreateButton(_presetListContent, presetName, () => LoadPreset(presetName), new Vector2(320f, 32f));
            }

            NatureUi.ApplyAllFonts(_presetListContent);
        }

        /// <summary>
        /// Loads a preset. On failure the store's message is shown and the current choice is kept.
        /// </summary>
        private void LoadPreset(string name)
        {
            if (!PresetStore.Load(name, out var message))
            {
                if (_help != null)
                    _help.text = message;
                return;
            }

            _selectedPreset = name;

            // Assigning .text here, rather than SetTextWithoutNotify, so the name field's own
            // change handling still runs.
            if (_presetNameField != null)
                _presetNameField.text = name;
            if (_presetDropLabel != null)
                _presetDropLabel.text = name;

            // The preset controls are on the home page, so only the pool rows need rebuilding to
            // show the loaded settings.
            RebuildPoolRows();

            if (_help != null)
                _help.text = "Loaded preset " + name + ".";
        }

        /// <summary>
        /// Row data for the picker. Rows are gathered and sorted as these values before any objects
        /// are created.
        /// </summary>
        private struct PropPick
        {
            public string Label;
            public string Prefab;
            public bool Selected;

            public PropPick(string label, string prefab, bool selected)
            {
                Label = label;
                Prefab = prefab;
                Selected = selected;
            }
        }

        /// <summary>
        /// Hides pool rows whose display name does not contain the trimmed search, ignoring case.
        /// For example, "  ro " matches as "ro".
        /// </summary>
        private void FilterPools(string filter)
        {
            _listFilter = filter ?? string.Empty;

            var needle = _listFilter.Trim();
            for (var i = 0; i < _poolRows.Count; i++)
            {
                var row = _poolRows[i];
                if (row == null)
                    continue;

                var name = row.NameLabel != null ? row.NameLabel.text : string.Empty;
                // An empty search shows all rows.
                var show = needle.Length == 0 || name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                if (row.gameObject.activeSelf != show)
                    row.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Hides item rows whose name does not contain the trimmed search, ignoring case. The
        /// header is not in _lootRows, so it stays visible.
        /// </summary>
        private void FilterLoot(string filter)
        {
            _detailFilter = filter ?? string.Empty;

            var needle = _detailFilter.Trim();
            for (var i = 0; i < _lootRows.Count; i++)
            {
                var row = _lootRows[i];
                if (row == null)
                    continue;

                // Falls back to the catalog name if a row has no label.
                var name = row.NameLabel != null ? row.NameLabel.text : ItemCatalog.GetName(row.ItemId);
                var show = needle.Length == 0 || name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                if (row.gameObject.activeSelf != show)
                    row.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Ends editing in every text field the menu owns, including the preset name field, before
        /// pages change or the menu closes.
        /// </summary>
        private void DeactivateSearches()
        {
            if (_listSearch != null)
                _listSearch.DeactivateInputField();
            if (_detailSearch != null)
                _detailSearch.DeactivateInputField();
            if (_propsSearch != null)
                _propsSearch.DeactivateInputField();
            if (_pickerSearch != null)
                _pickerSearch.DeactivateInputField();
            if (_presetNameField != null)
                _presetNameField.DeactivateInputField();

            // After the fields are deactivated, NatureUi releases UI focus as well.
            NatureUi.ReleaseUiFocus();
        }

        /// <summary>
        /// Shared opening for the detail page's bulk buttons. It closes dropdowns and text editing,
        /// then reports whether a pool is selected. Callers stop when it returns false.
        /// </summary>
        private bool BeginBulkLootAction()
        {
            ChoiceDropdown.CloseOpen();
            DeactivateSearches();

            return _selectedPool.HasValue;
        }

        /// <summary>
        /// Enables every item in the pool through the store. Errors are logged, and the rows are
        /// rebuilt either way so they show what the store actually holds.
        /// </summary>
        private void SelectAllItems()
        {
            if (!BeginBulkLootAction())
                return;

            try
            {
                LootStore.EnableAll(_selectedPool.Value);
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Select all failed: {ex.Message}");
            }

            // Rebuilt even after an error, to match whatever state the store ended in.
            RebuildLootRows();
        }

        /// <summary>
        /// Sets every enabled item to weight 100, so each gets an equal share. With 4 checked
        /// items, each row shows 25%.
        /// </summary>
        private void SetCheckedTo100()
        {
            if (!BeginBulkLootAction())
                return;

            try
            {
                LootStore.SetAllEnabledWeights(_selectedPool.Value, 100);
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Equal chances failed: {ex.Message}");
            }

            RebuildLootRows();
        }

        /// <summary>
        /// Asks the store to clear the selected pool, then rebuilds the rows.
        /// </summary>
        private void ClearSelected()
        {
            if (!BeginBulkLootAction())
                return;

            try
            {
                LootStore.ClearPool(_selectedPool.Value);
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Clear failed: {ex.Message}");
            }

            RebuildLootRows();
        }

        /// <summary>
        /// Resets the selected pool in the store, then brings the fields in line: the multiplier
        /// field shows 1 and the roll controls are read back from the store.
        /// </summary>
        private void ResetSelected()
        {
            if (!BeginBulkLootAction())
                return;

            try
            {
                LootStore.ResetPool(_selectedPool.Value);
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Reset failed: {ex.Message}");
            }

            // Set directly to 1, without notification, so it does not go through
            // OnMultiplierEdited.
            if (_multiplierField != null)
                _multiplierField.SetTextWithoutNotify("1");

            RefreshRollControls();

            RebuildLootRows();
        }

        /// <summary>
        /// Resets every pool and scene prop in the store, then refreshes only the pages that are
        /// showing. RefreshRollControls does nothing when no pool is selected.
        /// </summary>
        private void ResetEverything()
        {
            ChoiceDropdown.CloseOpen();
            DeactivateSearches();

            try
            {
                LootStore.ResetAll();
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Reset all failed: {ex.Message}");
            }

            if (_multiplierField != null)
                _multiplierField.SetTextWithoutNotify("1");

            RefreshRollControls();

            // Only the visible page is rebuilt. The others are rebuilt when they are next shown.
            if (_detailPage != null && _detailPage.activeSelf)
            {
                RefreshDetailMeta();
                RebuildLootRows();
            }

            if (_propsPage != null && _propsPage.activeSelf)
                RebuildPropRows();

            if (_listPage != null && _listPage.activeSelf)
                RebuildPoolRows();

            // The home help text comes back only when the home page is showing.
            if (_help != null && (_listPage == null || _listPage.activeSelf))
                _help.text = HomeHelp;
        }

        /// <summary>
        /// Resets only the scene prop settings and rebuilds the prop list. Pool settings are
        /// untouched.
        /// </summary>
        private void ResetProps()
        {
            ChoiceDropdown.CloseOpen();
            DeactivateSearches();

            try
            {
                LootStore.ResetSceneProps();
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Reset props failed: {ex.Message}");
            }

            RebuildPropRows();
        }

        /// <summary>
        /// Handles the keyboard while the menu is open. A running key capture takes every key.
        /// Otherwise Escape steps back: from the picker to the props page, from props or a pool's
        /// detail page to the home list, and from the home list it closes the menu.
        /// </summary>
        private void Update()
        {
            if (!_visible)
                return;

            // While capturing, Escape cancels the capture and does not navigate. The return below
            // skips the navigation for the rest of this frame.
            if (_listenHotkey != 0)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    FinishListenMenuKey(KeyCode.None);
                    return;
                }

                var pressed = ReadPressedKey();
                if (pressed != KeyCode.None)
                    FinishListenMenuKey(pressed);

                return;
            }

            // Detail-page state is known only from _selectedPool, which is why the picker and
            // props pages are checked before it.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (_pickerPage != null && _pickerPage.activeSelf)
                    ShowPropsPage();
                else if (_propsPage != null && _propsPage.activeSelf)
                    ShowListPage();
                else if (_selectedPool.HasValue)
                    ShowListPage();
                else
                    CloseInternal();
            }
        }

        /// <summary>
        /// Writes the captured look values back every frame while the menu is open. LateUpdate runs
        /// after every Update of the frame, so look changes made during Update are undone.
        /// </summary>
        private void LateUpdate()
        {
            if (!_visible || !_hasFrozenLook)
                return;

            var character = Character.localCharacter;
            if (character == null || character.data == null)
                return;

            // The captured values are assigned back as they were, leaving the look unchanged while
            // the menu is open.
            character.data.lookValues = _frozenLookValues;
        }

        /// <summary>
        /// Records the local character's look values. With no local character nothing is captured,
        /// and LateUpdate does nothing.
        /// </summary>
        private void CaptureFrozenLook()
        {
            var character = Character.localCharacter;
            if (character == null || character.data == null)
                return;

            _frozenLookValues = character.data.lookValues;
            _hasFrozenLook = true;
        }

        /// <summary>
        /// Sets GUIManager's blocking and cursor flags together. It does nothing when no GUIManager
        /// exists.
        /// </summary>
        private static void ApplyMenuInputBlock(bool block)
        {
            var gui = GUIManager.instance;
            if (gui == null)
                return;

            gui.windowBlockingInput = block;
            gui.windowShowingCursor = block;
        }

        /// <summary>
        /// Clears the block and ignores any error, for use during scene changes when GUIManager may
        /// be gone.
        /// </summary>
        private static void ReleaseMenuBlock()
        {
            try
            {
                ApplyMenuInputBlock(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// After GUIManager recomputes its window flags, they are forced to true while the menu is
        /// open, whatever the original method set.
        /// </summary>
        [HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
        private static class Patch_UpdateWindowStatus
        {
            private static void Postfix(GUIManager __instance)
            {
                try
                {
                    // When the menu is closed the game's own values are left as they are.
                    if (__instance == null || !IsOpen)
                        return;

                    __instance.windowBlockingInput = true;
                    __instance.windowShowingCursor = true;
                }
                catch (Exception ex)
                {
                    // Only the first failure is logged.
                    if (_loggedWindow)
                        return;

                    _loggedWindow = true;
                    Plugin.LogError($"Window status patch failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Polls the menu hotkey once after each GUIManager LateUpdate. Toggle ignores a second
        /// call in the same frame.
        /// </summary>
        [HarmonyPatch(typeof(GUIManager), "LateUpdate")]
        private static class Patch_GuiLateUpdate
        {
            private static void Postfix()
            {
                try
                {
                    // The hotkey test is left to the plugin, and a missing plugin instance means
                    // no toggle.
                    if (Plugin.Instance != null && Plugin.Instance.IsMenuHotkeyDown())
                        Toggle();
                }
                catch (Exception ex)
                {
                    if (_loggedHotkey)
                        return;

                    _loggedHotkey = true;
                    Plugin.LogError($"Menu hotkey patch failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reports that the character cannot take input while the menu is open, whatever the
        /// original method returned.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CanDoInput")]
        private static class Patch_CanDoInput
        {
            private static void Postfix(ref bool __result)
            {
                try
                {
                    // Only overrides to false. When the menu is closed the original result is
                    // kept.
                    if (IsOpen)
                        __result = false;
                }
                catch (Exception ex)
                {
                    if (_loggedInput)
                        return;

                    _loggedInput = true;
                    Plugin.LogError($"Input block patch failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Unlocks and shows the cursor after the game's cursor handler runs, each frame the menu
        /// is open.
        /// </summary>
        [HarmonyPatch(typeof(CursorHandler), "Update")]
        private static class Patch_CursorHandler
        {
            private static void Postfix()
            {
                try
                {
                    if (!IsOpen)
                        return;

                    // Set after the handler's own update, so these values are the ones left for
                    // the frame.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                catch (Exception ex)
                {
                    if (_loggedCursor)
                        return;

                    _loggedCursor = true;
                    Plugin.LogError($"Cursor patch failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Adds the menu button when the pause page first starts.
        /// </summary>
        [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
        private static class Patch_PauseMenuStart
        {
            private static void Postfix(PauseMenuMainPage __instance) => InjectPauseButton(__instance);
        }

        /// <summary>
        /// Runs on each enable too, so the button's visibility follows the current setting every
        /// time the pause page opens.
        /// </summary>
        [HarmonyPatch(typeof(PauseMenuMainPage), "OnEnable")]
        private static class Patch_PauseMenuEnable
        {
            private static void Postfix(PauseMenuMainPage __instance) => InjectPauseButton(__instance);
        }

        /// <summary>
        /// Adds a "Nature Items" button to the pause page by cloning the settings button, or the
        /// resume button when there is none. The clone is placed below the donor and opens or
        /// closes the menu. An existing clone, found by name under the same parent, is reused, so
        /// repeated calls do not add more buttons.
        /// </summary>
        internal static void InjectPauseButton(PauseMenuMainPage page)
        {
            if (page == null)
                return;

            try
            {
                // Falls back to the resume button when the settings button is missing. With
                // neither, nothing is added.
                var donor = page.m_settingsButton != null ? page.m_settingsButton : page.m_resumeButton;
                if (donor == null)
                    return;

                var parent = donor.transform.parent;
                if (parent == null)
                    return;

                const string Tag = "PNI_PauseNatureItems";
                // Looked up by name, so each call after the first reuses the clone instead of
                // making another.
                var existing = parent.Find(Tag);
                GameObject go = existing != null ? existing.gameObject : null;

                if (go == null)
                {
                    go = UnityEngine.Object.Instantiate(donor.gameObject, parent, false);
                    go.name = Tag;

                    // LocalizedText components copied from the donor are removed before the label
                    // is set to a fixed text, so the copy does not carry the donor's localization.
                    foreach (var lt in go.GetComponentsInChildren<LocalizedText>(true))
                        UnityEngine.Object.Destroy(lt);

                    var label = go.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label != null)
                        label.text = "Nature Items";

                    var copyRt = go.GetComponent<RectTransform>();
                    var donorRt = donor.GetComponent<RectTransform>();
                    if (copyRt != null && donorRt != null)
                        copyRt.anchoredPosition = donorRt.anchoredPosition + new Vector2(0f, -224f);
                }

                var button = go.GetComponent<Button>();
                if (button != null)
                {
                    // Listeners are cleared and then added, so repeated calls leave exactly one
                    // Toggle listener added from code.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(Toggle);
                }

                // Shown or hidden by the pause-menu setting on each call, so turning the option
                // off hides the button the next time the page is enabled.
                go.SetActive(Plugin.GetShowPauseMenuButton());
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level, and the pause menu keeps working
                // without the button.
                Plugin.LogDebug($"Pause button inject failed: {ex.Message}");
            }
        }
    }
}
