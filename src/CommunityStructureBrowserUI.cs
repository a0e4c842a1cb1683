/*
 * Runs an in-game browser window for community structures. A static facade keeps one persistent
 * behaviour. That behaviour loads its layout from an asset bundle embedded in the assembly, binds
 * named nodes, and fills a pool of cloned cards from the catalog service. While open, it freezes
 * game time if a world is running, turns off outside UI raycasters and selectables, debounces
 * search input, pages in more entries as the list nears its bottom, and requests previews only for
 * cards near the viewport. Card controls write per-structure multipliers, per-layer spawn
 * overrides and install or disable actions; a structure reload waits until the window closes.
 * OnGameplayStarting tears all of it down, so the next use builds a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Custom_Structures
{
    /// <summary>
    /// Static entry point that other code calls. All UI state lives on a single BrowserUiBehaviour,
    /// created lazily by EnsureInstance and dropped by OnGameplayStarting.
    /// </summary>
    internal static class CommunityStructureBrowserUI
    {
        /// <summary>
        /// Kept so each new behaviour gets the same log source, including one rebuilt after
        /// OnGameplayStarting cleared the old instance.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// The one live behaviour, or null before the first use and right after OnGameplayStarting.
        /// </summary>
        private static BrowserUiBehaviour Instance;
        /// <summary>
        /// True only while FreezeGameTime has set the time scale to zero. RestoreGameTime reads it
        /// to undo just that change, and calling it again while already frozen does nothing.
        /// </summary>
        internal static bool IsTimeFrozen { get; private set; }

        /// <summary>
        /// False when no behaviour exists, so querying this never creates the UI.
        /// </summary>
        public static bool IsVisible
        {
            get { return Instance != null && Instance.Visible; }
        }

        /// <summary>
        /// Empty until a UI load has failed. Also empty when no behaviour exists yet.
        /// </summary>
        public static string LastError
        {
            get { return Instance == null ? string.Empty : Instance.LastError; }
        }

        /// <summary>
        /// True while the game's run settings or cloned settings menu is active. The browser
        /// refuses to open then and stops taking input if already open.
        /// </summary>
        internal static bool IsBlockingGameMenuActive
        {
            get { return BrowserUiBehaviour.IsBlockingGameMenuActive(); }
        }

        /// <summary>
        /// Creates the host object right away, so the F7 key polled in the behaviour's Update works
        /// on the main menu before any external call.
        /// </summary>
        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            EnsureInstance();
        }

        public static void Show()
        {
            // Opening is refused while a blocking game menu is up. The check runs before
            // EnsureInstance, so a refused Show creates nothing.
            if (IsBlockingGameMenuActive)
                return;

            EnsureInstance();
            Instance.SetVisible(true);
        }

        /// <summary>
        /// Never creates an instance just to hide it.
        /// </summary>
        public static void Hide()
        {
            if (Instance == null)
                return;

            Instance.SetVisible(false);
        }

        /// <summary>
        /// The blocking-menu check only stops opening. Closing a visible browser through Toggle is
        /// always allowed.
        /// </summary>
        public static void Toggle()
        {
            EnsureInstance();

            if (!Instance.Visible && IsBlockingGameMenuActive)
                return;

            Instance.SetVisible(!Instance.Visible);
        }

        /// <summary>
        /// Forces a catalog refresh even while hidden. The UI bundle is loaded first if needed,
        /// because the refresh callback rebuilds rows.
        /// </summary>
        public static void RefreshFromUi()
        {
            EnsureInstance();
            Instance.TriggerRefresh();
        }

        /// <summary>
        /// Stops catalog requests, then dismantles the UI before a run starts.
        /// </summary>
        internal static void OnGameplayStarting()
        {
            CommunityStructureBrowser.SuspendRequests();
            // Instance is cleared before Destroy because Unity destroys the object at the end of
            // the frame. Any facade call in between gets a fresh instance through EnsureInstance
            // instead of the dying one.
            var behaviour = Instance;
            Instance = null;
            if (behaviour != null)
            {
                // Runs synchronously so time, outside raycasters and selectables are restored, and
                // the bundle is unloaded, before the deferred Destroy. By the time OnDestroy runs
                // later, its own cleanup finds nothing left to do.
                behaviour.ReleaseForGameplay();
                UnityEngine.Object.Destroy(behaviour.gameObject);
            }
            // Shared preview caches are released after the behaviour's own preview service was
            // disposed in ReleaseForGameplay.
            CommunityStructurePreviewService.ReleaseSharedCaches();
        }

        /// <summary>
        /// Lazily builds the single behaviour. Its host survives scene loads, so one instance
        /// serves the main menu and worlds alike.
        /// </summary>
        private static void EnsureInstance()
        {
            if (Instance != null)
                return;

            var host = new GameObject("MoreStructures_CommunityBrowserUI");
            // Without this, a scene change would destroy the host and leave Instance pointing at a
            // destroyed object.
            UnityEngine.Object.DontDestroyOnLoad(host);
            Instance = host.AddComponent<BrowserUiBehaviour>();
            Instance.SetLogger(Logger);
        }

        /// <summary>
        /// Pauses the world while the browser is open, but only in a running world that is not
        /// already paused and allows pausing. On the main menu, or if the camera, pause handler or
        /// world is missing, time is left alone and IsTimeFrozen stays false.
        /// </summary>
        private static void FreezeGameTime()
        {
            if (IsTimeFrozen) return;
            if (MainMenuStructureBrowserButton.IsMainMenuActive()) return;

            PlayerCamera cam = PlayerCamera.main;
            PauseHandler pause = PauseHandler.main;
            if (cam == null || pause == null || WorldGeneration.world == null) return;
            // If the game is already paused or forbids pausing, time is not touched.
            // RestoreGameTime will then also leave it alone, because the flag stays false.
            if (PauseHandler.paused || pause.disallowPause) return;

            // The camera speed is written together with the time scale so that RestoreGameTime can
            // set both back.
            Time.timeScale = 0f;
            cam.curTimeScale = PlayerCamera.SpeedType.Fastest;
            IsTimeFrozen = true;
        }

        /// <summary>
        /// Undoes FreezeGameTime only if that method actually froze time. It sets the scale back to
        /// 1 and the camera speed to Normal.
        /// </summary>
        private static void RestoreGameTime()
        {
            if (!IsTimeFrozen) return;

            // The flag is cleared first, so repeated calls from SetVisible, ReleaseForGameplay and
            // OnDestroy change time at most once.
            IsTimeFrozen = false;
            Time.timeScale = 1f;

            if (PlayerCamera.main != null)
                PlayerCamera.main.curTimeScale = PlayerCamera.SpeedType.Normal;
        }

        /// <summary>
        /// Owns the whole browser: the loaded bundle, the canvas, the card pool and the caches.
        /// Update drives debounced search, preview requests and outside-input suppression each
        /// frame while the browser is visible.
        /// </summary>
        private sealed class BrowserUiBehaviour : MonoBehaviour
        {
            /// <summary>
            /// Added to each card's frequency slider. If the slider is disabled in the middle of a
            /// drag, for example because its card was hidden, list scrolling still comes back,
            /// since the pointer-up trigger may never fire.
            /// </summary>
            private sealed class SliderDragCaptureMarker : MonoBehaviour
            {
                public BrowserUiBehaviour Owner;

                private void OnDisable()
                {
                    if (Owner != null)
                        Owner.SetScrollListEnabled(true);
                }
            }
            /// <summary>
            /// Passed as the result limit to the catalog's cached browse and search, so the lists
            /// are never cut here. What is shown is limited by _visibleEntryLimit instead.
            /// </summary>
            private const int MaxEntries = int.MaxValue;

            private string _uiLoadError = string.Empty;
            /// <summary>
            /// Cards are shown 15 at a time. Scrolling to the bottom grows the limit by another 15
            /// until every loaded match is shown, and only then asks for the next catalog page.
            /// </summary>
            private const int InitialVisibleEntries = 15;
            private const int VisibleEntryBatchSize = 15;
            /// <summary>
            /// ScrollRect vertical position runs from 1 at the top to 0 at the bottom. Any position
            /// at or below 0.08 counts as the bottom and triggers loading more.
            /// </summary>
            private const float LoadMoreScrollThreshold = 0.08f;
            /// <summary>
            /// Search text is applied 0.18 s after the last keystroke. A keystroke at realtime
            /// 10.00 s schedules the search for 10.18 s; another at 10.10 s moves it to 10.28 s.
            /// </summary>
            private const float SearchDebounceSeconds = 0.18f;
            /// <summary>
            /// A search that finds nothing locally, even after the remote search, may page in at
            /// most two more catalog pages on its own.
            /// </summary>
            private const int MaxAutomaticSearchPages = 2;
            /// <summary>
            /// Preview visibility is checked at most once every 0.12 s of real time, instead of
            /// every frame.
            /// </summary>
            private const float PreviewVisibilityCheckSeconds = 0.12f;
            private const float SpawnTagTextPadding = 4f;
            private const KeyCode ToggleKey = KeyCode.F7;
            private const KeyCode CloseKey = KeyCode.Escape;
            private const float ReferenceCanvasWidth = 1920f;
            private const float ReferenceCanvasHeight = 1080f;
            private const string BundleResourceSuffix = "structurebrowserui";
            private const string BrowserRootName = "StructureBrowser";
            private const string CanvasHostName = "MoreStructures_CommunityBrowserUICanvas";
            private const string InputBlockerName = "MoreStructures_CommunityBrowserInputBlocker";
            private const string RunSettingsPath = "Canvas/RunSettings";
            private const string SettingsMenuClonePath = "Canvas/SettingsMenu(Clone)";
            /// <summary>
            /// Card frequency values within 0.08 of 1 snap to exactly 1. 1.05 becomes 1, while 0.91
            /// stays 0.91.
            /// </summary>
            private const float FrequencySnapToDefaultThreshold = 0.08f;

            private ManualLogSource _logger;
            private bool _uiLoadAttempted;
            private bool _uiLoadFailed;
            private AssetBundle _bundle;
            private GameObject _rootUi;
            private GameObject _canvasHost;
            private GameObject _inputBlocker;
            private RectTransform _canvasTransform;
            private Transform _rowsContainer;
            private GameObject _cardTemplate;
            private TextComponentAdapter _statusText;
            private TMP_InputField _searchInputTmp;
            private InputField _searchInputLegacy;
            private Button _exitButton;
            private Button _refreshButton;
            private ScrollRect _scrollRect;
            private Slider _globalStructureMultiSlider;
            private TextComponentAdapter _globalStructureMultiPercentText;
            private TMP_Text _globalStructureMultiLabelTmp;
            private Text _globalStructureMultiLabelLegacy;
            private string _searchQuery = string.Empty;
            private string _pendingSearchQuery = string.Empty;
            private int _visibleEntryLimit = InitialVisibleEntries;
            private CommunityStructurePreviewService _previewService;
            private bool _loadingNextCatalogPage;
            /// <summary>
            /// Real time at which the pending search text is applied, or -1 when nothing is
            /// pending.
            /// </summary>
            private float _searchApplyAtRealtime = -1f;
            /// <summary>
            /// Countdown of automatic page loads left for the current query. It is reset to
            /// MaxAutomaticSearchPages each time a new query is applied.
            /// </summary>
            private int _automaticSearchPagesRemaining;
            /// <summary>
            /// The last trimmed query sent to the remote search. The same query is not sent twice
            /// until a refresh clears this.
            /// </summary>
            private string _remoteSearchedQuery;
            private float _nextPreviewVisibilityCheckAt;
            /// <summary>
            /// Set when an install or disable succeeds. StructureLoader.ReloadStructures runs once,
            /// on the next close, instead of after every change.
            /// </summary>
            private bool _pendingStructureReloadOnClose;
            /// <summary>
            /// Paired with _previousRunSettingsScreenState. The screen's earlier active state is
            /// recorded only on the first forced activation and put back when the browser hides.
            /// </summary>
            private bool _forcedRunSettingsScreen;
            private bool _previousRunSettingsScreenState;
            /// <summary>
            /// Screen size the canvas scaler was last set up for. Update compares against it so the
            /// scaler is reconfigured only after a resolution change.
            /// </summary>
            private int _lastCanvasScreenWidth;
            private int _lastCanvasScreenHeight;
            private readonly List<RowView> _rows = new List<RowView>();
            /// <summary>
            /// Outside raycasters and selectables that this behaviour itself turned off. Only these
            /// are turned back on when the browser hides.
            /// </summary>
            private readonly List<GraphicRaycaster> _suppressedRaycasters = new List<GraphicRaycaster>();
            private readonly List<Selectable> _suppressedSelectables = new List<Selectable>();
            /// <summary>
            /// Parsed metadata keyed by remote id, ignoring case. _metadataCodeById keeps the code
            /// string each entry was parsed from, so a changed entry is parsed again.
            /// </summary>
            private readonly Dictionary<string, CommunityStructureMetadata> _metadataById = new Dictionary<string, CommunityStructureMetadata>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, string> _metadataCodeById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Sorted match lists keyed by trimmed query, ignoring case. Every path that changes
            /// the catalog, or whether an entry is enabled, clears it.
            /// </summary>
            private readonly Dictionary<string, List<CommunityStructureEntry>> _searchResultCache = new Dictionary<string, List<CommunityStructureEntry>>(StringComparer.OrdinalIgnoreCase);

            public bool Visible { get; private set; }
            public string LastError { get { return _uiLoadError; } }

            public void SetLogger(ManualLogSource logger)
            {
                _logger = logger;
            }

            /// <summary>
            /// The preview service is created here rather than on first open, so Resume and Pause
            /// always have a target.
            /// </summary>
            private void Awake()
            {
                _previewService = new CommunityStructurePreviewService(this);
            }

            /// <summary>
            /// Runs when the host is destroyed. After ReleaseForGameplay, the time flag and the
            /// suppressed lists are already cleared and the service is null, so this does nothing
            /// more.
            /// </summary>
            private void OnDestroy()
            {
                RestoreGameTime();
                _previewService?.Dispose();
                SetExternalRaycastersSuppressed(false);
                SetExternalSelectablesSuppressed(false);
            }

            /// <summary>
            /// Per-frame driver. Order matters: close on Escape, then decide whether interaction is
            /// allowed, then suppress outside input, then run the debounced work.
            /// </summary>
            private void Update()
            {
                // F7 is polled only on the main menu. In a world the facade's Show, Hide and
                // Toggle are the only way in.
                if (Input.GetKeyDown(ToggleKey) && MainMenuStructureBrowserButton.IsMainMenuActive())
                    SetVisible(!Visible);

                if (!Visible)
                    return;

                // Runs only while visible, so a resolution change made while hidden is applied on
                // the next visible frame.
                RefreshCanvasScalingIfNeeded();

                // While a game settings menu covers the browser, Escape is left to that menu, and
                // the browser stops taking input so the menu can be used.
                bool blockingMenuActive = IsBlockingGameMenuActive();
                if (!blockingMenuActive && Input.GetKeyDown(CloseKey))
                {
                    SetVisible(false);
                    return;
                }

                SetBrowserInteractable(!blockingMenuActive);

                // The outside raycasters and selectables are released so the game's menu works.
                // Once the menu closes, the Enforce calls below turn them off again on the next
                // frame.
                if (blockingMenuActive)
                {
                    SetExternalRaycastersSuppressed(false);
                    SetExternalSelectablesSuppressed(false);
                    return;
                }

                // The Enforce calls catch any UI the game enabled or spawned since the last frame
                // and add it to the lists, so it is restored on hide.
                EnforceExternalRaycastersDisabled();
                EnforceExternalSelectablesDisabled();

                // Both use real time because Time.time stops advancing while FreezeGameTime holds
                // the time scale at zero.
                ApplyPendingSearchIfReady();
                RequestVisiblePreviewsIfReady();
            }

            /// <summary>
            /// Single place that opens or closes the browser. Opening can be refused by a blocking
            /// menu or a failed bundle load; in that case Visible and all other state stay as they
            /// were.
            /// </summary>
            public void SetVisible(bool visible)
            {
                bool wasVisible = Visible;

                if (visible)
                {
                    // Checked before the bundle load, so a refused open costs nothing.
                    if (IsBlockingGameMenuActive())
                        return;

                    EnsureUiLoaded();
                    if (_uiLoadFailed)
                    {
                        _logger?.LogError("Cannot open Community Browser UI: " + _uiLoadError);
                        return;
                    }

                    // The preview service is resumed before the rows rebuild below, so newly
                    // visible cards can request previews right away.
                    _previewService?.Resume();
                    FreezeGameTime();
                }

                Visible = visible;
                // The main-menu button's click is disabled while the browser is open, and enabled
                // again when it closes.
                MainMenuStructureBrowserButton.SetClickActionEnabled(!Visible);

                // Never keep the browser fully non-interactable while hidden; if the game
                // toggled an outside raycaster off during close, the next open would be dead.
                SetBrowserInteractable(true);

                // Passing Visible covers both directions. Opening disables and records outside
                // input; closing re-enables exactly what was recorded.
                SetExternalRaycastersSuppressed(Visible);
                SetExternalSelectablesSuppressed(Visible);

                // The blocker and the root UI are null if the bundle never loaded, which only
                // happens on the hide path here.
                if (_inputBlocker != null)
                    _inputBlocker.SetActive(Visible);

                if (_rootUi != null)
                    _rootUi.SetActive(Visible);

                // The first open with an empty catalog starts a fetch. Otherwise the cards are
                // rebuilt from the cached catalog, which also updates the status text and the
                // multiplier label.
                if (Visible && CommunityStructureBrowser.CachedCount == 0 && !CommunityStructureBrowser.IsRefreshingCatalog)
                    TriggerRefresh();
                else if (Visible)
                    RebuildRows();

                if (!Visible)
                    RestoreGameTime();

                // The deferred reload runs only on a real visible-to-hidden change, so hiding an
                // already hidden browser does not reload structures.
                if (wasVisible && !Visible && _pendingStructureReloadOnClose)
                {
                    StructureLoader.ReloadStructures();
                    _pendingStructureReloadOnClose = false;
                }

                // Preview work is paused on close, and the pending flags are cleared. Without the
                // reset, a callback dropped while paused would leave a card flagged as requested
                // and never ask again.
                if (wasVisible && !Visible)
                {
                    _previewService?.Pause();
                    ResetPendingPreviewRequests();
                }
            }

            /// <summary>
            /// Synchronous teardown before gameplay. It restores game state, destroys every created
            /// object, unloads the bundle and clears all references and caches, without waiting for
            /// Unity's deferred Destroy.
            /// </summary>
            public void ReleaseForGameplay()
            {
                Visible = false;
                RestoreGameTime();
                _loadingNextCatalogPage = false;
                _searchApplyAtRealtime = -1f;
                MainMenuStructureBrowserButton.SetClickActionEnabled(true);
                SetExternalRaycastersSuppressed(false);
                SetExternalSelectablesSuppressed(false);
                _previewService?.Dispose();
                _previewService = null;
                if (_rootUi != null)
                    Destroy(_rootUi);
                if (_inputBlocker != null)
                    Destroy(_inputBlocker);
                if (_canvasHost != null)
                    Destroy(_canvasHost);
                // Unload(false) frees the bundle itself but not assets already loaded from it. The
                // instances built from it were destroyed just above.
                if (_bundle != null)
                    _bundle.Unload(false);
                _bundle = null;
                _rootUi = null;
                _canvasHost = null;
                _inputBlocker = null;
                _canvasTransform = null;
                _rowsContainer = null;
                _cardTemplate = null;
                _statusText = null;
                _searchInputTmp = null;
                _searchInputLegacy = null;
                _exitButton = null;
                _refreshButton = null;
                _scrollRect = null;
                _globalStructureMultiSlider = null;
                _globalStructureMultiPercentText = null;
                _globalStructureMultiLabelTmp = null;
                _globalStructureMultiLabelLegacy = null;
                _rows.Clear();
                _suppressedRaycasters.Clear();
                _suppressedSelectables.Clear();
                _metadataById.Clear();
                _metadataCodeById.Clear();
                _searchResultCache.Clear();
                // The load flags are reset, so a later EnsureUiLoaded on this object would rebuild
                // everything from scratch instead of treating the load as done or failed.
                _uiLoadAttempted = false;
                _uiLoadFailed = false;
                _uiLoadError = string.Empty;
            }

            /// <summary>
            /// While the browser is visible, keeps the pre-run settings screen active. When it
            /// hides, puts the screen back to its recorded state. Returns early if there is no
            /// pre-run script or screen.
            /// </summary>
            private void SyncMainMenuRunSettingsScreen(bool browserVisible)
            {
                PreRunScript preRun = PreRunScript.instance;
                if (preRun == null || preRun.runSettingsScreen == null)
                    return;

                if (browserVisible)
                {
                    if (!_forcedRunSettingsScreen)
                    {
                        // Recorded only on the first call while visible, so repeated calls do not
                        // capture the state this method itself forced.
                        _previousRunSettingsScreenState = preRun.runSettingsScreen.activeSelf;
                        _forcedRunSettingsScreen = true;
                    }

                    if (!preRun.runSettingsScreen.activeSelf)
                        preRun.runSettingsScreen.SetActive(true);

                    return;
                }

                if (_forcedRunSettingsScreen)
                {
                    preRun.runSettingsScreen.SetActive(_previousRunSettingsScreenState);
                    _forcedRunSettingsScreen = false;
                }
            }

            /// <summary>
            /// Starts a full catalog refresh. Nothing happens if the UI failed to load, and a
            /// second refresh is refused while one is running.
            /// </summary>
            public void TriggerRefresh()
            {
                EnsureUiLoaded();
                if (_uiLoadFailed)
                    return;

                if (CommunityStructureBrowser.IsRefreshingCatalog)
                {
                    SetStatus("Catalog refresh already running.");
                    return;
                }

                SetStatus("Refreshing community catalog...");
                // Search results and the remote-search marker are dropped before the request, so
                // queries are worked out again against the new catalog.
                _searchResultCache.Clear();
                _remoteSearchedQuery = null;
                // The callback sets the status even on failure. Previews, parsed metadata and rows
                // are rebuilt only after a successful refresh.
                CommunityStructureBrowser.RefreshCatalog((success, message) =>
                {
                    SetStatus(message);
                    if (success)
                    {
                        // Previews and metadata are cleared before RebuildRows, because entries
                        // may keep their ids while changing content.
                        ClearRowPreviews();
                        _previewService?.InvalidateCache();
                        ResetMetadataCache();
                        RebuildRows();
                    }
                });
            }

            /// <summary>
            /// Loads and binds the UI once. _uiLoadAttempted is set before any work, so a failed
            /// load is not retried until ReleaseForGameplay clears both flags. Every failure goes
            /// through FailLoad and leaves _uiLoadFailed set.
            /// </summary>
            private void EnsureUiLoaded()
            {
                if (_uiLoadAttempted)
                    return;

                _uiLoadAttempted = true;

                try
                {
                    byte[] bytes = LoadBundleBytesFromEmbeddedResource();
                    if (bytes == null || bytes.Length == 0)
                    {
                        FailLoad("Embedded resource 'structurebrowserui' was not found or empty.");
                        return;
                    }

                    // The embedded bytes are loaded synchronously from memory, so the UI is ready
                    // within the same call.
                    _bundle = AssetBundle.LoadFromMemory(bytes);
                    if (_bundle == null)
                    {
                        FailLoad("AssetBundle.LoadFromMemory failed for embedded resource 'structurebrowserui'.");
                        return;
                    }

                    // The prefab is looked up by the root name first. If no asset has that name,
                    // the first GameObject asset in the bundle is used.
                    GameObject prefab = _bundle.LoadAsset<GameObject>(BrowserRootName);
                    if (prefab == null)
                        prefab = _bundle.LoadAllAssets<GameObject>().FirstOrDefault();

                    if (prefab == null)
                    {
                        FailLoad("No GameObject prefab found in embedded structurebrowserui bundle.");
                        return;
                    }

                    EnsureCanvasHost();
                    EnsureInputBlocker();
                    // The canvas host and the input blocker must exist first, because the root is
                    // parented under _canvasTransform.
                    _rootUi = Instantiate(prefab, _canvasTransform, false);
                    _rootUi.name = BrowserRootName;
                    // The root starts inactive. SetVisible activates it together with the input
                    // blocker.
                    _rootUi.SetActive(false);
                    // The blocker is moved to first sibling and the root here to last, so the root
                    // draws above the full-screen blocker and gets clicks before it.
                    _rootUi.transform.SetAsLastSibling();
                    BindUi(_rootUi.transform);
                    SetStatus("Community browser ready.");
                }
                catch (Exception ex)
                {
                    FailLoad("Exception while loading community browser bundle: " + ex.Message);
                }
            }

            /// <summary>
            /// Resolves the named nodes of the bundle layout and wires their events. Each required
            /// node that is missing calls FailLoad and stops; fields not reached yet stay null, and
            /// _uiLoadFailed blocks opening.
            /// </summary>
            private void BindUi(Transform root)
            {
                // The exact path is tried first. A depth-first search by name is the fallback for
                // layouts with a different nesting.
                _rowsContainer = FindByPath(root, "Content/Scroll View/Viewport/RowsContainer") ?? FindRequired(root, "RowsContainer");
                if (_rowsContainer == null) return;

                // The card template is a child named StructureCard, otherwise the container's
                // first child. If neither exists, a separate StructureCard asset is instantiated
                // into the container.
                Transform rowTemplate = FindOptional(_rowsContainer, "StructureCard") ?? (_rowsContainer.childCount > 0 ? _rowsContainer.GetChild(0) : null);

                if (rowTemplate == null && _bundle != null)
                {
                    GameObject prefab = _bundle.LoadAsset<GameObject>("StructureCard");
                    if (prefab != null)
                    {
                        GameObject templateInstance = Instantiate(prefab, _rowsContainer);
                        templateInstance.name = "StructureCard";
                        templateInstance.SetActive(false);
                        rowTemplate = templateInstance.transform;
                    }
                }

                if (rowTemplate == null)
                {
                    LogChildren(_rowsContainer, "RowsContainer children while searching for StructureCard");
                    FailLoad("Required UI node 'StructureCard' not found in StructureBrowser bundle.");
                    return;
                }
                // The template stays hidden and is only used as a clone source. EnsureRowCount
                // activates each clone.
                _cardTemplate = rowTemplate.gameObject;
                _cardTemplate.SetActive(false);

                // The status label may be under any of three names. If none is found, SetStatus
                // quietly does nothing.
                _statusText = TextComponentAdapter.FindOptional(root, "StatusText")
                    ?? TextComponentAdapter.FindOptional(root, "Status")
                    ?? TextComponentAdapter.FindOptional(root, "ContentLabel");

                Transform searchBar = FindRequired(root, "SearchBar");
                if (searchBar == null) return;

                // Both input field kinds are looked up. The TMP field takes priority when wiring
                // below; only one of them has to exist.
                _searchInputTmp = searchBar.GetComponentInChildren<TMP_InputField>(true);
                _searchInputLegacy = searchBar.GetComponentInChildren<InputField>(true);
                if (_searchInputTmp == null && _searchInputLegacy == null)
                {
                    FailLoad("SearchBar is missing TMP_InputField/InputField.");
                    return;
                }

                Transform exitButton = FindRequired(root, "ExitButton");
                if (exitButton == null) return;

                _exitButton = exitButton.GetComponent<Button>();
                if (_exitButton == null)
                {
                    FailLoad("ExitButton is missing Button component.");
                    return;
                }

                // Listeners on the button are replaced, not added to, so no handler is left over
                // from the bundle's own setup.
                _exitButton.onClick.RemoveAllListeners();
                _exitButton.onClick.AddListener(() => SetVisible(false));

                // The refresh button is optional. Without it, only the first-open path and the
                // facade's RefreshFromUi start a catalog refresh.
                Transform refreshButton = FindOptional(root, "RefreshButton");
                if (refreshButton != null)
                {
                    _refreshButton = refreshButton.GetComponent<Button>();
                    if (_refreshButton != null)
                    {
                        _refreshButton.onClick.RemoveAllListeners();
                        _refreshButton.onClick.AddListener(TriggerRefresh);
                    }
                }

                _scrollRect = root.GetComponentInChildren<ScrollRect>(true);
                if (_scrollRect != null)
                {
                    // A large sensitivity makes one mouse-wheel step move the card list a
                    // noticeable distance.
                    _scrollRect.scrollSensitivity = 240f;
                    _scrollRect.onValueChanged.RemoveAllListeners();
                    _scrollRect.onValueChanged.AddListener(_ => OnScrollValueChanged());
                }

                // The placeholder shows the search syntax that the catalog's cached search is
                // given. Typing only records the text; the search runs after the debounce in
                // Update.
                if (_searchInputTmp != null)
                {
                    var ph = _searchInputTmp.placeholder as TMP_Text;
                    if (ph != null)
                        ph.text = "Search name:, author:, id:, score>=, installed:, enabled:";
                    _searchInputTmp.onValueChanged.RemoveAllListeners();
                    _searchInputTmp.onValueChanged.AddListener(OnSearchChanged);
                }
                else if (_searchInputLegacy != null)
                {
                    var ph = _searchInputLegacy.placeholder as Text;
                    if (ph != null)
                        ph.text = "Search name:, author:, id:, score>=, installed:, enabled:";
                    _searchInputLegacy.onValueChanged.RemoveAllListeners();
                    _searchInputLegacy.onValueChanged.AddListener(OnSearchChanged);
                }

                Transform multiObj = FindOptional(root, "GlobalStructureMultiSlider");
                if (multiObj != null)
                    _globalStructureMultiSlider = multiObj.GetComponent<Slider>() ?? multiObj.GetComponentInChildren<Slider>(true);

                // The label is resolved before WireGlobalMultiplierControls, because wiring writes
                // the label text at once.
                _globalStructureMultiPercentText = TextComponentAdapter.FindOptional(root, "PercentText");
                ResolveGlobalMultiplierLabel(root);
                WireGlobalMultiplierControls();
                // Runs last, on the root, so clicks on empty parts of the panel land on the panel
                // itself.
                EnsureInputCapture(root);
            }

            /// <summary>
            /// Records the latest text and pushes the apply time forward. Fast typing therefore
            /// leads to a single search after the last keystroke.
            /// </summary>
            private void OnSearchChanged(string value)
            {
                _pendingSearchQuery = value ?? string.Empty;
                _searchApplyAtRealtime = Time.realtimeSinceStartup + SearchDebounceSeconds;
                SetStatus("Searching...");
            }

            /// <summary>
            /// Applies the debounced query once its time has passed. A query that differs from the
            /// current one only in case or surrounding spaces changes nothing.
            /// </summary>
            private void ApplyPendingSearchIfReady()
            {
                if (_searchApplyAtRealtime < 0f || Time.realtimeSinceStartup < _searchApplyAtRealtime)
                    return;

                _searchApplyAtRealtime = -1f;
                string newQuery = (_pendingSearchQuery ?? string.Empty).Trim();
                if (string.Equals((_searchQuery ?? string.Empty).Trim(), newQuery, StringComparison.OrdinalIgnoreCase))
                    return;

                // The untrimmed text is stored. Every consumer trims it again, so "tree " and
                // "tree" find the same cached results.
                _searchQuery = _pendingSearchQuery ?? string.Empty;
                _visibleEntryLimit = InitialVisibleEntries;
                // Each new query gets a fresh page budget, the first 15 cards, and the scroll
                // position back at the top.
                _automaticSearchPagesRemaining = MaxAutomaticSearchPages;
                ResetScrollToTop();
                RebuildRows();
                // Called after the rebuild, so it sees the local match count for the new query
                // before deciding on remote search or paging.
                EnsureSearchHasResultsLoaded();
            }

            private void ResetMetadataCache()
            {
                _metadataById.Clear();
                _metadataCodeById.Clear();
            }

            private void ClearRowPreviews()
            {
                for (int i = 0; i < _rows.Count; i++)
                    _rows[i]?.ClearPreview();
            }

            private void ResetPendingPreviewRequests()
            {
                for (int i = 0; i < _rows.Count; i++)
                {
                    if (_rows[i] != null)
                        _rows[i].PreviewRequested = false;
                }
            }

            /// <summary>
            /// Returns cached metadata when the entry's id is known and its code string is
            /// unchanged; otherwise parses it again. A parse result without a remote id is returned
            /// but not cached, so it is parsed on every bind.
            /// </summary>
            private CommunityStructureMetadata GetOrParseMetadata(CommunityStructureEntry entry)
            {
                string remoteId = entry?.Id ?? string.Empty;
                string code = entry?.Code ?? string.Empty;
                CommunityStructureMetadata metadata;
                string cachedCode;
                // The code comparison is ordinal: an entry whose code changed in any way,
                // including case, is parsed again.
                if (_metadataById.TryGetValue(remoteId, out metadata)
                    && _metadataCodeById.TryGetValue(remoteId, out cachedCode)
                    && string.Equals(cachedCode, code, StringComparison.Ordinal))
                {
                    return metadata;
                }

                var parsed = CommunityStructureMetadataParser.Parse(entry);
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.RemoteId))
                    return parsed;

                // Caching uses the parsed RemoteId, while the lookup above uses entry.Id. Entries
                // whose two ids differ will not hit the cache.
                _metadataById[parsed.RemoteId] = parsed;
                _metadataCodeById[parsed.RemoteId] = code;
                // The parsed definition name is saved to local prefs. Prefs lookups by definition
                // name then work for this structure.
                if (!string.IsNullOrWhiteSpace(parsed.DefinitionName))
                    CommunityStructureLocalPrefs.SetRemoteDefinitionName(parsed.RemoteId, parsed.DefinitionName);
                return parsed;
            }

            /// <summary>
            /// Fills the card pool from the current matches, limited to _visibleEntryLimit. It also
            /// writes the match-count status and redraws the multiplier label. Cards are reused,
            /// never destroyed.
            /// </summary>
            private void RebuildRows()
            {
                if (_uiLoadFailed || _rowsContainer == null || _cardTemplate == null)
                    return;

                var allMatches = GetCurrentMatches();
                // With 40 matches and a limit of 15, the first 15 are bound. After one scroll
                // batch the limit is 30, so the first 30 are bound.
                var matches = allMatches.Take(Math.Min(_visibleEntryLimit, allMatches.Count)).ToList();
                EnsureRowCount(matches.Count);

                for (int i = 0; i < matches.Count; i++)
                {
                    BindRow(_rows[i], matches[i]);
                    _rows[i].Root.SetActive(true);
                }

                // Leftover pooled cards are hidden and lose their previews. Their flags are
                // cleared so a later rebind asks again.
                for (int i = matches.Count; i < _rows.Count; i++)
                {
                    _rows[i].PreviewRequested = false;
                    _rows[i].ClearPreview();
                    _rows[i].Root.SetActive(false);
                }

                // With no matches, the status says whether more pages exist on the server.
                // Otherwise the count is shown only while no refresh or install is running, so
                // progress messages are not overwritten.
                if (matches.Count == 0)
                {
                    string message = CommunityStructureBrowser.HasMoreCatalogEntries
                        ? "No matches in the loaded catalog pages. Refine or clear the search to browse farther."
                        : "No entries found. Refresh catalog or adjust search.";
                    SetStatus(message);
                }
                else if (!CommunityStructureBrowser.IsRefreshingCatalog && !CommunityStructureBrowser.IsMutatingStructure)
                {
                    // The scroll hint appears when more cards are loaded than shown, or the server
                    // has more pages.
                    string moreToken = CommunityStructureBrowser.HasMoreCatalogEntries || matches.Count < allMatches.Count
                        ? " Scroll down for more."
                        : string.Empty;
                    SetStatus(string.Format("Showing {0} of {1} loaded structure(s).{2}", matches.Count, allMatches.Count, moreToken));
                }

                UpdateGlobalMultiplierLabelText(WorldGenerationPatcher.StructureMultiplier);
                // Zero makes the next Update run the preview visibility pass right away, instead
                // of waiting up to 0.12 s.
                _nextPreviewVisibilityCheckAt = 0f;
            }

            /// <summary>
            /// Grows the pool by cloning the hidden template and never shrinks it. The
            /// StructureCard_ name prefix is what IsLevelCardFrequencySlider looks for.
            /// </summary>
            private void EnsureRowCount(int count)
            {
                while (_rows.Count < count)
                {
                    GameObject clone = Instantiate(_cardTemplate, _rowsContainer);
                    clone.name = "StructureCard_" + _rows.Count;
                    clone.SetActive(true);
                    _rows.Add(RowView.Bind(clone.transform, _logger));
                }
            }

            /// <summary>
            /// Turns the browser's own canvas raycaster and its CanvasGroups on or off together, so
            /// the panel and the blocker stop taking clicks while a game menu covers them.
            /// </summary>
            private void SetBrowserInteractable(bool interactable)
            {
                if (_canvasHost != null)
                {
                    var raycaster = _canvasHost.GetComponent<GraphicRaycaster>();
                    if (raycaster != null)
                        raycaster.enabled = interactable;
                }

                SetCanvasGroupInteractable(_rootUi, interactable);
                SetCanvasGroupInteractable(_inputBlocker, interactable);
            }

            /// <summary>
            /// The group is added on demand, so the call works on layouts that had no CanvasGroup.
            /// </summary>
            private static void SetCanvasGroupInteractable(GameObject target, bool interactable)
            {
                if (target == null)
                    return;

                var group = target.GetComponent<CanvasGroup>();
                if (group == null)
                    group = target.AddComponent<CanvasGroup>();

                group.blocksRaycasts = interactable;
                group.interactable = interactable;
            }

            /// <summary>
            /// Looks the two menus up by full hierarchy path each time it is called.
            /// </summary>
            internal static bool IsBlockingGameMenuActive()
            {
                return IsActiveGameObjectAtPath(RunSettingsPath) || IsActiveGameObjectAtPath(SettingsMenuClonePath);
            }

            private static bool IsActiveGameObjectAtPath(string path)
            {
                var go = GameObject.Find(path);
                return go != null && go.activeInHierarchy;
            }

            /// <summary>
            /// The trimmed query is the cache key. An empty query browses the whole cached catalog;
            /// any other query runs the cached search. Either result is ordered enabled-first
            /// before being stored.
            /// </summary>
            private List<CommunityStructureEntry> GetCurrentMatches()
            {
                string query = (_searchQuery ?? string.Empty).Trim();
                List<CommunityStructureEntry> cached;
                if (_searchResultCache.TryGetValue(query, out cached))
                    return cached;

                // The stored list reflects enabled states at the time it was built. Install and
                // disable clear the cache so the order is worked out again.
                var results = string.IsNullOrWhiteSpace(query)
                    ? SortEntriesEnabledFirst(CommunityStructureBrowser.BrowseCached(MaxEntries))
                    : SortEntriesEnabledFirst(CommunityStructureBrowser.SearchCached(query, MaxEntries));

                _searchResultCache[query] = results;
                return results;
            }

            /// <summary>
            /// Fires on every scroll change. It acts only when the list is at or below the bottom
            /// threshold.
            /// </summary>
            private void OnScrollValueChanged()
            {
                if (!Visible || _scrollRect == null)
                    return;

                if (_scrollRect.verticalNormalizedPosition > LoadMoreScrollThreshold)
                    return;

                LoadMoreVisibleEntries();
            }

            /// <summary>
            /// Shows another batch of already loaded matches before asking the server for a page.
            /// With 22 matches and a limit of 15, the limit becomes 22, not 30.
            /// </summary>
            private void LoadMoreVisibleEntries()
            {
                var matches = GetCurrentMatches();
                if (_visibleEntryLimit < matches.Count)
                {
                    _visibleEntryLimit = Math.Min(_visibleEntryLimit + VisibleEntryBatchSize, matches.Count);
                    RebuildRows();
                    return;
                }

                // Reached only when every loaded match is visible. RequestNextCatalogPage's own
                // guards make repeated scroll events during a load do nothing.
                RequestNextCatalogPage();
            }

            /// <summary>
            /// Looks for results in a fixed order: loaded matches, then one remote search per
            /// query, then automatic page loads within the query's budget. Paging callbacks call
            /// this again, so the loop ends when a match appears, the budget runs out or the server
            /// has no more pages.
            /// </summary>
            private void EnsureSearchHasResultsLoaded()
            {
                if (string.IsNullOrWhiteSpace(_searchQuery))
                    return;

                if (GetCurrentMatches().Count > 0)
                    return;

                // A remote search that starts returns here. Its callback comes back to this
                // method, where TryStartRemoteSearch then returns false for the same query, so
                // paging can follow.
                if (TryStartRemoteSearch())
                    return;

                if (!CommunityStructureBrowser.HasMoreCatalogEntries)
                    return;

                // With a budget of 2, at most two pages are loaded this way per applied query.
                RequestNextCatalogPage(automaticSearch: true);
            }

            /// <summary>
            /// Returns true only when it sent a request. An empty query, a query already sent, or a
            /// running refresh or remote search makes it return false, so the caller falls through
            /// to paging.
            /// </summary>
            private bool TryStartRemoteSearch()
            {
                string query = (_searchQuery ?? string.Empty).Trim();
                if (query.Length == 0
                    || string.Equals(_remoteSearchedQuery, query, StringComparison.OrdinalIgnoreCase)
                    || CommunityStructureBrowser.IsRefreshingCatalog
                    || CommunityStructureBrowser.IsSearchingRemoteCatalog)
                {
                    return false;
                }

                // Marked before the request, so overlapping calls for the same query do not send
                // it twice.
                _remoteSearchedQuery = query;
                SetStatus("Searching all published structures...");
                CommunityStructureBrowser.SearchRemoteCatalog(query, (success, message) =>
                {
                    SetStatus(message);
                    _searchResultCache.Clear();
                    RebuildRows();
                    // If the user typed a new query while the request ran, the chain stops here.
                    // The new query starts its own chain after its debounce.
                    if (string.Equals((_searchQuery ?? string.Empty).Trim(), query, StringComparison.OrdinalIgnoreCase))
                        EnsureSearchHasResultsLoaded();
                });
                return true;
            }

            /// <summary>
            /// Loads one more catalog page unless one is already loading, a refresh is running or
            /// the server has no more. An automatic call also spends one unit of the query's budget
            /// first and stops at zero.
            /// </summary>
            private void RequestNextCatalogPage(bool automaticSearch = false)
            {
                if (_loadingNextCatalogPage
                    || CommunityStructureBrowser.IsRefreshingCatalog
                    || !CommunityStructureBrowser.HasMoreCatalogEntries)
                {
                    return;
                }

                // Scroll-triggered calls pass false and do not touch the budget. Only
                // search-driven paging is limited.
                if (automaticSearch)
                {
                    if (_automaticSearchPagesRemaining <= 0)
                        return;
                    _automaticSearchPagesRemaining--;
                }

                _loadingNextCatalogPage = true;
                SetStatus("Loading more community structures...");
                CommunityStructureBrowser.LoadNextCatalogPage((success, message) =>
                {
                    _loadingNextCatalogPage = false;
                    SetStatus(message);

                    if (success)
                    {
                        _searchResultCache.Clear();
                        // When browsing without a query, the new page is shown at once by growing
                        // the limit by one batch, capped at the cached count. A search keeps its
                        // limit and relies on further scrolling.
                        if (string.IsNullOrWhiteSpace(_searchQuery))
                            _visibleEntryLimit = Math.Min(_visibleEntryLimit + VisibleEntryBatchSize, CommunityStructureBrowser.CachedCount);

                        RebuildRows();

                        // Continue paging until the active filter has at least one visible
                        // result or the remote catalog is exhausted.
                        if (automaticSearch)
                            EnsureSearchHasResultsLoaded();
                    }
                });
            }

            private void ResetScrollToTop()
            {
                if (_scrollRect == null)
                    return;

                _scrollRect.verticalNormalizedPosition = 1f;
            }
            /// <summary>
            /// Fills one pooled card from an entry and replaces all of its event handlers. The
            /// preview is kept only when the card still shows the same id and content hash. A null
            /// entry, card or metadata leaves the card as it was.
            /// </summary>
            private void BindRow(RowView row, CommunityStructureEntry entry)
            {
                if (row == null || row.Root == null || entry == null)
                    return;

                var metadata = GetOrParseMetadata(entry);
                if (metadata == null)
                    return;

                // Computed before the fields below are overwritten, because it compares the old
                // binding with the new one.
                bool sameEntry = string.Equals(row.BoundRemoteId, metadata.RemoteId, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(row.BoundContentHash, metadata.ContentHash, StringComparison.OrdinalIgnoreCase);

                row.BoundRemoteId = metadata.RemoteId;
                row.BoundEntry = entry;
                row.BoundMetadata = metadata;
                row.BoundContentHash = metadata.ContentHash;
                row.BoundDefinitionName = metadata.DefinitionName;

                row.NameText?.Set(metadata.DisplayName + "\n<color=grey>By " + metadata.Author + "</color>");
                row.SizeTagText?.Set(string.Format("Size {0}x{1}", metadata.Width, metadata.Height));
                row.ObjectTagText?.Set(string.Format("Objects {0}", metadata.ObjectCount));
                row.ItemTagText?.Set(string.Format("Items {0}", metadata.ItemCount));
                UpdateSpawnText(row, metadata);
                EnsureSpawnTagEditor(row);
                UpdateActionButton(row, entry);

                // The stored per-structure multiplier is clamped to the slider range before
                // display. A stored 7 shows as 5 without being rewritten.
                float rowMultiplier = CommunityStructureLocalPrefs.GetStructureMultiplier(metadata.RemoteId, metadata.DefinitionName);
                if (row.FrequencySlider != null)
                {
                    // Setup runs on every bind. The travel fix and the drag marker check for work
                    // already done, so repeated binds change nothing further.
                    NormalizeCardFrequencySliderTravel(row.FrequencySlider);
                    ConfigureFrequencySlider(row.FrequencySlider);
                    EnsureFrequencySliderDragCapture(row.FrequencySlider);
                    float rowValue = Mathf.Clamp(rowMultiplier, row.FrequencySlider.minValue, row.FrequencySlider.maxValue);
                    row.FrequencySlider.SetValueWithoutNotify(rowValue);
                    // Listeners are replaced on each bind. The lambdas capture this binding's
                    // metadata, so a pooled card never writes to the structure it showed before.
                    row.FrequencySlider.onValueChanged.RemoveAllListeners();
                    row.FrequencySlider.onValueChanged.AddListener(value =>
                    {
                        // Values near 1 snap to exactly 1 and are pushed back without
                        // notification, so the handle jumps to 1 without raising this handler
                        // again.
                        float safeValue = SnapFrequencyValue(Mathf.Clamp(value, row.FrequencySlider.minValue, row.FrequencySlider.maxValue));
                        if (!Mathf.Approximately(safeValue, value))
                            row.FrequencySlider.SetValueWithoutNotify(safeValue);

                        // Saving also redraws this card's spawn numbers and the global estimate,
                        // since both include the per-structure multiplier.
                        CommunityStructureLocalPrefs.SetStructureMultiplier(metadata.RemoteId, metadata.DefinitionName, safeValue);
                        UpdateSpawnText(row, metadata);
                        UpdateGlobalMultiplierLabelText(WorldGenerationPatcher.StructureMultiplier);
                    });
                }

                if (row.ActionButton != null)
                {
                    // Disabled while any install or disable is running. The click handler checks
                    // again, because an install can start after this bind.
                    row.ActionButton.interactable = !CommunityStructureBrowser.IsMutatingStructure;
                    row.ActionButton.onClick.RemoveAllListeners();
                    row.ActionButton.onClick.AddListener(() =>
                    {
                        if (CommunityStructureBrowser.IsMutatingStructure)
                            return;

                        // The button toggles: an enabled structure is disabled, anything else is
                        // downloaded and installed.
                        if (CommunityStructureBrowser.IsEnabled(entry.Id, metadata.DefinitionName))
                        {
                            SetStatus("Disabling '" + metadata.DisplayName + "'...");
                            row.ActionButton.interactable = false;
                            CommunityStructureBrowser.DisableInstalled(entry.Id, metadata.DefinitionName, (success, message) =>
                            {
                                SetStatus(message);
                                if (success)
                                {
                                    // Success flags a structure reload for the next close and
                                    // drops cached matches. Rows are rebuilt either way, so the
                                    // button becomes clickable again.
                                    _pendingStructureReloadOnClose = true;
                                    _searchResultCache.Clear();
                                }
                                RebuildRows();
                            });
                            return;
                        }

                        SetStatus("Installing '" + metadata.DisplayName + "'...");
                        row.ActionButton.interactable = false;
                        CommunityStructureBrowser.DownloadAndInstall(entry.Id, (success, message) =>
                        {
                            if (success)
                            {
                                // The definition name is saved again after installing, so enabled
                                // checks that use it find the structure.
                                CommunityStructureLocalPrefs.SetRemoteDefinitionName(metadata.RemoteId, metadata.DefinitionName);
                                _pendingStructureReloadOnClose = true;
                                _searchResultCache.Clear();
                            }
                            SetStatus(message);
                            RebuildRows();
                        });
                    });
                }
                // A changed binding drops the old picture. The same binding that lost its texture,
                // for example scrolled off and cleared, may ask again.
                if (!sameEntry)
                {
                    row.ClearPreview();
                    row.PreviewRequested = false;
                }
                else if (!row.HasPreview)
                    row.PreviewRequested = false;
            }

            /// <summary>
            /// Throttled pass over active cards. Cards outside the viewport band lose their
            /// preview; visible cards without one request it once. Preview keys of visible cards
            /// are handed to the service so it can trim its memory cache to them.
            /// </summary>
            private void RequestVisiblePreviewsIfReady()
            {
                if (_previewService == null || _scrollRect == null || Time.realtimeSinceStartup < _nextPreviewVisibilityCheckAt)
                    return;

                _nextPreviewVisibilityCheckAt = Time.realtimeSinceStartup + PreviewVisibilityCheckSeconds;
                RectTransform viewport = _scrollRect.viewport;
                // Keys are collected for every visible card, including those that already have a
                // preview, so their cached images survive the trim.
                var activePreviewKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < _rows.Count; i++)
                {
                    RowView row = _rows[i];
                    if (row?.Root == null || !row.Root.activeInHierarchy)
                        continue;

                    // Clearing off-screen previews keeps only the textures near the viewport in
                    // use.
                    if (!IsVisibleInViewport(row.Root.transform as RectTransform, viewport))
                    {
                        row.PreviewRequested = false;
                        if (row.HasPreview)
                            row.ClearPreview();
                        continue;
                    }

                    CommunityStructureMetadata metadata = row.BoundMetadata;
                    string previewKey = CommunityStructurePreviewService.GetCacheKey(metadata);
                    if (!string.IsNullOrWhiteSpace(previewKey))
                        activePreviewKeys.Add(previewKey);

                    // PreviewRequested stops a card from asking again on every pass while a
                    // request is pending.
                    if (row.HasPreview || row.PreviewRequested || row.BoundEntry == null || metadata == null)
                        continue;

                    row.PreviewRequested = true;
                    // The request may complete after the card was rebound, hidden or scrolled
                    // away. The callback checks all of these and drops the texture if the card no
                    // longer shows this structure.
                    _previewService.RequestPreview(row.BoundEntry, metadata, texture =>
                    {
                        row.PreviewRequested = false;
                        if (row.Root == null
                            || !row.Root.activeInHierarchy
                            || !IsVisibleInViewport(row.Root.transform as RectTransform, viewport)
                            || !string.Equals(row.BoundRemoteId, metadata.RemoteId, StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(row.BoundContentHash, metadata.ContentHash, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        row.SetPreviewTexture(texture);
                    });
                }

                // Runs after the loop, so only keys of cards visible in this pass survive.
                _previewService.TrimMemoryCache(activePreviewKeys);
            }

            /// <summary>
            /// Treats a card as visible when its bounds, in viewport space, overlap the viewport
            /// widened by 35% of its height above and below. For a 700-unit-tall viewport, a card
            /// within 245 units past either edge still counts, so previews load just before they
            /// scroll in. A missing card or viewport counts as visible.
            /// </summary>
            private static bool IsVisibleInViewport(RectTransform row, RectTransform viewport)
            {
                if (row == null || viewport == null)
                    return true;

                Bounds rowBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, row);
                Rect viewportRect = viewport.rect;
                float overscan = viewportRect.height * 0.35f;
                return rowBounds.max.y >= viewportRect.yMin - overscan
                    && rowBounds.min.y <= viewportRect.yMax + overscan
                    && rowBounds.max.x >= viewportRect.xMin
                    && rowBounds.min.x <= viewportRect.xMax;
            }

            /// <summary>
            /// Labels the action button Enable or Disable from the structure's enabled state.
            /// Enabled structures get a green tint; otherwise the tint recorded from the bundle is
            /// restored.
            /// </summary>
            private void UpdateActionButton(RowView row, CommunityStructureEntry entry)
            {
                string definitionName = row != null ? row.BoundDefinitionName : null;
                bool enabled = CommunityStructureBrowser.IsEnabled(entry.Id, definitionName);
                string actionText = enabled ? "Disable" : "Enable";
                row.ActionButtonText?.Set(actionText);
                if (row.ActionButton != null)
                    row.ActionButton.interactable = !CommunityStructureBrowser.IsMutatingStructure;

                // Recorded before any recolor and only once per card. Reusing a card that was
                // tinted green still restores the bundle's original colors.
                row.CaptureDefaultActionButtonVisuals();
                if (enabled)
                {
                    row.ActionButtonText?.SetColor(new Color(0.30f, 1.00f, 0.30f, 1f));
                    if (row.ActionButtonBackground != null)
                        row.ActionButtonBackground.color = new Color(0.20f, 1.00f, 0.20f, 0.20f);
                }
                else
                {
                    row.RestoreDefaultActionButtonVisuals();
                }
            }

            /// <summary>
            /// Writes one number per layer, with at least five slots. Each number is the layer's
            /// base count, including any user override, scaled by the global times the
            /// per-structure multiplier. With no authored counts, every layer uses 4.
            /// </summary>
            private void UpdateSpawnText(RowView row, CommunityStructureMetadata metadata)
            {
                float multiplier = CommunityStructureLocalPrefs.GetStructureMultiplier(metadata.RemoteId, metadata.DefinitionName);
                int[] effectiveCounts = metadata.SpawnCounts ?? new[] { 4, 4, 4, 4, 4 };
                var parts = new string[Mathf.Max(5, effectiveCounts.Length)];
                for (int i = 0; i < parts.Length; i++)
                {
                    // A layer is highlighted blue when it has an override, or when the
                    // per-structure multiplier differs from 1 by more than 0.001.
                    bool hasOverride = CommunityStructureLocalPrefs.HasLayerSpawnOverride(metadata.DefinitionName, i);
                    int baseSpawnCount = CommunityStructureLocalPrefs.GetBaseSpawnCount(metadata.DefinitionName, effectiveCounts, i);
                    float effectiveMultiplier = WorldGenerationPatcher.StructureMultiplier * multiplier;
                    int adjustedSpawn = WorldGenerationPatcher.ApplyMultiplier(baseSpawnCount, effectiveMultiplier);
                    bool highlighted = hasOverride || Mathf.Abs(multiplier - 1f) > 0.001f;
                    string token = adjustedSpawn.ToString();
                    if (highlighted)
                        token = "<color=#4FA7FF>" + token + "</color>";
                    parts[i] = token;
                }

                // The numbers are worked out before the label check, so a card without a spawn tag
                // only skips the display.
                if (row.SpawnTagText == null) return;
                row.SpawnTagText.Set("Spawns " + string.Join(" | ", parts));
                FitSpawnTag(row);
            }

            /// <summary>
            /// Makes the spawn label clickable and routes clicks to HandleSpawnLayerClick with the
            /// layer under the pointer. The handler is added once and its delegates replaced on
            /// each bind, so they always use the current card.
            /// </summary>
            private void EnsureSpawnTagEditor(RowView row)
            {
                var label = row.SpawnTagText?.Tmp;
                if (label == null) return;
                // TMP text ignores pointer events unless it is a raycast target, and the click
                // handler needs those events.
                label.raycastTarget = true;

                var handler = label.GetComponent<SpawnTagClickHandler>() ?? label.gameObject.AddComponent<SpawnTagClickHandler>();
                handler.OnLayerClicked = (layer, eventData) => HandleSpawnLayerClick(row, layer, eventData);
                handler.OnHover = () => SetStatus("Spawns per layer: left-click a number +1, right-click -1, shift/middle-click resets to default.");
            }

            /// <summary>
            /// Changes one layer's base spawn override. Left click adds 1 up to 99, right click
            /// subtracts 1 down to 0, and middle click or Shift+left click resets. Layers outside 0
            /// to 11, or structures without a definition name, are ignored.
            /// </summary>
            private void HandleSpawnLayerClick(RowView row, int layer, PointerEventData eventData)
            {
                var metadata = row.BoundMetadata;
                string definitionName = metadata != null ? metadata.DefinitionName : null;
                if (string.IsNullOrWhiteSpace(definitionName) || layer < 0 || layer >= 12)
                    return;

                // A null definition name gives the authored count. Comparing the two lets a change
                // that lands back on the authored value remove the override.
                int current = CommunityStructureLocalPrefs.GetBaseSpawnCount(definitionName, metadata.SpawnCounts, layer);
                int authored = CommunityStructureLocalPrefs.GetBaseSpawnCount(null, metadata.SpawnCounts, layer);
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                int next;
                if (eventData.button == PointerEventData.InputButton.Middle || (eventData.button == PointerEventData.InputButton.Left && shift))
                    next = -1;
                else if (eventData.button == PointerEventData.InputButton.Right)
                    next = Mathf.Max(0, current - 1);
                else
                    next = Mathf.Min(99, current + 1);

                // With an authored count of 4, an override of 5 and a right click, next is 4; it
                // equals the authored count, so -1 is stored and the layer returns to its default.
                if (next == authored)
                    next = -1;
                CommunityStructureLocalPrefs.SetLayerSpawnOverride(definitionName, layer, next);
                UpdateSpawnText(row, metadata);
                UpdateGlobalMultiplierLabelText(WorldGenerationPatcher.StructureMultiplier);
                int effective = CommunityStructureLocalPrefs.GetBaseSpawnCount(definitionName, metadata.SpawnCounts, layer);
                SetStatus(string.Format("'{0}' layer {1}: {2} base spawns{3}. Applies on next generation.",
                    metadata.DisplayName, layer + 1, effective, next < 0 ? " (default)" : " (your override)"));
            }

            /// <summary>
            /// Widens the spawn tag to fit its text plus 4 units of padding. The width never
            /// shrinks below the layout's width and never goes past the card's right edge; see
            /// CaptureSpawnTagLayout.
            /// </summary>
            private void FitSpawnTag(RowView row)
            {
                if (row.SpawnTagText == null)
                    return;

                float preferred = row.SpawnTagText.PreferredWidth + SpawnTagTextPadding;
                float width = Mathf.Clamp(preferred, row.SpawnTagBaseWidth, row.SpawnTagMaxWidth);
                row.SetSpawnTagWidth(width);
            }

            /// <summary>
            /// Wires each rating button to store a rating from 1 up to the button count for this
            /// remote id and redraw the stars. The index is copied into ratingValue so each lambda
            /// keeps its own value.
            /// </summary>
            private void WireRatingButtons(RowView row, string remoteId)
            {
                for (int i = 0; i < row.RatingButtons.Count; i++)
                {
                    int ratingValue = i + 1;
                    Button b = row.RatingButtons[i];
                    if (b == null) continue;
                    b.onClick.RemoveAllListeners();
                    b.onClick.AddListener(() =>
                    {
                        CommunityStructureLocalPrefs.SetRating(remoteId, ratingValue);
                        UpdateRatingVisual(row, ratingValue);
                    });
                }
            }

            /// <summary>
            /// Stars with an index below the rating are drawn gold, the rest grey. A rating of 3
            /// lights the first three.
            /// </summary>
            private static void UpdateRatingVisual(RowView row, int rating)
            {
                for (int i = 0; i < row.RatingImages.Count; i++)
                {
                    Image img = row.RatingImages[i];
                    if (img == null) continue;
                    img.color = i < rating ? new Color(1f, 0.88f, 0.28f, 1f) : new Color(0.35f, 0.35f, 0.35f, 1f);
                }
            }

            /// <summary>
            /// Blank messages become "Ready.", so the status line is never empty when it exists.
            /// </summary>
            private void SetStatus(string text)
            {
                _statusText?.Set(string.IsNullOrWhiteSpace(text) ? "Ready." : text);
            }

            /// <summary>
            /// Sets up the global multiplier slider for values 0 to 2, shown as a percentage. Each
            /// change is saved to PlayerPrefs at once, and every visible card's spawn numbers are
            /// redrawn.
            /// </summary>
            private void WireGlobalMultiplierControls()
            {
                if (_globalStructureMultiSlider == null)
                    return;

                // A saved value outside the range is clamped for display, so 3 shows as 2 (200%).
                float value = Mathf.Clamp(WorldGenerationPatcher.StructureMultiplier, 0f, 2f);
                _globalStructureMultiSlider.minValue = 0f;
                _globalStructureMultiSlider.maxValue = 2f;
                _globalStructureMultiSlider.wholeNumbers = false;
                _globalStructureMultiSlider.SetValueWithoutNotify(value);
                UpdateGlobalMultiplierPercentText(value);
                UpdateGlobalMultiplierLabelText(value);

                _globalStructureMultiSlider.onValueChanged.RemoveAllListeners();
                _globalStructureMultiSlider.onValueChanged.AddListener(newValue =>
                {
                    float safeValue = Mathf.Clamp(newValue, 0f, 2f);
                    if (!Mathf.Approximately(safeValue, newValue))
                        _globalStructureMultiSlider.SetValueWithoutNotify(safeValue);

                    WorldGenerationPatcher.StructureMultiplier = safeValue;
                    // Saved on every change, not on close, so the value survives even if the
                    // browser is torn down without hiding.
                    PlayerPrefs.SetFloat("MoreStructures_Multiplier", safeValue);
                    PlayerPrefs.Save();
                    UpdateGlobalMultiplierPercentText(safeValue);
                    UpdateGlobalMultiplierLabelText(safeValue);
                    RefreshVisibleSpawnTexts();
                });
            }

            /// <summary>
            /// Rounds to a whole percent: 1.255 becomes 126%.
            /// </summary>
            private void UpdateGlobalMultiplierPercentText(float value)
            {
                int percent = Mathf.RoundToInt(Mathf.Clamp(value, 0f, 2f) * 100f);
                _globalStructureMultiPercentText?.Set(percent.ToString(CultureInfo.InvariantCulture) + "%");
            }

            /// <summary>
            /// Finds the label by its starting text, searching TMP texts first and then legacy
            /// texts. It runs once at bind, before UpdateGlobalMultiplierLabelText replaces that
            /// text with the formatted estimate.
            /// </summary>
            private void ResolveGlobalMultiplierLabel(Transform root)
            {
                if (root == null)
                    return;

                TMP_Text[] tmpTexts = root.GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < tmpTexts.Length; i++)
                {
                    TMP_Text text = tmpTexts[i];
                    if (text == null)
                        continue;

                    string marker = (text.text ?? string.Empty).Trim();
                    if (!marker.StartsWith("Global Structure Multiplier", StringComparison.OrdinalIgnoreCase))
                        continue;

                    _globalStructureMultiLabelTmp = text;
                    _globalStructureMultiLabelLegacy = null;
                    return;
                }

                Text[] legacyTexts = root.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < legacyTexts.Length; i++)
                {
                    Text text = legacyTexts[i];
                    if (text == null)
                        continue;

                    string marker = (text.text ?? string.Empty).Trim();
                    if (!marker.StartsWith("Global Structure Multiplier", StringComparison.OrdinalIgnoreCase))
                        continue;

                    _globalStructureMultiLabelLegacy = text;
                    _globalStructureMultiLabelTmp = null;
                    return;
                }
            }

            /// <summary>
            /// Shows an estimate for the next run in the global label: spawns per chunk summed over
            /// all loaded structure definitions, and that total times the layer count. For each
            /// structure, the mean per-layer base count is scaled by the global and per-structure
            /// multipliers.
            /// </summary>
            private void UpdateGlobalMultiplierLabelText(float globalMultiplier)
            {
                if (_globalStructureMultiLabelTmp == null && _globalStructureMultiLabelLegacy == null)
                    return;

                // Estimate spawns for the next run. For each structure respect any authored
                // per-layer counts and any personal per-layer spawn overrides.
                int layerCount = (WorldGeneration.world != null && WorldGeneration.world.amountOfLayers > 0)
                    ? WorldGeneration.world.amountOfLayers
                    : (CUCoreLib.Helpers.CUCoreUtils.IsDemo() ? 5 : 12);

                // If one structure's base counts average 4, with global 1.5 and personal 1, it
                // adds 6 per chunk. With 12 layers the label shows 72 and 6/chunk.
                double totalPerChunk = 0.0;
                float clampedGlobal = Mathf.Clamp(globalMultiplier, 0f, 2f);
                foreach (var kv in WorldGenerationPatcher.StructureDefinitions)
                {
                    string defName = kv.Key ?? string.Empty;
                    int[] authored = kv.Value?.SpawnCounts ?? new[] { 4, 4, 4, 4, 4 };

                    // Mean base spawn per layer after any overrides.
                    int sumBase = 0;
                    // Negative override values count as zero in the sum.
                    for (int i = 0; i < layerCount; i++)
                        sumBase += Math.Max(0, CommunityStructureLocalPrefs.GetBaseSpawnCount(defName, authored, i));
                    // The world's layer count is used when a world exists; otherwise the fixed
                    // fallback above.
                    double avgBasePerLayer = (double)sumBase / layerCount;

                    // This multiplier is looked up by definition name only.
                    float personal = Mathf.Max(0f, CommunityStructureLocalPrefs.GetStructureMultiplier(defName));
                    totalPerChunk += avgBasePerLayer * clampedGlobal * personal;
                }

                int estSpawns = Mathf.RoundToInt((float)(totalPerChunk * layerCount));
                string display = FormatChunkValue(totalPerChunk);

                string text =
                    "<size=12><color=grey>" +
                    "Global Structure Multiplier (" + estSpawns + ", " + display + "/chunk)" +
                    "</color></size>";

                if (_globalStructureMultiLabelTmp != null)
                    _globalStructureMultiLabelTmp.text = text;

                if (_globalStructureMultiLabelLegacy != null)
                    _globalStructureMultiLabelLegacy.text = text;
            }

            /// <summary>
            /// Formats a non-negative value with up to two decimals in invariant culture. 4.0 gives
            /// "4", 2.5 gives "2.5", and 3.456 gives "3.46". Negative input prints as 0.
            /// </summary>
            private static string FormatChunkValue(double value)
            {
                double rounded = Math.Round(Math.Max(0.0, value), 2, MidpointRounding.AwayFromZero);
                if (Math.Abs(rounded - Math.Round(rounded)) < 1e-6)
                    return ((int)Math.Round(rounded)).ToString(CultureInfo.InvariantCulture);

                return rounded.ToString("0.##", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Redraws spawn numbers on visible cards only. Metadata comes from the parse cache by
            /// bound id, so a card whose metadata is not cached is skipped.
            /// </summary>
            private void RefreshVisibleSpawnTexts()
            {
                for (int i = 0; i < _rows.Count; i++)
                {
                    RowView row = _rows[i];
                    if (row == null || row.Root == null || !row.Root.activeInHierarchy)
                        continue;

                    CommunityStructureMetadata metadata;
                    if (_metadataById.TryGetValue(row.BoundRemoteId ?? string.Empty, out metadata))
                        UpdateSpawnText(row, metadata);
                }
            }

            /// <summary>
            /// Makes exactly 1 easy to hit while dragging. Compare FrequencySnapToDefaultThreshold.
            /// </summary>
            private static float SnapFrequencyValue(float value)
            {
                return Mathf.Abs(value - 1f) <= FrequencySnapToDefaultThreshold ? 1f : value;
            }

            private static void NormalizeCardFrequencySliderTravel(Slider slider)
            {
                // The bundled card slider is horizontally inset at both ends. The handle
                // can therefore travel less than the full row width, which makes grab-point
                // mapping uneven. Normalize only this card slider's local travel bounds
                // while preserving vertical offsets.
                if (!IsLevelCardFrequencySlider(slider))
                    return;

                RectTransform rect = slider.handleRect?.parent as RectTransform;
                if (rect == null)
                    return;

                Vector2 offsetMin = rect.offsetMin;
                Vector2 offsetMax = rect.offsetMax;
                // When both offsets are already zero, nothing is written. After the first bind
                // this is the normal path.
                if (Mathf.Approximately(offsetMin.x, 0f) && Mathf.Approximately(offsetMax.x, 0f))
                    return;

                offsetMin.x = 0f;
                offsetMax.x = 0f;
                rect.offsetMin = offsetMin;
                rect.offsetMax = offsetMax;
            }

            /// <summary>
            /// True only when the slider, or one of its parents, is named FrequencySlider and some
            /// parent's name starts with StructureCard. This keeps the global multiplier slider out
            /// of the travel fix.
            /// </summary>
            private static bool IsLevelCardFrequencySlider(Slider slider)
            {
                if (slider == null)
                    return false;

                bool foundSliderHost = false;
                bool foundStructureCard = false;

                // Walks from the slider up to the scene root. The two names can appear in either
                // order along the way.
                for (Transform current = slider.transform; current != null; current = current.parent)
                {
                    if (!foundSliderHost && NameEquals(current.name, "FrequencySlider"))
                        foundSliderHost = true;

                    if (!foundStructureCard
                        && current.name != null
                        && current.name.StartsWith("StructureCard", StringComparison.OrdinalIgnoreCase))
                    {
                        foundStructureCard = true;
                    }

                    if (foundSliderHost && foundStructureCard)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Card sliders range from 0 to 5 with fractional values, whatever the bundle set.
            /// </summary>
            private static void ConfigureFrequencySlider(Slider slider)
            {
                if (slider == null)
                    return;

                slider.minValue = 0f;
                slider.maxValue = 5f;
                slider.wholeNumbers = false;
                slider.interactable = true;
            }

            /// <summary>
            /// Stops the card list from scrolling while a card slider is dragged, so vertical mouse
            /// movement moves the handle and not the list. The marker component ensures the
            /// triggers are added only once per slider.
            /// </summary>
            private void EnsureFrequencySliderDragCapture(Slider slider)
            {
                if (slider == null || _scrollRect == null)
                    return;

                // Without this check, every rebind would add five more trigger entries to the same
                // slider.
                if (slider.GetComponent<SliderDragCaptureMarker>() != null)
                    return;

                var marker = slider.gameObject.AddComponent<SliderDragCaptureMarker>();
                marker.Owner = this;

                EventTrigger trigger = slider.GetComponent<EventTrigger>();
                if (trigger == null)
                    trigger = slider.gameObject.AddComponent<EventTrigger>();

                // Pointer-down and begin-drag lock the list. End-drag, pointer-up and cancel
                // unlock it, so it unlocks even if the drag never started.
                AddEventTriggerEntry(trigger, EventTriggerType.PointerDown, _ => SetScrollListEnabled(false));
                AddEventTriggerEntry(trigger, EventTriggerType.BeginDrag, _ => SetScrollListEnabled(false));
                AddEventTriggerEntry(trigger, EventTriggerType.EndDrag, _ => SetScrollListEnabled(true));
                AddEventTriggerEntry(trigger, EventTriggerType.PointerUp, _ => SetScrollListEnabled(true));
                AddEventTriggerEntry(trigger, EventTriggerType.Cancel, _ => SetScrollListEnabled(true));
            }

            /// <summary>
            /// Adds one entry to an EventTrigger. The trigger list is created if it is null, and
            /// null triggers or actions are ignored.
            /// </summary>
            private static void AddEventTriggerEntry(EventTrigger trigger, EventTriggerType type, Action<BaseEventData> action)
            {
                if (trigger == null || action == null)
                    return;

                if (trigger.triggers == null)
                    trigger.triggers = new List<EventTrigger.Entry>();

                EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
                entry.callback.AddListener(data => action(data));
                trigger.triggers.Add(entry);
            }

            /// <summary>
            /// Only vertical scrolling is switched; the list's position is kept.
            /// </summary>
            private void SetScrollListEnabled(bool enabled)
            {
                if (_scrollRect == null)
                    return;

                _scrollRect.vertical = enabled;
            }

            /// <summary>
            /// Stable sort that puts enabled structures first and keeps catalog order within each
            /// group. Only cached metadata supplies definition names here, so an entry not yet
            /// parsed is checked with a null name. Null input gives an empty list; lists of 0 or 1
            /// entries are returned unchanged.
            /// </summary>
            private List<CommunityStructureEntry> SortEntriesEnabledFirst(List<CommunityStructureEntry> entries)
            {
                if (entries == null || entries.Count <= 1)
                    return entries ?? new List<CommunityStructureEntry>();

                // The original index is the tie-breaker, so among enabled entries the catalog
                // order is kept.
                return entries
                    .Select((entry, index) =>
                    {
                        CommunityStructureMetadata metadata;
                        string definitionName = _metadataById.TryGetValue(entry?.Id ?? string.Empty, out metadata) ? metadata.DefinitionName : null;
                        return new { Entry = entry, Enabled = CommunityStructureBrowser.IsEnabled(entry?.Id, definitionName), Index = index };
                    })
                    .OrderByDescending(x => x.Enabled)
                    .ThenBy(x => x.Index)
                    .Select(x => x.Entry)
                    .ToList();
            }
            /// <summary>
            /// Makes the browser root itself block and accept clicks: a CanvasGroup that obeys its
            /// parents and a transparent raycast image. Clicks on empty panel areas then hit the
            /// panel instead of passing through.
            /// </summary>
            private void EnsureInputCapture(Transform root)
            {
                if (root == null)
                    return;

                var group = root.GetComponent<CanvasGroup>();
                if (group == null)
                    group = root.gameObject.AddComponent<CanvasGroup>();

                group.blocksRaycasts = true;
                group.interactable = true;
                group.ignoreParentGroups = false;

                // An Image already on the root is kept with its color; only an image added here is
                // fully transparent.
                var blocker = root.GetComponent<Image>();
                if (blocker == null)
                {
                    blocker = root.gameObject.AddComponent<Image>();
                    blocker.color = new Color(0f, 0f, 0f, 0f);
                }
                blocker.raycastTarget = true;
            }

            /// <summary>
            /// When hiding, turns back on only the raycasters this behaviour turned off, then
            /// forgets them. When showing, disables every enabled, active raycaster outside the
            /// browser canvas.
            /// </summary>
            private void SetExternalRaycastersSuppressed(bool browserVisible)
            {
                if (!browserVisible)
                {
                    for (int i = _suppressedRaycasters.Count - 1; i >= 0; i--)
                    {
                        var raycaster = _suppressedRaycasters[i];
                        if (raycaster != null)
                            raycaster.enabled = true;
                    }
                    _suppressedRaycasters.Clear();
                    return;
                }

                // FindObjectsOfTypeAll also returns inactive objects and assets, hence the enabled
                // and activeInHierarchy filter. Only raycasters outside the browser canvas that
                // this call turns off are recorded, and only those are re-enabled on hide, so
                // raycasters that were already off stay off. The list is kept when showing an open
                // browser again, so the ones switched off before are still restored.
                GraphicRaycaster[] all = Resources.FindObjectsOfTypeAll<GraphicRaycaster>();
                for (int i = 0; i < all.Length; i++)
                {
                    var ray = all[i];
                    if (ray == null || !ray.enabled || ray.transform == null || !ray.gameObject.activeInHierarchy)
                        continue;

                    if (_canvasTransform != null && ray.transform.IsChildOf(_canvasTransform))
                        continue;

                    ray.enabled = false;
                    _suppressedRaycasters.Add(ray);
                }
            }

            /// <summary>
            /// Per-frame version of the show path. Raycasters enabled since the last frame are
            /// turned off too and recorded, skipping ones already in the list, so hiding restores
            /// them as well.
            /// </summary>
            private void EnforceExternalRaycastersDisabled()
            {
                GraphicRaycaster[] all = Resources.FindObjectsOfTypeAll<GraphicRaycaster>();
                for (int i = 0; i < all.Length; i++)
                {
                    var ray = all[i];
                    if (ray == null || !ray.enabled || ray.transform == null || !ray.gameObject.activeInHierarchy)
                        continue;

                    if (_canvasTransform != null && ray.transform.IsChildOf(_canvasTransform))
                        continue;

                    ray.enabled = false;
                    if (!_suppressedRaycasters.Contains(ray))
                        _suppressedRaycasters.Add(ray);
                }
            }

            /// <summary>
            /// Same logic as SetExternalRaycastersSuppressed, applied to Selectable.interactable,
            /// so keyboard and gamepad navigation cannot reach game controls behind the browser.
            /// </summary>
            private void SetExternalSelectablesSuppressed(bool browserVisible)
            {
                if (!browserVisible)
                {
                    for (int i = _suppressedSelectables.Count - 1; i >= 0; i--)
                    {
                        var selectable = _suppressedSelectables[i];
                        if (selectable != null)
                            selectable.interactable = true;
                    }
                    _suppressedSelectables.Clear();
                    return;
                }

                Selectable[] all = Resources.FindObjectsOfTypeAll<Selectable>();
                for (int i = 0; i < all.Length; i++)
                {
                    var selectable = all[i];
                    if (selectable == null || !selectable.interactable || selectable.transform == null || !selectable.gameObject.activeInHierarchy)
                        continue;

                    if (_canvasTransform != null && selectable.transform.IsChildOf(_canvasTransform))
                        continue;

                    selectable.interactable = false;
                    _suppressedSelectables.Add(selectable);
                }
            }

            /// <summary>
            /// Per-frame version for selectables, matching EnforceExternalRaycastersDisabled.
            /// </summary>
            private void EnforceExternalSelectablesDisabled()
            {
                Selectable[] all = Resources.FindObjectsOfTypeAll<Selectable>();
                for (int i = 0; i < all.Length; i++)
                {
                    var selectable = all[i];
                    if (selectable == null || !selectable.interactable || selectable.transform == null || !selectable.gameObject.activeInHierarchy)
                        continue;

                    if (_canvasTransform != null && selectable.transform.IsChildOf(_canvasTransform))
                        continue;

                    selectable.interactable = false;
                    if (!_suppressedSelectables.Contains(selectable))
                        _suppressedSelectables.Add(selectable);
                }
            }

            /// <summary>
            /// Reads the first manifest resource whose name ends with the bundle suffix, ignoring
            /// case. Returns null when no such resource exists or its stream cannot be opened.
            /// </summary>
            private byte[] LoadBundleBytesFromEmbeddedResource()
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(BundleResourceSuffix, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                using (Stream stream = asm.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        _logger?.LogWarning("Embedded resource stream was null for '" + name + "'.");
                        return null;
                    }

                    // The buffer is sized from the stream length and filled with a single Read
                    // call.
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    return data;
                }
            }

            /// <summary>
            /// Folds every byte into a 32-bit value: start at 17, then for each byte multiply by 31
            /// and XOR the byte, letting overflow wrap. The result is eight uppercase hex digits.
            /// Null or empty input returns a fixed string.
            /// </summary>
            private static string ComputeByteHash(byte[] data)
            {
                if (data == null || data.Length == 0)
                    return "00000000";

                unchecked
                {
                    int hash = 17;
                    for (int i = 0; i < data.Length; i++)
                        hash = (hash * 31) ^ data[i];
                    return hash.ToString("X8");
                }
            }

            /// <summary>
            /// Same search as FindOptional, but a missing node marks the whole UI load as failed.
            /// </summary>
            private Transform FindRequired(Transform root, string name)
            {
                Transform t = FindOptional(root, name);
                if (t != null)
                    return t;

                FailLoad("Required UI node '" + name + "' not found in StructureBrowser bundle.");
                return null;
            }

            /// <summary>
            /// Depth-first, pre-order search that checks the root before its children. The first
            /// node whose trimmed name matches, ignoring case, is returned.
            /// </summary>
            private Transform FindOptional(Transform root, string name)
            {
                if (root == null || string.IsNullOrWhiteSpace(name))
                    return null;

                if (NameEquals(root.name, name))
                    return root;

                for (int i = 0; i < root.childCount; i++)
                {
                    Transform child = root.GetChild(i);
                    Transform found = FindOptional(child, name);
                    if (found != null)
                        return found;
                }

                return null;
            }
            /// <summary>
            /// Follows the path one segment at a time through direct children only, taking the
            /// first child whose name matches. Returns null at the first missing segment.
            /// </summary>
            private Transform FindByPath(Transform root, string path)
            {
                if (root == null || string.IsNullOrWhiteSpace(path))
                    return null;

                string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                Transform current = root;
                for (int p = 0; p < parts.Length; p++)
                {
                    string part = parts[p];
                    Transform next = null;
                    for (int i = 0; i < current.childCount; i++)
                    {
                        Transform child = current.GetChild(i);
                        if (NameEquals(child.name, part)) { next = child; break; }
                    }
                    if (next == null) return null;
                    current = next;
                }
                return current;
            }

            /// <summary>
            /// Logs the names of a node's direct children, to help find a node under another name.
            /// </summary>
            private void LogChildren(Transform root, string context)
            {
                if (root == null)
                    return;

                var names = new List<string>();
                for (int i = 0; i < root.childCount; i++)
                    names.Add(root.GetChild(i).name);

                _logger?.LogWarning(context + ": [" + string.Join(", ", names) + "]");
            }

            /// <summary>
            /// Creates or reuses the full-screen overlay canvas that holds the browser. It is set
            /// up with a screen-size scaler and kept across scene loads. The host is looked up by
            /// name first, so one left in the scene is reused.
            /// </summary>
            private void EnsureCanvasHost()
            {
                if (_canvasTransform != null)
                    return;

                _canvasHost = GameObject.Find(CanvasHostName);
                if (_canvasHost == null)
                    _canvasHost = new GameObject(CanvasHostName);

                if (_canvasHost.GetComponent<RectTransform>() == null)
                    _canvasHost.AddComponent<RectTransform>();
                if (_canvasHost.GetComponent<Canvas>() == null)
                    _canvasHost.AddComponent<Canvas>();
                if (_canvasHost.GetComponent<CanvasScaler>() == null)
                    _canvasHost.AddComponent<CanvasScaler>();
                if (_canvasHost.GetComponent<GraphicRaycaster>() == null)
                    _canvasHost.AddComponent<GraphicRaycaster>();

                DontDestroyOnLoad(_canvasHost);

                var canvas = _canvasHost.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay canvas above the game's canvases with
                // lower orders.
                canvas.sortingOrder = 32760;

                var scaler = _canvasHost.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(ReferenceCanvasWidth, ReferenceCanvasHeight);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                ConfigureCanvasScalerForCurrentScreen(scaler);

                _canvasTransform = _canvasHost.GetComponent<RectTransform>();
                _canvasTransform.anchorMin = Vector2.zero;
                _canvasTransform.anchorMax = Vector2.one;
                _canvasTransform.offsetMin = Vector2.zero;
                _canvasTransform.offsetMax = Vector2.zero;
                _canvasTransform.localScale = Vector3.one;
                _canvasTransform.anchoredPosition3D = Vector3.zero;
            }

            /// <summary>
            /// Reconfigures the scaler only when the screen size differs from the size it was last
            /// set up for.
            /// </summary>
            private void RefreshCanvasScalingIfNeeded()
            {
                if (_canvasHost == null)
                    return;

                if (Screen.width == _lastCanvasScreenWidth && Screen.height == _lastCanvasScreenHeight)
                    return;

                ConfigureCanvasScalerForCurrentScreen(_canvasHost.GetComponent<CanvasScaler>());
            }

            /// <summary>
            /// Picks whether the scaler matches screen width or height, so the 1920x1080 layout
            /// fits without overflow. At 2560x1080 the width scale is 1.33 and the height scale
            /// 1.0, so it matches height (1). At 1920x1200 the height scale is larger, so it
            /// matches width (0).
            /// </summary>
            private void ConfigureCanvasScalerForCurrentScreen(CanvasScaler scaler)
            {
                if (scaler == null)
                    return;

                scaler.referenceResolution = new Vector2(ReferenceCanvasWidth, ReferenceCanvasHeight);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

                float width = Mathf.Max(1f, Screen.width);
                float height = Mathf.Max(1f, Screen.height);
                float widthScale = width / ReferenceCanvasWidth;
                float heightScale = height / ReferenceCanvasHeight;

                // Use the same scale on both axes while preserving the reference-resolution aspect ratio.
                // We match the direction that does NOT exceed the screen, preventing overflow while
                // avoiding the horizontal stretching seen in some non-16:9 resolutions.
                scaler.matchWidthOrHeight = widthScale > heightScale ? 1f : 0f;

                // The real screen size is recorded, not the values clamped to at least 1.
                _lastCanvasScreenWidth = Screen.width;
                _lastCanvasScreenHeight = Screen.height;
            }

            /// <summary>
            /// Creates or reuses a transparent full-screen image under the browser canvas that
            /// catches clicks outside the panel. It starts inactive; SetVisible switches it
            /// together with the root.
            /// </summary>
            private void EnsureInputBlocker()
            {
                if (_canvasTransform == null)
                    return;

                // A single-segment path finds only a direct child of the canvas with this name.
                Transform existing = FindByPath(_canvasTransform, InputBlockerName);
                if (existing != null)
                    _inputBlocker = existing.gameObject;
                else
                {
                    _inputBlocker = new GameObject(InputBlockerName);
                    _inputBlocker.transform.SetParent(_canvasTransform, false);
                }

                RectTransform rt = _inputBlocker.GetComponent<RectTransform>();
                if (rt == null)
                    rt = _inputBlocker.AddComponent<RectTransform>();

                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.localScale = Vector3.one;
                rt.anchoredPosition3D = Vector3.zero;

                var image = _inputBlocker.GetComponent<Image>();
                if (image == null)
                    image = _inputBlocker.AddComponent<Image>();

                image.color = new Color(0f, 0f, 0f, 0f);
                image.raycastTarget = true;

                var group = _inputBlocker.GetComponent<CanvasGroup>();
                if (group == null)
                    group = _inputBlocker.AddComponent<CanvasGroup>();

                group.blocksRaycasts = true;
                group.interactable = true;

                _inputBlocker.SetActive(false);
                // First sibling places the blocker behind the browser root but still above every
                // other canvas, thanks to the canvas's sorting order.
                _inputBlocker.transform.SetAsFirstSibling();
            }

            /// <summary>
            /// Trimmed, case-insensitive comparison used by every lookup by name here, so
            /// "rowscontainer " matches RowsContainer.
            /// </summary>
            private static bool NameEquals(string a, string b)
            {
                return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Marks the UI load as failed and logs the message. SetVisible and TriggerRefresh
            /// refuse to run while this flag is set.
            /// </summary>
            private void FailLoad(string error)
            {
                _uiLoadFailed = true;
                _uiLoadError = error ?? "Unknown UI load error.";
                _logger?.LogError(_uiLoadError);
            }
        }

        /// <summary>
        /// Attached to a card's spawn label. It converts a click on the label into a layer index by
        /// counting the '|' separators before the clicked character.
        /// </summary>
        private sealed class SpawnTagClickHandler : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
        {
            public Action<int, PointerEventData> OnLayerClicked;
            public Action OnHover;

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (OnHover != null)
                    OnHover();
            }

            /// <summary>
            /// Uses TMP's nearest-character lookup, so a click in the gap between numbers still
            /// picks the closest character.
            /// </summary>
            public void OnPointerClick(PointerEventData eventData)
            {
                TMP_Text label = GetComponent<TMP_Text>();
                if (label == null || OnLayerClicked == null)
                    return;

                int nearest = TMP_TextUtilities.FindNearestCharacter(label, eventData.position, eventData.pressEventCamera, true);
                TMP_TextInfo info = label.textInfo;
                if (nearest < 0 || info == null)
                    return;

                int activeLayer = 0;
                bool sawDigit = false;
                // With text "Spawns 4 | 4 | 5", clicking the 5 passes two separators and gives
                // layer 2. Clicking inside "Spawns" finds no separator and no digit, so the click
                // is ignored.
                for (int i = 0; i <= nearest && i < info.characterCount; i++)
                {
                    char ch = info.characterInfo[i].character;
                    if (ch == '|')
                        activeLayer++;
                    else if (char.IsDigit(ch))
                        sawDigit = true;
                }

                // Only clicks at or after the first digit count. A click on the leading word does
                // nothing.
                if (activeLayer == 0 && !sawDigit)
                    return;

                OnLayerClicked(activeLayer, eventData);
            }
        }

        /// <summary>
        /// References to one pooled card's widgets, plus the id, hash and metadata it is bound to.
        /// It also keeps layout and color data so the spawn tag and action button can be put back
        /// to their original state.
        /// </summary>
        private sealed class RowView
        {
            /// <summary>
            /// Children of the spawn tag that had the same width in the layout. They are resized
            /// together with it.
            /// </summary>
            private readonly List<RectTransform> _spawnTagChildRects = new List<RectTransform>();
            private Color _defaultActionTextColor = Color.white;
            private Color _defaultActionBackgroundColor = Color.white;

            public GameObject Root;
            public string BoundRemoteId;
            public string BoundContentHash;
            public string BoundDefinitionName;
            public CommunityStructureEntry BoundEntry;
            public CommunityStructureMetadata BoundMetadata;
            public bool PreviewRequested;
            public TextComponentAdapter NameText;
            public TextComponentAdapter SizeTagText;
            public TextComponentAdapter ObjectTagText;
            public TextComponentAdapter ItemTagText;
            public TextComponentAdapter SpawnTagText;
            public RectTransform SpawnTagRect;
            public float SpawnTagBaseWidth;
            public float SpawnTagMaxWidth;
            private Vector2 _spawnTagBasePosition;
            public Button ActionButton;
            public TextComponentAdapter ActionButtonText;
            public Image ActionButtonBackground;
            private bool _hasDefaultActionTextColor;
            private bool _hasDefaultActionBackgroundColor;
            public Slider FrequencySlider;
            public RawImage StructureImage;
            public Image StructureImageFallback;
            public Sprite StructureSprite;
            public readonly List<Button> RatingButtons = new List<Button>();
            public readonly List<Image> RatingImages = new List<Image>();

            /// <summary>
            /// True when either the raw image has a texture or the fallback image has a sprite.
            /// </summary>
            public bool HasPreview
            {
                get
                {
                    return (StructureImage != null && StructureImage.texture != null)
                        || (StructureImageFallback != null && StructureImageFallback.sprite != null);
                }
            }

            /// <summary>
            /// Finds a card's widgets by name, with fallbacks for other names and layouts. Any
            /// widget that is not found stays null, and callers check each one.
            /// </summary>
            public static RowView Bind(Transform root, BepInEx.Logging.ManualLogSource logger)
            {
                var row = new RowView
                {
                    Root = root.gameObject,
                    NameText = TextComponentAdapter.FindOptional(root, "NameText")
                               ?? TextComponentAdapter.FindOptional(root, "Nametext")
                               ?? TextComponentAdapter.FindByPath(root, "Nametext"),
                    SizeTagText = TextComponentAdapter.FindOptional(root, "SizeTag"),
                    ObjectTagText = TextComponentAdapter.FindOptional(root, "ObjectTag"),
                    ItemTagText = TextComponentAdapter.FindOptional(root, "ItemTag"),
                    SpawnTagText = TextComponentAdapter.FindOptional(root, "SpawnTag")
                };

                // The spawn tag's original size and position are captured once here, so later
                // resizing always starts from the layout values.
                row.CaptureSpawnTagLayout(FindByName(root, "SpawnTag") as RectTransform);

                Transform imageHost = FindByName(root, "StructureImage");
                if (imageHost != null)
                {
                    row.StructureImage = imageHost.GetComponent<RawImage>();
                    row.StructureImageFallback = imageHost.GetComponent<Image>();
                }

                Transform enableButton = FindByName(root, "EnableButton");
                row.ActionButton = enableButton != null
                    ? enableButton.GetComponent<Button>() ?? enableButton.GetComponentInChildren<Button>(true)
                    : null;

                // Moving the button to last sibling draws it above the other card children and
                // lets it receive clicks first.
                Transform actionButton = row.ActionButton != null ? row.ActionButton.transform : enableButton;
                if (actionButton != null)
                    actionButton.SetAsLastSibling();

                row.ActionButtonText = actionButton != null
                    ? TextComponentAdapter.FindOptional(actionButton, "Text (TMP)")
                        ?? TextComponentAdapter.FindOptional(actionButton, "Text")
                        ?? TextComponentAdapter.FindOptional(enableButton, "Text (TMP)")
                        ?? TextComponentAdapter.FindOptional(enableButton, "Text")
                    : null;

                // The background image is looked up on a Background child, then on the button,
                // then the same two on the EnableButton node.
                row.ActionButtonBackground = actionButton != null
                    ? (FindByName(actionButton, "Background")?.GetComponent<Image>()
                       ?? actionButton.GetComponent<Image>()
                       ?? FindByName(enableButton, "Background")?.GetComponent<Image>()
                       ?? enableButton.GetComponent<Image>())
                    : null;

                Transform frequencyHost = FindByName(root, "FrequencySlider");
                row.FrequencySlider = frequencyHost != null
                    ? frequencyHost.GetComponent<Slider>() ?? frequencyHost.GetComponentInChildren<Slider>(true)
                    : root.GetComponentInChildren<Slider>(true);

                // The rating block is hidden on every card. Its buttons Rate1 to Rate4 are still
                // collected, and a Button is added to any star that lacks one.
                Transform ratingHost = FindByName(root, "Rating");
                if (ratingHost != null)
                {
                    ratingHost.gameObject.SetActive(false);
                    for (int i = 1; i <= 4; i++)
                    {
                        Transform star = FindByName(ratingHost, "Rate" + i);
                        if (star == null) continue;
                        Button b = star.GetComponent<Button>();
                        if (b == null) b = star.gameObject.AddComponent<Button>();
                        row.RatingButtons.Add(b);
                        row.RatingImages.Add(star.GetComponent<Image>());
                    }
                }

                return row;
            }

            /// <summary>
            /// Records the spawn tag's base width and position and the widest width it may take.
            /// The limit is the distance from the tag's left edge to the parent's right edge. With
            /// base width 100, x 50, pivot 0.5 and parent right edge 300 from center, the left edge
            /// is 0 and the maximum width is 300.
            /// </summary>
            public void CaptureSpawnTagLayout(RectTransform spawnTagRect)
            {
                SpawnTagRect = spawnTagRect;
                _spawnTagChildRects.Clear();

                if (spawnTagRect == null)
                    return;

                SpawnTagBaseWidth = spawnTagRect.sizeDelta.x;
                _spawnTagBasePosition = spawnTagRect.anchoredPosition;

                RectTransform parent = spawnTagRect.parent as RectTransform;
                // The left edge follows from the anchored position minus the pivot's share of the
                // width.
                float leftEdge = _spawnTagBasePosition.x - spawnTagRect.pivot.x * SpawnTagBaseWidth;
                SpawnTagMaxWidth = parent != null
                    ? Mathf.Max(SpawnTagBaseWidth, parent.rect.xMax - parent.rect.center.x - leftEdge)
                    : SpawnTagBaseWidth;

                for (int i = 0; i < spawnTagRect.childCount; i++)
                {
                    RectTransform child = spawnTagRect.GetChild(i) as RectTransform;
                    // Only children within 1 unit of the tag's width are treated as stretching
                    // with it.
                    if (child != null && Mathf.Abs(child.sizeDelta.x - SpawnTagBaseWidth) < 1f)
                        _spawnTagChildRects.Add(child);
                }
            }

            /// <summary>
            /// Resizes the tag while keeping its left edge fixed. The position moves by the pivot's
            /// share of the added width. Using the example above, width 160 gives delta 60 and x
            /// 80, so the left edge stays at 0.
            /// </summary>
            public void SetSpawnTagWidth(float width)
            {
                if (SpawnTagRect == null)
                    return;

                float delta = width - SpawnTagBaseWidth;
                SpawnTagRect.sizeDelta = new Vector2(width, SpawnTagRect.sizeDelta.y);
                SpawnTagRect.anchoredPosition = new Vector2(
                    _spawnTagBasePosition.x + delta * SpawnTagRect.pivot.x,
                    _spawnTagBasePosition.y);

                for (int i = 0; i < _spawnTagChildRects.Count; i++)
                {
                    RectTransform child = _spawnTagChildRects[i];
                    if (child != null)
                        child.sizeDelta = new Vector2(width, child.sizeDelta.y);
                }
            }

            /// <summary>
            /// Records the action button's text and background colors the first time each is
            /// available, before UpdateActionButton paints anything green.
            /// </summary>
            public void CaptureDefaultActionButtonVisuals()
            {
                Color color;
                if (!_hasDefaultActionTextColor && ActionButtonText != null && ActionButtonText.TryGetColor(out color))
                {
                    _defaultActionTextColor = color;
                    _hasDefaultActionTextColor = true;
                }

                if (!_hasDefaultActionBackgroundColor && ActionButtonBackground != null)
                {
                    _defaultActionBackgroundColor = ActionButtonBackground.color;
                    _hasDefaultActionBackgroundColor = true;
                }
            }

            /// <summary>
            /// Puts back whatever was recorded. Colors never recorded are left as they are.
            /// </summary>
            public void RestoreDefaultActionButtonVisuals()
            {
                if (_hasDefaultActionTextColor)
                    ActionButtonText?.SetColor(_defaultActionTextColor);

                if (_hasDefaultActionBackgroundColor && ActionButtonBackground != null)
                    ActionButtonBackground.color = _defaultActionBackgroundColor;
            }

            private static Transform FindByName(Transform root, string name)
            {
                if (root == null || string.IsNullOrWhiteSpace(name))
                    return null;

                if (NameEquals(root.name, name))
                    return root;

                for (int i = 0; i < root.childCount; i++)
                {
                    Transform found = FindByName(root.GetChild(i), name);
                    if (found != null)
                        return found;
                }

                return null;
            }

            /// <summary>
            /// Removes the shown preview. The sprite created by SetPreviewTexture is destroyed; the
            /// texture itself is only unassigned.
            /// </summary>
            public void ClearPreview()
            {
                if (StructureImage != null)
                    StructureImage.texture = null;

                if (StructureImageFallback != null)
                    StructureImageFallback.sprite = null;

                if (StructureSprite != null)
                {
                    UnityEngine.Object.Destroy(StructureSprite);
                    StructureSprite = null;
                }
            }

            /// <summary>
            /// A null texture leaves the current preview in place. The raw image takes priority
            /// over the image.
            /// </summary>
            public void SetPreviewTexture(Texture2D texture)
            {
                if (texture == null)
                    return;

                if (StructureImage != null)
                {
                    StructureImage.texture = texture;
                    return;
                }

                if (StructureImageFallback != null)
                {
                    if (StructureSprite != null)
                        UnityEngine.Object.Destroy(StructureSprite);

                    // The sprite covers the whole texture, with a centered pivot and 100 pixels
                    // per unit. The previous sprite was destroyed just above.
                    StructureSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    StructureImageFallback.sprite = StructureSprite;
                    StructureImageFallback.preserveAspect = true;
                }
            }

            private static bool NameEquals(string a, string b)
            {
                return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Wraps whichever text component a node has, TMP or legacy, so callers set text and color
        /// the same way. When both exist, the TMP one is used for reads and writes.
        /// </summary>
        private sealed class TextComponentAdapter
        {
            private readonly TMP_Text _tmp;
            private readonly Text _legacy;

            private TextComponentAdapter(TMP_Text tmp, Text legacy)
            {
                _tmp = tmp;
                _legacy = legacy;
            }

            public TMP_Text Tmp
            {
                get { return _tmp; }
            }

            /// <summary>
            /// Null becomes empty, so no stale text is left behind.
            /// </summary>
            public void Set(string text)
            {
                if (_tmp != null)
                {
                    _tmp.text = text ?? string.Empty;
                    return;
                }

                if (_legacy != null)
                    _legacy.text = text ?? string.Empty;
            }
            /// <summary>
            /// Measures the current text as TMP would lay it out. Returns 0 when the adapter wraps
            /// no component.
            /// </summary>
            public float PreferredWidth
            {
                get
                {
                    if (_tmp != null)
                        return _tmp.GetPreferredValues(_tmp.text).x;
                    if (_legacy != null)
                        return _legacy.preferredWidth;
                    return 0f;
                }
            }

            public void SetColor(Color color)
            {
                if (_tmp != null)
                {
                    _tmp.color = color;
                    return;
                }

                if (_legacy != null)
                    _legacy.color = color;
            }

            public bool TryGetColor(out Color color)
            {
                if (_tmp != null)
                {
                    color = _tmp.color;
                    return true;
                }

                if (_legacy != null)
                {
                    color = _legacy.color;
                    return true;
                }

                color = Color.white;
                return false;
            }

            /// <summary>
            /// Finds the first node with this name, depth-first, then takes a text component on it
            /// or its children. Returns null when neither kind is found.
            /// </summary>
            public static TextComponentAdapter FindOptional(Transform root, string name)
            {
                if (root == null || string.IsNullOrWhiteSpace(name))
                    return null;

                Transform found = FindByName(root, name);
                if (found == null)
                    return null;

                // The TMP and legacy lookups each check the node first and then its children, so
                // each may come from a different object.
                TMP_Text tmp = found.GetComponent<TMP_Text>() ?? found.GetComponentInChildren<TMP_Text>(true);
                Text legacy = found.GetComponent<Text>() ?? found.GetComponentInChildren<Text>(true);
                if (tmp == null && legacy == null)
                    return null;

                return new TextComponentAdapter(tmp, legacy);
            }

            /// <summary>
            /// Same as FindOptional, but the node is reached by walking a slash-separated path
            /// through direct children.
            /// </summary>
            public static TextComponentAdapter FindByPath(Transform root, string path)
            {
                if (root == null || string.IsNullOrWhiteSpace(path))
                    return null;

                string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                Transform current = root;
                for (int p = 0; p < parts.Length; p++)
                {
                    string part = parts[p];
                    Transform next = null;
                    for (int i = 0; i < current.childCount; i++)
                    {
                        Transform child = current.GetChild(i);
                        if (NameEquals(child.name, part)) { next = child; break; }
                    }
                    if (next == null) return null;
                    current = next;
                }

                TMP_Text tmp = current.GetComponent<TMP_Text>() ?? current.GetComponentInChildren<TMP_Text>(true);
                Text legacy = current.GetComponent<Text>() ?? current.GetComponentInChildren<Text>(true);
                if (tmp == null && legacy == null)
                    return null;
                return new TextComponentAdapter(tmp, legacy);
            }
            /// <summary>
            /// Depth-first name search; callers pass a non-null root.
            /// </summary>
            private static Transform FindByName(Transform root, string name)
            {
                if (NameEquals(root.name, name))
                    return root;

                for (int i = 0; i < root.childCount; i++)
                {
                    Transform found = FindByName(root.GetChild(i), name);
                    if (found != null)
                        return found;
                }

                return null;
            }

            private static bool NameEquals(string a, string b)
            {
                return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
