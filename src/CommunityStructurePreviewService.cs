/*
 * Renders small preview textures of community structures and keeps them in a memory cache and as
 * PNG files on disk. A request is answered at once from memory or from a disk PNG; otherwise it is
 * queued once per key, and a coroutine on the host behaviour handles one request per frame.
 * Rendering parses the entry's code into a grid, paints tiles from the game's tile palette onto
 * two hidden tilemaps, adds entity sprites and a liquid texture, and reads an orthographic
 * camera's output back into a texture. When rendering fails, a coloured-block marker built from
 * the metadata's preview rows is returned instead. Pause, InvalidateCache, TrimMemoryCache and
 * Dispose tear down the queue, the cache and the renderer in different amounts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Custom_Structures
{
    internal sealed class CommunityStructurePreviewService
    {
        /// <summary>
        /// Target length in pixels of the longer side of a preview. It is met only when the grid's
        /// longer side is at most 256 cells, because the per-cell scale never drops below 1 pixel.
        /// </summary>
        private const int MaxPreviewSize = 256;
        /// <summary>
        /// Layer that all preview objects are moved to. The preview camera's culling mask is built
        /// from it, so the camera draws only these objects.
        /// </summary>
        private const int PreviewLayer = 31;
        private const string PreviewRootName = "MoreStructures_CommunityPreviewRenderer";
        /// <summary>
        /// Part of every memory key and disk file name. Changing it leaves older PNGs unmatched, so
        /// they are never read again.
        /// </summary>
        private const string PreviewCacheVersion = "runtime_tiles_entities_v2";
        private const bool LoadPreviewsFromDiskCache = true;
        /// <summary>
        /// Cap on fallback warnings for the lifetime of one instance. The counter is never reset.
        /// </summary>
        private const int MaxFallbackLogCount = 25;
        /// <summary>
        /// Minimum gap between two full Resources scans for a tile palette, measured in unscaled
        /// time, so the scan also advances while the game is paused.
        /// </summary>
        private const float PaletteRescanCooldownSeconds = 2f;
        /// <summary>
        /// Every failing path of TryGetTilePalette returns this exact string. ProcessQueue compares
        /// against it to decide whether a marker texture may be cached.
        /// </summary>
        private const string PaletteNotReadyReason = "Tile palette is not ready yet.";
        /// <summary>
        /// Number of sprite pixels drawn across one grid cell, whatever the sprite's own
        /// pixels-per-unit value is.
        /// </summary>
        private const float OverlayPixelsPerCell = 8f;
        /// <summary>
        /// Liquid colours indexed by liquid id. Index 0 is fully transparent. Any id at or past the
        /// end of the array uses the colour at index 1. Runtime colours from FluidManager take
        /// precedence when present.
        /// </summary>
        private static readonly Color32[] FallbackLiquidColors = new Color32[]
        {
            new Color32(0, 0, 0, 0),
            new Color32(30, 144, 255, 150),
            new Color32(90, 210, 170, 150),
            new Color32(40, 32, 24, 190),
            new Color32(205, 140, 40, 170),
            new Color32(110, 120, 80, 160),
            new Color32(235, 95, 20, 200),
            new Color32(201, 46, 28, 180)
        };
        private static readonly Color PreviewClearColor = new Color(0.06f, 0.07f, 0.09f, 1f);
        private static readonly Color PreviewBgTileTint = new Color(0.65f, 0.65f, 0.65f, 0.45f);
        private static readonly Color PreviewFgTileTint = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Behaviour that runs ProcessQueue as a coroutine. It has to stay alive for queued
        /// requests to finish.
        /// </summary>
        private readonly MonoBehaviour _host;
        /// <summary>
        /// Finished previews and markers keyed by BuildKey, compared case-insensitively. The
        /// textures are owned here and destroyed on trim, invalidate or dispose.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _memoryCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<PreviewRequest> _queue = new Queue<PreviewRequest>();
        /// <summary>
        /// Keys that are queued or being rendered. A key is removed only after its request produces
        /// a texture, which keeps the same structure from being queued twice.
        /// </summary>
        private readonly HashSet<string> _pendingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sprite renderers under the overlay root, reused between renders by index. Unused entries
        /// are deactivated, never destroyed.
        /// </summary>
        private readonly List<SpriteRenderer> _overlaySpritePool = new List<SpriteRenderer>();
        /// <summary>
        /// Set while the ProcessQueue coroutine is running, so RequestPreview starts at most one
        /// coroutine at a time.
        /// </summary>
        private bool _isProcessing;
        private bool _isSuspended;
        private Coroutine _processCoroutine;
        private GameObject _previewRoot;
        private Grid _previewGrid;
        private Transform _previewOverlayRoot;
        private Tilemap _previewBackgroundTilemap;
        private Tilemap _previewForegroundTilemap;
        private Camera _previewCamera;
        private RenderTexture _previewRenderTexture;
        private SpriteRenderer _liquidRenderer;
        private int _fallbackLogCount;
        private TileBase[] _cachedMenuTilePalette;
        /// <summary>
        /// Unscaled time before which TryGetTilePalette skips the Resources scan.
        /// </summary>
        private float _nextPaletteScanTime;
        /// <summary>
        /// Makes the missing-palette warning appear once per instance rather than on every retry.
        /// </summary>
        private bool _loggedMissingPrefabWarning;

        public CommunityStructurePreviewService(MonoBehaviour host)
        {
            _host = host;
        }

        /// <summary>
        /// Convenience overload with no source entry. TryBuildRuntimeTexture then has to find the
        /// code through the cached community catalog.
        /// </summary>
        public void RequestPreview(CommunityStructureMetadata metadata, Action<Texture2D> callback)
        {
            RequestPreview(null, metadata, callback);
        }

        /// <summary>
        /// Delivers a preview to the callback in one of three ways: synchronously from the memory
        /// cache, synchronously from a disk PNG, or later from the render queue. While suspended,
        /// or when metadata or callback is null, the call returns and the callback is never
        /// invoked.
        /// </summary>
        public void RequestPreview(CommunityStructureEntry sourceEntry, CommunityStructureMetadata metadata, Action<Texture2D> callback)
        {
            if (_isSuspended || metadata == null || callback == null)
            {
                return;
            }

            string key = BuildKey(metadata);
            Texture2D cached;
            if (_memoryCache.TryGetValue(key, out cached))
            {
                callback(cached);
                return;
            }

            // A PNG that fails to read or decode is skipped without a message, and the request
            // goes on to the render queue.
            string diskPath = GetDiskCachePath(metadata);
            if (File.Exists(diskPath))
            {
                try
                {
                    byte[] pngBytes = File.ReadAllBytes(diskPath);
                    // The 2x2 size is only a placeholder; loading the image resizes the texture to
                    // the PNG's dimensions.
                    Texture2D disk = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (TryLoadImage(disk, pngBytes))
                    {
                        disk.filterMode = FilterMode.Point;
                        _memoryCache[key] = disk;
                        callback(disk);
                        return;
                    }

                    // The placeholder texture is destroyed so a decode failure does not leave an
                    // orphaned texture behind.
                    UnityEngine.Object.Destroy(disk);
                }
                catch
                {
                }
            }

            // A second request for a key that is already queued returns here. Its callback is
            // dropped, and only the first caller's callback fires when the render finishes.
            if (!_pendingKeys.Add(key))
            {
                return;
            }

            _queue.Enqueue(new PreviewRequest
            {
                Key = key,
                Entry = sourceEntry,
                Metadata = metadata,
                Callback = callback
            });
            // The running coroutine takes new entries from the shared queue, so a second coroutine
            // is started only when none is running.
            if (!_isProcessing)
            {
                _processCoroutine = _host.StartCoroutine(ProcessQueue());
            }
        }

        /// <summary>
        /// Only lifts the suspension. The queue was emptied by Pause, so processing restarts with
        /// the next RequestPreview.
        /// </summary>
        public void Resume()
        {
            _isSuspended = false;
        }

        /// <summary>
        /// Stops the coroutine and drops all queued and pending requests without invoking their
        /// callbacks. The memory cache is kept, so cached previews are still served after Resume.
        /// </summary>
        public void Pause()
        {
            _isSuspended = true;
            _queue.Clear();
            _pendingKeys.Clear();
            if (_processCoroutine != null && _host != null)
            {
                _host.StopCoroutine(_processCoroutine);
            }

            _processCoroutine = null;
            _isProcessing = false;
            ClearPreviewTilemaps();
            if (_previewRoot != null)
            {
                _previewRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys and removes every cached texture whose key is not in retainedKeys. The keys
        /// must match GetCacheKey's format. A null set removes everything. Keys are collected first
        /// because the dictionary cannot be modified while it is being enumerated.
        /// </summary>
        public void TrimMemoryCache(ISet<string> retainedKeys)
        {
            List<string> removeKeys = new List<string>();
            foreach (KeyValuePair<string, Texture2D> pair in _memoryCache)
            {
                if (retainedKeys != null && retainedKeys.Contains(pair.Key))
                {
                    continue;
                }

                if (pair.Value != null)
                {
                    // Destroying the texture also affects any UI that still holds it, so callers
                    // should keep the keys of textures they are still showing.
                    UnityEngine.Object.Destroy(pair.Value);
                }

                removeKeys.Add(pair.Key);
            }

            for (int i = 0; i < removeKeys.Count; i++)
            {
                _memoryCache.Remove(removeKeys[i]);
            }
        }

        /// <summary>
        /// Order matters: Pause stops the coroutine before the cache is destroyed, and
        /// ReleaseRenderer runs last so no render can be in progress.
        /// </summary>
        public void Dispose()
        {
            Pause();
            InvalidateCache();
            ReleaseRenderer();
        }

        /// <summary>
        /// Static because the tile and entity-sprite catalogs are shared by every instance, not
        /// owned by one.
        /// </summary>
        public static void ReleaseSharedCaches()
        {
            MenuTileCatalog.Release();
            MenuEntitySpriteCatalog.Release();
        }

        /// <summary>
        /// Clears memory and the queue but leaves the PNG files on disk, so the next request for a
        /// key reloads that key from disk rather than rendering it again.
        /// </summary>
        public void InvalidateCache()
        {
            foreach (KeyValuePair<string, Texture2D> pair in _memoryCache)
            {
                if (pair.Value != null)
                {
                    UnityEngine.Object.Destroy(pair.Value);
                }
            }

            _memoryCache.Clear();
            _queue.Clear();
            _pendingKeys.Clear();
        }

        /// <summary>
        /// Handles one request per frame: the render itself is synchronous, and the yield after
        /// each request spreads the work across frames. The loop ends when the queue empties or
        /// Pause sets the suspended flag.
        /// </summary>
        private IEnumerator ProcessQueue()
        {
            _isProcessing = true;
            while (!_isSuspended && _queue.Count > 0)
            {
                PreviewRequest request = _queue.Dequeue();
                Texture2D runtimeTexture;
                string runtimeFailureReason;
                if (TryBuildRuntimeTexture(request.Entry, request.Metadata, out runtimeTexture, out runtimeFailureReason))
                {
                    // The key leaves the pending set before the callback, so a callback that asks
                    // for the same key again hits the memory cache instead of being dropped.
                    _pendingKeys.Remove(request.Key);
                    _memoryCache[request.Key] = runtimeTexture;
                    // The disk write is best-effort. Encode or IO failures are ignored, and the
                    // texture is still cached in memory and delivered.
                    try
                    {
                        byte[] pngBytes = TryEncodePng(runtimeTexture);
                        if (pngBytes != null && pngBytes.Length > 0)
                        {
                            string diskPath = GetDiskCachePath(request.Metadata);
                            Directory.CreateDirectory(Path.GetDirectoryName(diskPath));
                            File.WriteAllBytes(diskPath, pngBytes);
                        }
                    }
                    catch
                    {
                    }

                    request.Callback?.Invoke(runtimeTexture);
                    yield return null;
                    continue;
                }

                // The marker is built from the metadata's preview rows, so the caller always gets
                // a texture even when the real render fails.
                LogFallback(request.Metadata, runtimeFailureReason);
                Texture2D fallback = BuildMarkerTexture(request.Metadata);
                _pendingKeys.Remove(request.Key);
                // The marker texture is cached under the same key as a real render but is not
                // written to disk. This key is not rendered again until the memory cache is
                // trimmed or invalidated. A marker for a palette not ready yet is not cached, so a
                // later request renders once the palette is ready.
                if (runtimeFailureReason != PaletteNotReadyReason)
                    _memoryCache[request.Key] = fallback;
                request.Callback?.Invoke(fallback);
                yield return null;
            }

            _isProcessing = false;
            _processCoroutine = null;
        }

        /// <summary>
        /// Runs the steps in a fixed order: palette, entry code, parse, renderer setup, tile
        /// population, output size, render texture, camera, render and readback. Each early failure
        /// sets a reason and returns false. Once the tilemaps are populated, every exit clears them
        /// and deactivates the root again.
        /// </summary>
        private bool TryBuildRuntimeTexture(CommunityStructureEntry sourceEntry, CommunityStructureMetadata metadata, out Texture2D texture, out string failureReason)
        {
            texture = null;
            failureReason = null;
            if (metadata == null)
            {
                failureReason = "Metadata is missing.";
                return false;
            }

            TileBase[] worldTiles;
            string tilePaletteReason;
            if (!TryGetTilePalette(out worldTiles, out tilePaletteReason))
            {
                failureReason = tilePaletteReason;
                return false;
            }

            // A caller-supplied entry without code is replaced by a lookup in the cached catalog
            // by remote id.
            CommunityStructureEntry entrySource = sourceEntry;
            if (entrySource == null || string.IsNullOrWhiteSpace(entrySource.Code))
            {
                TryResolveCatalogEntry(metadata.RemoteId, out entrySource);
            }

            if (entrySource == null || string.IsNullOrWhiteSpace(entrySource.Code))
            {
                failureReason = "Code payload missing for entry '" + metadata.RemoteId + "'.";
                return false;
            }

            CommunityStructurePreviewGrid grid;
            if (!CommunityStructurePreviewGridParser.TryParse(entrySource.Code, out grid))
            {
                failureReason = "Code parse failed for entry '" + metadata.RemoteId + "'.";
                return false;
            }

            EnsurePreviewRenderer();
            if (_previewBackgroundTilemap == null || _previewForegroundTilemap == null || _previewCamera == null)
            {
                failureReason = "Preview renderer initialization failed.";
                return false;
            }

            // The root is kept inactive between renders and is active only around this render.
            _previewRoot?.SetActive(true);
            PopulatePreviewTilemaps(grid, worldTiles);

            int outputWidth;
            int outputHeight;
            CalculatePreviewOutputSize(grid.Width, grid.Height, out outputWidth, out outputHeight);
            EnsureRenderTexture(outputWidth, outputHeight);
            if (_previewRenderTexture == null)
            {
                ClearPreviewTilemaps();
                _previewRoot?.SetActive(false);
                failureReason = "RenderTexture initialization failed.";
                return false;
            }

            ConfigurePreviewCamera(grid.Width, grid.Height, outputWidth, outputHeight);
            RenderTexture priorActive = RenderTexture.active;
            // Captures the current screen-effect material floats before any of them are changed,
            // so the finally block can restore them.
            PreviewScreenEffectState screenEffectState = PreviewScreenEffectState.Capture();
            try
            {
                screenEffectState.ApplyNeutralPreviewValues();
                _previewCamera.targetTexture = _previewRenderTexture;
                // The camera component is disabled, so it draws only on this explicit Render call,
                // directly into the render texture.
                _previewCamera.Render();

                // ReadPixels reads from whatever RenderTexture is active, so the preview target is
                // made active first. The previous active texture is restored in finally.
                RenderTexture.active = _previewRenderTexture;
                texture = new Texture2D(outputWidth, outputHeight, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Point;
                texture.ReadPixels(new Rect(0f, 0f, outputWidth, outputHeight), 0, 0, false);
                // Apply uploads the read pixels; passing false for the second argument keeps the
                // texture readable, which TryEncodePng needs later.
                texture.Apply(false, false);
                return true;
            }
            catch
            {
                // A texture that was created before the exception is destroyed so that a failed
                // attempt leaves nothing allocated.
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                    texture = null;
                }

                failureReason = "Runtime tilemap render threw an exception.";
                return false;
            }
            finally
            {
                // Runs on success and failure alike, restoring the screen-effect values and the
                // active render texture, detaching the camera target, and emptying the scene.
                screenEffectState.Restore();
                RenderTexture.active = priorActive;
                if (_previewCamera != null)
                {
                    _previewCamera.targetTexture = null;
                }

                ClearPreviewTilemaps();
                _previewRoot?.SetActive(false);
            }
        }

        /// <summary>
        /// Emits at most MaxFallbackLogCount warnings. After that, fallbacks are silent.
        /// </summary>
        private void LogFallback(CommunityStructureMetadata metadata, string reason)
        {
            if (_fallbackLogCount >= MaxFallbackLogCount)
            {
                return;
            }

            _fallbackLogCount++;
            string remoteId = metadata != null ? metadata.RemoteId : null;
            if (remoteId == null)
            {
                remoteId = "<null>";
            }
            string safeReason = string.IsNullOrWhiteSpace(reason) ? "Unknown runtime preview failure." : reason;
            Debug.LogWarning("[MoreStructures] Preview fallback for '" + remoteId + "': " + safeReason);
        }

        /// <summary>
        /// Draws one square block per marker character. The block size is picked like the runtime
        /// output: 256 divided by the longer side, at least 1. For example, a 16x8 grid gives 16
        /// pixels per cell and a 256x128 texture.
        /// </summary>
        private Texture2D BuildMarkerTexture(CommunityStructureMetadata metadata)
        {
            int gridW = Mathf.Max(1, metadata.Width);
            int gridH = Mathf.Max(1, metadata.Height);
            int pxPerCell = Mathf.Max(1, MaxPreviewSize / Mathf.Max(gridW, gridH));
            int texW = Mathf.Max(1, gridW * pxPerCell);
            int texH = Mathf.Max(1, gridH * pxPerCell);

            Texture2D texture = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            Color32[] pixels = new Color32[texW * texH];
            Color32 background = new Color32(10, 10, 10, 255);
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = background;
            }

            // Rows shorter than the grid leave background pixels. Characters beyond the grid width
            // are clipped by FillRect.
            string[] rows = metadata.PreviewRows ?? Array.Empty<string>();
            for (int y = 0; y < rows.Length; y++)
            {
                string row = rows[y] ?? string.Empty;
                for (int x = 0; x < row.Length; x++)
                {
                    Color32 color = MarkerToColor(row[x]);
                    if (color.a == 0)
                    {
                        continue;
                    }

                    int px = x * pxPerCell;
                    // Row 0 of PreviewRows is the top of the image, while texture rows start at
                    // the bottom. With gridH 4 and 64 pixels per cell, row 0 starts at py 192.
                    int py = (gridH - 1 - y) * pxPerCell;
                    FillRect(pixels, texW, texH, px, py, pxPerCell, pxPerCell, color);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Looks for a palette in a fixed order: the live world, the cached menu palette, tile
        /// assets, and finally a throttled scan of every GameObject in Resources. Every false
        /// return leaves reason as PaletteNotReadyReason.
        /// </summary>
        private bool TryGetTilePalette(out TileBase[] tiles, out string reason)
        {
            tiles = null;
            reason = PaletteNotReadyReason;
            if (WorldGeneration.world != null && WorldGeneration.world.tiles != null && WorldGeneration.world.tiles.Length > 0)
            {
                tiles = WorldGeneration.world.tiles;
                return true;
            }

            if (_cachedMenuTilePalette != null && _cachedMenuTilePalette.Length > 0)
            {
                tiles = _cachedMenuTilePalette;
                return true;
            }

            TileBase[] tileAssetPalette;
            if (MenuTileCatalog.TryGetPaletteFromTileAssets(out tileAssetPalette))
            {
                _cachedMenuTilePalette = tileAssetPalette;
                tiles = _cachedMenuTilePalette;
                return true;
            }

            // Cooldown check: at most one full Resources scan every two seconds while no palette
            // has been found.
            if (Time.unscaledTime < _nextPaletteScanTime)
            {
                return false;
            }
            _nextPaletteScanTime = Time.unscaledTime + PaletteRescanCooldownSeconds;

            GameObject[] prefabs = null;
            try
            {
                // Loads every GameObject under Resources, which can be expensive. That is why this
                // scan comes last and is rate-limited.
                prefabs = Resources.LoadAll<GameObject>(string.Empty);
            }
            catch
            {
                return false;
            }

            if (prefabs == null || prefabs.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < prefabs.Length; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null)
                {
                    continue;
                }

                WorldGeneration worldGen = prefab.GetComponent<WorldGeneration>();
                if (worldGen == null || worldGen.tiles == null || worldGen.tiles.Length == 0)
                {
                    continue;
                }

                // The first prefab with a non-empty WorldGeneration tile array wins. Its array is
                // kept until ReleaseRenderer clears it.
                _cachedMenuTilePalette = worldGen.tiles;
                tiles = _cachedMenuTilePalette;
                return true;
            }

            if (!_loggedMissingPrefabWarning)
            {
                Debug.LogWarning("[MoreStructures] Preview tile palette not found in Resources prefabs; will keep retrying.");
                _loggedMissingPrefabWarning = true;
            }

            return false;
        }

        /// <summary>
        /// Does a linear, case-insensitive id match over the first 500 cached catalog entries. An
        /// entry outside that list is not found.
        /// </summary>
        private bool TryResolveCatalogEntry(string remoteId, out CommunityStructureEntry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(remoteId))
            {
                return false;
            }

            List<CommunityStructureEntry> entries = CommunityStructureBrowser.BrowseCached(500);
            for (int i = 0; i < entries.Count; i++)
            {
                CommunityStructureEntry current = entries[i];
                if (current == null)
                {
                    continue;
                }

                if (string.Equals(current.Id, remoteId, StringComparison.OrdinalIgnoreCase))
                {
                    entry = current;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the preview hierarchy once and reapplies its settings on every call. An existing
        /// root with the same name is reused, because the root survives scene loads.
        /// </summary>
        private void EnsurePreviewRenderer()
        {
            if (_previewRoot == null)
            {
                _previewRoot = GameObject.Find(PreviewRootName);
                if (_previewRoot == null)
                {
                    _previewRoot = new GameObject(PreviewRootName);
                    UnityEngine.Object.DontDestroyOnLoad(_previewRoot);
                }
            }

            _previewRoot.layer = PreviewLayer;
            // Hidden from the hierarchy and never saved with a scene.
            _previewRoot.hideFlags = HideFlags.HideAndDontSave;

            Transform gridRoot = GetOrCreateChild(_previewRoot.transform, "GridRoot");
            _previewGrid = gridRoot.GetComponent<Grid>();
            if (_previewGrid == null)
            {
                _previewGrid = gridRoot.gameObject.AddComponent<Grid>();
            }

            _previewOverlayRoot = GetOrCreateChild(gridRoot, "EntityOverlayUnderlay");

            Transform backgroundTransform = GetOrCreateChild(gridRoot, "BackgroundTilemap");
            _previewBackgroundTilemap = backgroundTransform.GetComponent<Tilemap>();
            if (_previewBackgroundTilemap == null)
            {
                _previewBackgroundTilemap = backgroundTransform.gameObject.AddComponent<Tilemap>();
            }

            TilemapRenderer backgroundRenderer = backgroundTransform.GetComponent<TilemapRenderer>() ?? backgroundTransform.gameObject.AddComponent<TilemapRenderer>();
            // Sorting order stacks from back to front: background tiles -1, foreground tiles 1,
            // overlay sprites 2, liquid 3.
            backgroundRenderer.sortingOrder = -1;
            _previewBackgroundTilemap.color = PreviewBgTileTint;

            Transform foregroundTransform = GetOrCreateChild(gridRoot, "ForegroundTilemap");
            _previewForegroundTilemap = foregroundTransform.GetComponent<Tilemap>();
            if (_previewForegroundTilemap == null)
            {
                _previewForegroundTilemap = foregroundTransform.gameObject.AddComponent<Tilemap>();
            }

            TilemapRenderer foregroundRenderer = foregroundTransform.GetComponent<TilemapRenderer>() ?? foregroundTransform.gameObject.AddComponent<TilemapRenderer>();
            foregroundRenderer.sortingOrder = 1;
            _previewForegroundTilemap.color = PreviewFgTileTint;

            Transform cameraTransform = GetOrCreateChild(_previewRoot.transform, "PreviewCamera");
            _previewCamera = cameraTransform.GetComponent<Camera>();
            if (_previewCamera == null)
            {
                _previewCamera = cameraTransform.gameObject.AddComponent<Camera>();
            }

            // Disabled so the camera never renders during normal frames. It draws only through the
            // explicit Render call.
            _previewCamera.enabled = false;
            _previewCamera.orthographic = true;
            _previewCamera.clearFlags = CameraClearFlags.SolidColor;
            _previewCamera.backgroundColor = PreviewClearColor;
            _previewCamera.nearClipPlane = 0.01f;
            _previewCamera.farClipPlane = 100f;
            // The camera sees only layer 31, which keeps the rest of the scene out of the preview.
            _previewCamera.cullingMask = 1 << PreviewLayer;
            DisablePreviewCameraScreenEffects(_previewCamera);

            // Moves the root and all of its children to the preview layer. Objects created later,
            // such as overlay sprites and the liquid renderer, set their layer when they are
            // created.
            SetLayerRecursively(_previewRoot.transform, PreviewLayer);
            _previewRoot.SetActive(false);
        }

        /// <summary>
        /// Marks the camera as a preview camera. When the URP additional-camera-data type can be
        /// resolved by name, it also turns off post-processing and colour/depth texture
        /// requirements on it. Without URP, the method stops after setting the camera type.
        /// </summary>
        private static void DisablePreviewCameraScreenEffects(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            try
            {
                camera.cameraType = CameraType.Preview;
            }
            catch
            {
            }

            // Resolved by name at runtime, so the code runs whether or not the URP assembly is
            // loaded.
            Type urpCameraDataType = Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime");
            if (urpCameraDataType == null)
            {
                return;
            }

            try
            {
                Component data = camera.GetComponent(urpCameraDataType);
                if (data == null)
                {
                    data = camera.gameObject.AddComponent(urpCameraDataType);
                }

                SetBoolProperty(data, "renderPostProcessing", false);
                SetBoolProperty(data, "requiresColorTexture", false);
                SetBoolProperty(data, "requiresDepthTexture", false);
                SetEnumProperty(data, "requiresColorOption", "Off");
                SetEnumProperty(data, "requiresDepthOption", "Off");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the value only when the named instance property exists, is writable and is of type
        /// bool. Otherwise nothing changes.
        /// </summary>
        private static void SetBoolProperty(object target, string propertyName, bool value)
        {
            PropertyInfo property = target?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null || !property.CanWrite || property.PropertyType != typeof(bool))
            {
                return;
            }

            property.SetValue(target, value, null);
        }

        /// <summary>
        /// Parses the enum member by name. A missing property, a non-enum type or an unknown member
        /// name leaves the property unchanged.
        /// </summary>
        private static void SetEnumProperty(object target, string propertyName, string enumName)
        {
            PropertyInfo property = target?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum)
            {
                return;
            }

            try
            {
                object value = Enum.Parse(property.PropertyType, enumName);
                property.SetValue(target, value, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Block ids index directly into the tile palette. Each cell sets at most one background
        /// tile and one foreground tile, and overlays and liquids are added after the tiles are
        /// refreshed.
        /// </summary>
        private void PopulatePreviewTilemaps(CommunityStructurePreviewGrid grid, TileBase[] tilePalette)
        {
            _previewBackgroundTilemap.ClearAllTiles();
            _previewForegroundTilemap.ClearAllTiles();

            int width = Mathf.Max(1, grid.Width);
            int height = Mathf.Max(1, grid.Height);
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    SetTileIfValid(_previewBackgroundTilemap, x, y, grid.BackgroundBlockIds[x, y], tilePalette);
                    SetTileIfValid(_previewForegroundTilemap, x, y, grid.ForegroundBlockIds[x, y], tilePalette);
                }
            }

            _previewBackgroundTilemap.RefreshAllTiles();
            _previewForegroundTilemap.RefreshAllTiles();
            PopulateOverlaySprites(grid != null ? grid.Overlays : null);
            PopulateLiquids(grid);
        }

        /// <summary>
        /// Builds a texture with one pixel per grid cell and shows it through a sprite at 1 pixel
        /// per unit with a zero pivot, so pixel (x, y) covers tile cell (x, y). Ids of 0 or below
        /// stay transparent. A grid with no positive id leaves the renderer hidden.
        /// </summary>
        private void PopulateLiquids(CommunityStructurePreviewGrid grid)
        {
            if (_liquidRenderer != null)
            {
                _liquidRenderer.gameObject.SetActive(false);
            }

            int[,] liquidIds = grid != null ? grid.LiquidIds : null;
            if (liquidIds == null || _previewOverlayRoot == null)
            {
                return;
            }

            int width = liquidIds.GetLength(0);
            int height = liquidIds.GetLength(1);
            Color32[] pixels = new Color32[width * height];
            Color[] runtimeColors = FluidManager.main != null ? FluidManager.main.liquidColors : null;
            bool hasVisibleLiquid = false;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    int id = liquidIds[x, y];
                    if (id <= 0)
                    {
                        continue;
                    }

                    // An id past the fallback table falls back to index 1's colour. A runtime
                    // colour with non-zero alpha replaces it, with alpha clamped to 0.55 to 0.85.
                    Color32 color = id < FallbackLiquidColors.Length ? FallbackLiquidColors[id] : FallbackLiquidColors[1];
                    if (runtimeColors != null && id < runtimeColors.Length && runtimeColors[id].a > 0f)
                    {
                        Color runtime = runtimeColors[id];
                        color = new Color(runtime.r, runtime.g, runtime.b, Mathf.Clamp(runtime.a, 0.55f, 0.85f));
                    }

                    // Texture pixel arrays are row-major from the bottom row, matching the grid's
                    // y axis.
                    pixels[y * width + x] = color;
                    hasVisibleLiquid = true;
                }
            }

            if (!hasVisibleLiquid)
            {
                return;
            }

            if (_liquidRenderer == null)
            {
                GameObject liquidObject = new GameObject("LiquidOverlay");
                liquidObject.transform.SetParent(_previewOverlayRoot, false);
                liquidObject.layer = PreviewLayer;
                _liquidRenderer = liquidObject.AddComponent<SpriteRenderer>();
                _liquidRenderer.sortingOrder = 3;
            }

            // The previous render's sprite and texture are destroyed before new ones are made, so
            // only one liquid texture exists at a time.
            DestroyLiquidSprite();
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            _liquidRenderer.sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), Vector2.zero, 1f);
            _liquidRenderer.transform.localPosition = Vector3.zero;
            _liquidRenderer.gameObject.SetActive(true);
        }

        /// <summary>
        /// Destroys both the sprite and its texture, because the sprite holds a reference to the
        /// texture rather than owning it.
        /// </summary>
        private void DestroyLiquidSprite()
        {
            if (_liquidRenderer == null || _liquidRenderer.sprite == null)
            {
                return;
            }

            Texture2D texture = _liquidRenderer.sprite.texture;
            UnityEngine.Object.Destroy(_liquidRenderer.sprite);
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }

            _liquidRenderer.sprite = null;
        }

        /// <summary>
        /// Places one pooled sprite renderer per overlay that has a texture id and a resolvable
        /// sprite. Skipped overlays use no pool slot. Pool entries past the ones used stay
        /// deactivated from the first loop.
        /// </summary>
        private void PopulateOverlaySprites(List<CommunityStructurePreviewOverlay> overlays)
        {
            for (int i = 0; i < _overlaySpritePool.Count; i++)
            {
                if (_overlaySpritePool[i] != null)
                {
                    _overlaySpritePool[i].gameObject.SetActive(false);
                }
            }

            if (_previewOverlayRoot == null || overlays == null || overlays.Count == 0)
            {
                return;
            }

            int used = 0;
            for (int i = 0; i < overlays.Count; i++)
            {
                CommunityStructurePreviewOverlay overlay = overlays[i];
                if (overlay == null || string.IsNullOrWhiteSpace(overlay.TextureId))
                {
                    continue;
                }

                Sprite sprite;
                if (!MenuEntitySpriteCatalog.TryResolveSprite(overlay.TextureId, out sprite) || sprite == null)
                {
                    continue;
                }

                SpriteRenderer renderer = AcquireOverlayRenderer(used++);
                if (renderer == null)
                {
                    continue;
                }

                // A scale near zero is treated as 1 so the overlay is not drawn invisibly small.
                float overlayScale = Mathf.Abs(overlay.Scale) < 0.0001f ? 1f : overlay.Scale;
                // Multiplying by pixelsPerUnit/8 makes a sprite span its pixel count divided by 8
                // in cells. For example, a 16-pixel-wide sprite at 100 pixels per unit gets
                // baseUnit 12.5 and covers 2 cells.
                float baseUnit = Mathf.Max(0.0001f, sprite.pixelsPerUnit) / OverlayPixelsPerCell;
                float scaleX = baseUnit * overlayScale * (overlay.FlipX ? -1f : 1f);
                float scaleY = baseUnit * overlayScale * (overlay.FlipY ? -1f : 1f);

                renderer.sprite = sprite;
                renderer.color = Color.white;
                // The +0.5 offset places the sprite's pivot at the centre of cell (X, Y) instead
                // of its corner.
                renderer.transform.localPosition = new Vector3(overlay.X + 0.5f, overlay.Y + 0.5f, 0f);
                // The rotation is negated, so a positive Rotation turns the sprite clockwise.
                renderer.transform.localRotation = Quaternion.Euler(0f, 0f, -overlay.Rotation);
                renderer.transform.localScale = new Vector3(scaleX, scaleY, 1f);
                renderer.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Grows the pool until the index exists, then returns that entry. New renderers sit under
        /// the overlay root on the preview layer with sorting order 2.
        /// </summary>
        private SpriteRenderer AcquireOverlayRenderer(int index)
        {
            if (_previewOverlayRoot == null || index < 0)
            {
                return null;
            }

            while (_overlaySpritePool.Count <= index)
            {
                GameObject spriteObject = new GameObject("OverlaySprite_" + _overlaySpritePool.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                spriteObject.transform.SetParent(_previewOverlayRoot, false);
                spriteObject.layer = PreviewLayer;
                SpriteRenderer renderer = spriteObject.AddComponent<SpriteRenderer>();
                renderer.sortingOrder = 2;
                renderer.color = Color.white;
                _overlaySpritePool.Add(renderer);
            }

            return _overlaySpritePool[index];
        }

        /// <summary>
        /// Skips id 0, negative ids, ids past the palette and null palette slots, which leaves the
        /// cell empty.
        /// </summary>
        private static void SetTileIfValid(Tilemap tilemap, int x, int y, int blockId, TileBase[] worldTiles)
        {
            if (tilemap == null || worldTiles == null || blockId <= 0 || blockId >= worldTiles.Length)
            {
                return;
            }

            TileBase tile = worldTiles[blockId];
            if (tile == null)
            {
                return;
            }

            tilemap.SetTile(new Vector3Int(x, y, 0), tile);
        }

        /// <summary>
        /// Uses a single integer scale for both axes. For example, 40x20 cells gives scale 256/40 =
        /// 6 and an output of 240x120. A 300x10 grid gets scale 1 and a 300x10 output.
        /// </summary>
        private static void CalculatePreviewOutputSize(int width, int height, out int outputWidth, out int outputHeight)
        {
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            int dominant = Mathf.Max(width, height);
            int scale = Mathf.Max(1, MaxPreviewSize / dominant);
            outputWidth = Mathf.Max(1, width * scale);
            outputHeight = Mathf.Max(1, height * scale);
        }

        /// <summary>
        /// Reuses the render texture when the size matches. Otherwise it releases the old one and
        /// creates a new point-filtered, clamped texture with a 24-bit depth buffer and no mipmaps
        /// or multisampling.
        /// </summary>
        private void EnsureRenderTexture(int width, int height)
        {
            if (_previewRenderTexture != null && _previewRenderTexture.width == width && _previewRenderTexture.height == height)
            {
                return;
            }

            if (_previewRenderTexture != null)
            {
                _previewRenderTexture.Release();
                UnityEngine.Object.Destroy(_previewRenderTexture);
                _previewRenderTexture = null;
            }

            _previewRenderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            _previewRenderTexture.filterMode = FilterMode.Point;
            _previewRenderTexture.wrapMode = TextureWrapMode.Clamp;
            _previewRenderTexture.useMipMap = false;
            _previewRenderTexture.autoGenerateMips = false;
            _previewRenderTexture.antiAliasing = 1;
            _previewRenderTexture.Create();
        }

        /// <summary>
        /// Destroying the root also destroys its children, including the pooled overlay sprites and
        /// the liquid renderer. The liquid sprite and its texture are not children of the root, so
        /// they are destroyed separately. Clearing the cached palette makes the next render search
        /// again.
        /// </summary>
        private void ReleaseRenderer()
        {
            if (_previewRenderTexture != null)
            {
                _previewRenderTexture.Release();
                UnityEngine.Object.Destroy(_previewRenderTexture);
                _previewRenderTexture = null;
            }

            if (_previewRoot != null)
            {
                UnityEngine.Object.Destroy(_previewRoot);
            }

            _previewRoot = null;
            _previewGrid = null;
            _previewOverlayRoot = null;
            _previewBackgroundTilemap = null;
            _previewForegroundTilemap = null;
            _previewCamera = null;
            _overlaySpritePool.Clear();
            DestroyLiquidSprite();
            _liquidRenderer = null;
            _cachedMenuTilePalette = null;
        }

        /// <summary>
        /// Centres the camera on the painted tiles and picks an orthographic half-height that fits
        /// both axes. For example, a 240x120 output gives aspect 2, and tile extents of 20x10 give
        /// max(10, 20/2) = 10.
        /// </summary>
        private void ConfigurePreviewCamera(int gridWidth, int gridHeight, int textureWidth, int textureHeight)
        {
            float aspect = textureWidth / (float)Mathf.Max(1, textureHeight);
            Bounds tileBounds = CalculateCombinedTileBounds(gridWidth, gridHeight);
            Vector3 center = tileBounds.center;
            // Placed at z -10, which lies inside the near and far clip range of 0.01 to 100.
            _previewCamera.transform.position = new Vector3(center.x, center.y, -10f);
            _previewCamera.transform.rotation = Quaternion.identity;
            _previewCamera.aspect = aspect;
            float halfHeight = Mathf.Max(0.5f, tileBounds.extents.y);
            float halfWidth = Mathf.Max(0.5f, tileBounds.extents.x);
            _previewCamera.orthographicSize = Mathf.Max(halfHeight, halfWidth / Mathf.Max(0.0001f, aspect));
        }

        /// <summary>
        /// Uses the tilemaps' local bounds, which cover only painted cells, so empty border cells
        /// are left out of the framing. Overlays and liquids are not included in the bounds. When
        /// neither tilemap has tiles, the bounds default to the full grid rectangle from (0,0) to
        /// (width,height).
        /// </summary>
        private Bounds CalculateCombinedTileBounds(int gridWidth, int gridHeight)
        {
            bool hasBounds = false;
            Bounds combined = new Bounds(new Vector3(gridWidth * 0.5f, gridHeight * 0.5f, 0f), new Vector3(gridWidth, gridHeight, 0f));
            if (_previewBackgroundTilemap != null && _previewBackgroundTilemap.cellBounds.size.x > 0 && _previewBackgroundTilemap.cellBounds.size.y > 0)
            {
                combined = _previewBackgroundTilemap.localBounds;
                hasBounds = true;
            }

            if (_previewForegroundTilemap != null && _previewForegroundTilemap.cellBounds.size.x > 0 && _previewForegroundTilemap.cellBounds.size.y > 0)
            {
                Bounds foregroundBounds = _previewForegroundTilemap.localBounds;
                if (!hasBounds)
                {
                    combined = foregroundBounds;
                    hasBounds = true;
                }
                else
                {
                    combined.Encapsulate(foregroundBounds.min);
                    combined.Encapsulate(foregroundBounds.max);
                }
            }

            return combined;
        }

        /// <summary>
        /// Empties both tilemaps and hides the liquid and overlay renderers. Pooled objects stay
        /// alive for the next render.
        /// </summary>
        private void ClearPreviewTilemaps()
        {
            _previewBackgroundTilemap?.ClearAllTiles();
            _previewForegroundTilemap?.ClearAllTiles();
            if (_liquidRenderer != null)
            {
                _liquidRenderer.gameObject.SetActive(false);
            }

            for (int i = 0; i < _overlaySpritePool.Count; i++)
            {
                if (_overlaySpritePool[i] != null)
                {
                    _overlaySpritePool[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Finds a direct child by name or creates it, so repeated EnsurePreviewRenderer calls
        /// never duplicate children.
        /// </summary>
        private static Transform GetOrCreateChild(Transform parent, string name)
        {
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                return existing;
            }

            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child.transform;
        }

        private static void SetLayerRecursively(Transform root, int layer)
        {
            if (root == null)
            {
                return;
            }

            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
            {
                SetLayerRecursively(root.GetChild(i), layer);
            }
        }

        /// <summary>
        /// Fills a rectangle clipped to the texture on all sides, so rectangles that start
        /// off-texture or run past an edge are safe to pass.
        /// </summary>
        private static void FillRect(Color32[] pixels, int width, int height, int x, int y, int rectW, int rectH, Color32 color)
        {
            int maxY = Mathf.Min(height, y + rectH);
            int maxX = Mathf.Min(width, x + rectW);
            for (int py = Mathf.Max(0, y); py < maxY; py++)
            {
                int rowBase = py * width;
                for (int px = Mathf.Max(0, x); px < maxX; px++)
                {
                    pixels[rowBase + px] = color;
                }
            }
        }

        /// <summary>
        /// Maps '.', space and '\0' to transparent, which BuildMarkerTexture skips. '*' and '0' get
        /// fixed colours. Any other character gets a colour derived from its code with unchecked
        /// wraparound. Each channel lands in 70..209, because the absolute remainder is 0..139.
        /// </summary>
        private static Color32 MarkerToColor(char marker)
        {
            if (marker == '.' || marker == ' ' || marker == '\0')
            {
                return new Color32(0, 0, 0, 0);
            }

            if (marker == '*')
            {
                return new Color32(180, 230, 120, 255);
            }

            if (marker == '0')
            {
                return new Color32(220, 160, 90, 255);
            }

            unchecked
            {
                int hash = marker * 1103515245 + 12345;
                byte r = (byte)(70 + Math.Abs(hash % 140));
                byte g = (byte)(70 + Math.Abs((hash / 7) % 140));
                byte b = (byte)(70 + Math.Abs((hash / 13) % 140));
                return new Color32(r, g, b, 255);
            }
        }

        /// <summary>
        /// Key format is version:remoteId:contentHash. A new content hash therefore produces a new
        /// key, and a new preview is rendered for it.
        /// </summary>
        private static string BuildKey(CommunityStructureMetadata metadata)
        {
            return PreviewCacheVersion + ":" + metadata.RemoteId + ":" + metadata.ContentHash;
        }

        /// <summary>
        /// Public form of the key for callers building the retained set for TrimMemoryCache. Null
        /// metadata yields an empty string.
        /// </summary>
        public static string GetCacheKey(CommunityStructureMetadata metadata)
        {
            return metadata == null ? string.Empty : BuildKey(metadata);
        }

        /// <summary>
        /// Files go under BepInEx's cache path in MoreStructures/PreviewCache. The name uses the
        /// same three parts as the memory key, joined with underscores and sanitized.
        /// </summary>
        private static string GetDiskCachePath(CommunityStructureMetadata metadata)
        {
            string root = Path.Combine(Paths.CachePath, "MoreStructures", "PreviewCache");
            string fileName = SanitizeFileName(PreviewCacheVersion + "_" + metadata.RemoteId + "_" + metadata.ContentHash + ".png");
            return Path.Combine(root, fileName);
        }

        /// <summary>
        /// Replaces each character that the platform forbids in file names with '_'. The set comes
        /// from Path.GetInvalidFileNameChars and differs by operating system.
        /// </summary>
        private static string SanitizeFileName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "preview.png";
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                for (int j = 0; j < invalidChars.Length; j++)
                {
                    if (chars[i] == invalidChars[j])
                    {
                        chars[i] = '_';
                        break;
                    }
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// Calls ImageConversion.LoadImage through reflection. It tries the three-argument overload
        /// with markNonReadable false, then the two-argument one. It returns true only when the
        /// call reports success, and false on any lookup or invocation failure.
        /// </summary>
        private static bool TryLoadImage(Texture2D texture, byte[] bytes)
        {
            if (texture == null || bytes == null || bytes.Length == 0)
            {
                return false;
            }

            try
            {
                Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (imageConversionType == null)
                {
                    return false;
                }

                MethodInfo loadMethod = imageConversionType.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (loadMethod != null)
                {
                    object result = loadMethod.Invoke(null, new object[] { texture, bytes, false });
                    return result is bool && (bool)result;
                }

                loadMethod = imageConversionType.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (loadMethod != null)
                {
                    object result = loadMethod.Invoke(null, new object[] { texture, bytes });
                    return result is bool && (bool)result;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Calls ImageConversion.EncodeToPNG through reflection. It returns null when the type or
        /// method cannot be found or the call throws, and ProcessQueue then skips the disk write.
        /// </summary>
        private static byte[] TryEncodePng(Texture2D texture)
        {
            if (texture == null)
            {
                return null;
            }

            try
            {
                Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (imageConversionType == null)
                {
                    return null;
                }

                MethodInfo encodeMethod = imageConversionType.GetMethod("EncodeToPNG", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D) }, null);
                if (encodeMethod == null)
                {
                    return null;
                }

                return encodeMethod.Invoke(null, new object[] { texture }) as byte[];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Holds a list of screen-pass material floats on the player camera. Capture records their
        /// current values, ApplyNeutralPreviewValues sets the fixed preview values, and Restore
        /// writes the originals back. Without a player camera the list is empty, and both calls do
        /// nothing.
        /// </summary>
        private sealed class PreviewScreenEffectState
        {
            private readonly List<MaterialFloatState> _floatStates = new List<MaterialFloatState>();

            public static PreviewScreenEffectState Capture()
            {
                PreviewScreenEffectState state = new PreviewScreenEffectState();
                PlayerCamera playerCamera = PlayerCamera.main;
                if (playerCamera == null)
                {
                    return state;
                }

                state.Capture(playerCamera.mainScreenPass, "_Pain", 0f);
                state.Capture(playerCamera.mainScreenPass, "_LowOxyAmt", 0f);
                state.Capture(playerCamera.mainScreenPass, "_BloodAmount", 1f);
                state.Capture(playerCamera.mainScreenPass, "_Stamina", 1f);
                state.Capture(playerCamera.mainScreenPass, "_Consciousness", 1f);
                state.Capture(playerCamera.mainScreenPass, "_FrostAmount", 0f);
                state.Capture(playerCamera.mainScreenPass, "_OverheatAmount", 0f);
                state.Capture(playerCamera.mainScreenPass, "_BadFocusAmount", 0f);
                state.Capture(playerCamera.mainScreenPass, "_InsanityFX", 0f);
                state.Capture(playerCamera.mainScreenPass, "_BrightMult", 1f);
                state.Capture(playerCamera.mainScreenPass, "_Dirtyness", 0f);
                state.Capture(playerCamera.mainScreenPass, "_SaturationMult", 1f);
                state.Capture(playerCamera.blurPass, "_BlurIntensity", 0f);
                state.Capture(playerCamera.blurPass, "_HungerIntensity", 0f);
                state.Capture(playerCamera.blurPass, "_DropletAmount", 0f);
                state.Capture(playerCamera.blurPass, "_SicknessAmount", 0f);
                state.Capture(playerCamera.blurPass, "_Insanity", 0f);
                state.Capture(playerCamera.bonusPass, "_Intensity", 0f);
                state.Capture(playerCamera.bonusPass, "_Distort", 0f);
                state.Capture(playerCamera.bonusPass, "_FlipScreen", 0f);
                state.Capture(playerCamera.damagePass, "_EyeDamage", 0f);
                state.Capture(playerCamera.damagePass, "_BrainDamage", 0f);
                state.Capture(playerCamera.damagePass, "_Bloodloss", 0f);
                state.Capture(playerCamera.damagePass, "_DirectionMult", 0f);
                state.Capture(playerCamera.damagePass, "_RadAmount", 0f);
                return state;
            }

            public void ApplyNeutralPreviewValues()
            {
                for (int i = 0; i < _floatStates.Count; i++)
                {
                    _floatStates[i].ApplyPreviewValue();
                }
            }

            public void Restore()
            {
                // Restores in reverse order of capture, so if one property were captured twice,
                // the earliest original value would be written last.
                for (int i = _floatStates.Count - 1; i >= 0; i--)
                {
                    _floatStates[i].Restore();
                }
            }

            /// <summary>
            /// Records a property only when the material exists and has it. Properties missing from
            /// a shader are never touched.
            /// </summary>
            private void Capture(Material material, string propertyName, float previewValue)
            {
                if (material == null || string.IsNullOrEmpty(propertyName) || !material.HasProperty(propertyName))
                {
                    return;
                }

                _floatStates.Add(new MaterialFloatState(material, propertyName, material.GetFloat(propertyName), previewValue));
            }
        }

        /// <summary>
        /// One material float property, with both the value to restore and the value to use during
        /// the preview render.
        /// </summary>
        private sealed class MaterialFloatState
        {
            private readonly Material _material;
            private readonly string _propertyName;
            private readonly float _originalValue;
            private readonly float _previewValue;

            public MaterialFloatState(Material material, string propertyName, float originalValue, float previewValue)
            {
                _material = material;
                _propertyName = propertyName;
                _originalValue = originalValue;
                _previewValue = previewValue;
            }

            /// <summary>
            /// Rechecks the property before writing, because the material can change or be
            /// destroyed between capture and use.
            /// </summary>
            public void ApplyPreviewValue()
            {
                if (_material != null && _material.HasProperty(_propertyName))
                {
                    _material.SetFloat(_propertyName, _previewValue);
                }
            }

            public void Restore()
            {
                if (_material != null && _material.HasProperty(_propertyName))
                {
                    _material.SetFloat(_propertyName, _originalValue);
                }
            }
        }

        /// <summary>
        /// One queued render. Key is the BuildKey value used to update the pending set and the
        /// memory cache, and Entry may be null.
        /// </summary>
        private struct PreviewRequest
        {
            public string Key;
            public CommunityStructureEntry Entry;
            public CommunityStructureMetadata Metadata;
            public Action<Texture2D> Callback;
        }
    }
}
