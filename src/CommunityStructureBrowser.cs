/*
 * Browses, searches, installs and removes community structures stored in a Firestore collection
 * reached over REST. Catalog pages feed one deduplicated, score-sorted list that is mirrored to a
 * disk cache, valid for 24 hours per catalog URL. A link, ID or name leads to a single-document
 * download written into the structure folder, followed by a structure reload and an installed-file
 * rescan. Requests run as coroutines on a hidden persistent object. Each request kind has an
 * in-flight flag and a generation counter that SuspendRequests bumps so stale coroutines quit.
 * Initialize sets the logger and loads the disk cache.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace Custom_Structures {
    /// <summary>
    /// All state is static, so every caller shares one cache, one installed-file view and at most
    /// one request of each kind.
    /// </summary>
    internal static class CommunityStructureBrowser {
        /// <summary>
        /// Added to catalog URLs only when the configured URL has no pageSize parameter of its own.
        /// </summary>
        private const int CatalogPageSize = 30;
        /// <summary>
        /// Caps how many entries SaveCatalogCache writes to disk. The in-memory list is not
        /// trimmed, so entries past the first 600 in sort order are gone after the next load from
        /// disk.
        /// </summary>
        private const int MaxCachedCatalogEntries = 600;
        /// <summary>
        /// Sent as the limit of each runQuery prefix search, so one search attempt adds at most ten
        /// entries to the cache.
        /// </summary>
        private const int RemoteSearchMaxDocuments = 10;
        /// <summary>
        /// Upper bound on the attempts built per query: the requested field, the author field, then
        /// the first letter with its case swapped.
        /// </summary>
        private const int RemoteSearchMaxAttempts = 3;
        /// <summary>
        /// A disk cache whose saved timestamp is older than this many hours is ignored on load.
        /// </summary>
        private const double CatalogDiskCacheMaxAgeHours = 24.0;
        /// <summary>
        /// PlayerPrefs key for a user-set catalog URL; when it is absent or blank, GetCatalogUrl
        /// falls back to the default.
        /// </summary>
        private const string CatalogUrlPlayerPrefKey = "MoreStructures_RemoteCatalogUrl";
        private const string DefaultCatalogUrl = "https://firestore.googleapis.com/v1/projects/YOUR_PROJECT_ID/databases/(default)/documents/published_levels?pageSize=30&orderBy=score%20desc&key=YOUR_API_KEY";
        /// <summary>
        /// Single documents are fetched by appending the escaped ID and the key query to this
        /// prefix.
        /// </summary>
        private const string DocumentUrlPrefix = "https://firestore.googleapis.com/v1/projects/YOUR_PROJECT_ID/databases/(default)/documents/published_levels/";
        private const string ApiKeyQuery = "?key=YOUR_API_KEY";

        private static ManualLogSource Logger;
        /// <summary>
        /// Hidden component that only hosts coroutines; EnsureRunner creates it lazily and
        /// SuspendRequests destroys it.
        /// </summary>
        private static BrowserRunner Runner;
        /// <summary>
        /// In-flight flags reject a second request of the same kind. Download and disable also
        /// check each other's flag, because both change files in the structure folder.
        /// </summary>
        private static bool IsCatalogRequestInFlight;
        private static bool IsDownloadRequestInFlight;
        private static bool IsDisableRequestInFlight;
        private static bool IsRemoteSearchRequestInFlight;
        /// <summary>
        /// Each coroutine records the generation current at its start and compares it after every
        /// network wait. When SuspendRequests has incremented the counter, the older coroutine
        /// exits without clearing flags or reporting completion.
        /// </summary>
        private static int CatalogRequestGeneration;
        private static int DownloadRequestGeneration;
        private static int RemoteSearchRequestGeneration;
        /// <summary>
        /// Kept so SuspendRequests can abort the pending web request; each is reset to null once
        /// its coroutine finishes.
        /// </summary>
        private static UnityWebRequest ActiveCatalogRequest;
        private static UnityWebRequest ActiveDownloadRequest;
        private static UnityWebRequest ActiveRemoteSearchRequest;
        private static string LastCatalogStatus = "Catalog has not been loaded yet.";
        /// <summary>
        /// Firestore page token for the next catalog page; an empty value means no further pages
        /// and makes HasMoreCatalogEntries false.
        /// </summary>
        private static string NextCatalogPageToken = string.Empty;
        /// <summary>
        /// Remote entries from catalog pages, searches and downloads, kept unique by ID and sorted
        /// by score, then newest creation, then name.
        /// </summary>
        private static readonly List<CommunityStructureEntry> CachedEntriesInternal = new List<CommunityStructureEntry>();
        /// <summary>
        /// Entries built from files in the structure folder, with the two sets below as fast
        /// lookups; RefreshInstalledEntries rebuilds all three together.
        /// </summary>
        private static readonly List<CommunityStructureEntry> InstalledEntriesInternal = new List<CommunityStructureEntry>();
        private static readonly HashSet<string> InstalledRemoteIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> InstalledDefinitionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts true so the first installed-entry query scans the folder; set again after
        /// installs, removals and InvalidateInstalledEntries.
        /// </summary>
        private static bool InstalledEntriesDirty = true;

        public static bool IsRefreshingCatalog => IsCatalogRequestInFlight;
        public static bool IsDownloadingStructure => IsDownloadRequestInFlight;
        public static bool IsDisablingStructure => IsDisableRequestInFlight;
        public static bool IsSearchingRemoteCatalog => IsRemoteSearchRequestInFlight;
        public static bool IsMutatingStructure => IsDownloadRequestInFlight || IsDisableRequestInFlight;
        /// <summary>
        /// Paging continues only while the last page response carried a token.
        /// </summary>
        public static bool HasMoreCatalogEntries => !string.IsNullOrWhiteSpace(NextCatalogPageToken);
        public static int CachedCount => CachedEntriesInternal.Count;
        public static string CatalogStatus => LastCatalogStatus;

        public static void Initialize(ManualLogSource logger) {
            Logger = logger;
            TryLoadCatalogCache();
        }

        /// <summary>
        /// Abandons every network operation. Bumping the generations makes any resumed coroutine
        /// exit, aborting ends pending requests, and destroying the runner stops its coroutines;
        /// EnsureRunner recreates the runner on the next request. Disabling runs synchronously and
        /// has no request to abort, so its flag is not touched here.
        /// </summary>
        public static void SuspendRequests() {
            CatalogRequestGeneration++;
            IsCatalogRequestInFlight = false;
            if (ActiveCatalogRequest != null) {
                ActiveCatalogRequest.Abort();
                ActiveCatalogRequest = null;
            }
            DownloadRequestGeneration++;
            IsDownloadRequestInFlight = false;
            RemoteSearchRequestGeneration++;
            IsRemoteSearchRequestInFlight = false;
            if (ActiveRemoteSearchRequest != null) {
                ActiveRemoteSearchRequest.Abort();
                ActiveRemoteSearchRequest = null;
            }
            if (ActiveDownloadRequest != null) {
                ActiveDownloadRequest.Abort();
                ActiveDownloadRequest = null;
            }
            if (Runner != null) {
                UnityEngine.Object.Destroy(Runner.gameObject);
                Runner = null;
            }
        }

        public static void InvalidateInstalledEntries() {
            InstalledEntriesDirty = true;
        }

        /// <summary>
        /// A stored value that is blank counts as unset, so the default URL is returned.
        /// </summary>
        public static string GetCatalogUrl() {
            string prefValue = PlayerPrefs.GetString(CatalogUrlPlayerPrefKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(prefValue)) {
                return prefValue.Trim();
            }
            return DefaultCatalogUrl;
        }

        /// <summary>
        /// Returns false only for a URL that is not an absolute http or https address, and a blank
        /// URL resets to the default. Either accepted change empties the in-memory cache and page
        /// token, so entries from the old source never mix with the new one. The disk cache stays
        /// on disk but is skipped on load because its stored URL no longer matches.
        /// </summary>
        public static bool TrySetCatalogUrl(string url, out string message) {
            if (string.IsNullOrWhiteSpace(url)) {
                PlayerPrefs.DeleteKey(CatalogUrlPlayerPrefKey);
                PlayerPrefs.Save();
                CachedEntriesInternal.Clear();
                NextCatalogPageToken = string.Empty;
                message = "Remote catalog source reset to default (Firebase).";
                return true;
            }

            string trimmed = url.Trim();
            Uri parsed;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)) {
                message = "Invalid URL. Use a full http/https URL.";
                return false;
            }

            PlayerPrefs.SetString(CatalogUrlPlayerPrefKey, trimmed);
            PlayerPrefs.Save();
            CachedEntriesInternal.Clear();
            NextCatalogPageToken = string.Empty;
            message = "Remote catalog source updated to: " + trimmed;
            return true;
        }

        /// <summary>
        /// Reloads from the first page. The cache is replaced only once that page parses, and the
        /// callback receives success and a status message from the coroutine.
        /// </summary>
        public static void RefreshCatalog(Action<bool, string> onComplete) {
            EnsureRunner();
            if (IsCatalogRequestInFlight) {
                if (onComplete != null) {
                    onComplete(false, "A catalog refresh is already running.");
                }
                return;
            }

            Runner.StartCoroutine(RefreshCatalogCoroutine(onComplete));
        }

        /// <summary>
        /// Appends the page named by NextCatalogPageToken. With no token left, the call only
        /// reports that everything is shown, so repeated calls after the last page are harmless.
        /// </summary>
        public static void LoadNextCatalogPage(Action<bool, string> onComplete) {
            EnsureRunner();
            if (IsCatalogRequestInFlight) {
                if (onComplete != null) {
                    onComplete(false, "A catalog request is already running.");
                }
                return;
            }
            if (!HasMoreCatalogEntries) {
                if (onComplete != null) {
                    onComplete(false, "All loaded catalog entries are already shown.");
                }
                return;
            }
            Runner.StartCoroutine(LoadCatalogPageCoroutine(false, onComplete));
        }

        // Full catalog search (not just the loaded page cache). One
        // Firestore runQuery per candidate field/prefix against the same
        // collection the catalog GETs use; matches are merged into the cache.
        public static void SearchRemoteCatalog(string query, Action<bool, string> onComplete) {
            EnsureRunner();
            if (IsRemoteSearchRequestInFlight) {
                if (onComplete != null) {
                    onComplete(false, "A catalog search is already running.");
                }
                return;
            }

            string endpoint, collectionId;
            // Fails when the catalog URL has no single-segment collection after /documents/ or no
            // key parameter, since the runQuery endpoint is derived from that URL.
            if (!TryBuildRunQueryRequest(GetCatalogUrl(), out endpoint, out collectionId)) {
                if (onComplete != null) {
                    onComplete(false, "Catalog search needs the default Firebase source.");
                }
                return;
            }

            // An empty list means the filter found no searchable term in the query.
            List<RemoteSearchAttempt> attempts = BuildRemoteSearchAttempts(query);
            if (attempts.Count == 0) {
                if (onComplete != null) {
                    onComplete(false, "Nothing to search the catalog for.");
                }
                return;
            }

            // The generation is fixed here and passed in. The in-flight flag is set by the
            // coroutine, and Unity runs a coroutine synchronously up to its first yield, so the
            // flag is already true when StartCoroutine returns.
            int requestGeneration = ++RemoteSearchRequestGeneration;
            Runner.StartCoroutine(RemoteSearchCoroutine(attempts, endpoint, collectionId, requestGeneration, onComplete));
        }

        /// <summary>
        /// Installed entries come first, then cached ones. The count is clamped to at least one: a
        /// count of 0 with 5 merged entries returns 1 entry, while an empty merge returns an empty
        /// list because taking one from nothing gives nothing.
        /// </summary>
        public static List<CommunityStructureEntry> BrowseCached(int count) {
            EnsureInstalledEntriesCurrent();
            List<CommunityStructureEntry> merged = MergeInstalledEntriesFirst();
            int take = Math.Max(1, Math.Min(merged.Count, count));
            return merged.Take(take).ToList();
        }

        public static List<CommunityStructureEntry> SearchCached(string query, int count) {
            // A blank query returns nothing rather than the whole list. The filter is given
            // IsEnabled so it can test install state per entry.
            string trimmed = (query ?? string.Empty).Trim();
            if (trimmed.Length == 0) {
                return new List<CommunityStructureEntry>();
            }
            EnsureInstalledEntriesCurrent();
            List<CommunityStructureEntry> merged = MergeInstalledEntriesFirst();
            int take = Math.Max(1, Math.Min(merged.Count, count));
            return CommunityStructureCatalogFilter
                .Apply(merged, trimmed, entry => IsEnabled(entry.Id, null))
                .Take(take)
                .ToList();
        }

        public static List<string> GetCachedIds(int count) {
            // Clamps the count to 1..200, so GetCachedIds(0) returns at most one ID and
            // GetCachedIds(500) at most 200. Entries with blank IDs are skipped before counting.
            int take = Math.Max(1, Math.Min(200, count));
            return CachedEntriesInternal
                .Select(entry => entry.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Take(take)
                .ToList();
        }

        /// <summary>
        /// Validates the input and starts the download coroutine. A running download or disable
        /// blocks this call, and a rejected call invokes the callback at once with the reason.
        /// </summary>
        public static void DownloadAndInstall(string structureId, Action<bool, string> onComplete) {
            EnsureRunner();
            string trimmedId = (structureId ?? string.Empty).Trim();
            if (trimmedId.Length == 0) {
                if (onComplete != null) {
                    onComplete(false, "Structure ID cannot be empty.");
                }
                return;
            }
            if (IsDownloadRequestInFlight) {
                if (onComplete != null) {
                    onComplete(false, "Another structure download/install is already running.");
                }
                return;
            }
            if (IsDisableRequestInFlight) {
                if (onComplete != null) {
                    onComplete(false, "A structure disable operation is already running.");
                }
                return;
            }

            Runner.StartCoroutine(DownloadAndInstallCoroutine(trimmedId, onComplete));
        }

        /// <summary>
        /// Refreshes the installed sets if they are dirty, then matches the trimmed ID, ignoring
        /// case, against IDs resolved from installed file names. IDs starting with 'local:' are
        /// never in that set.
        /// </summary>
        public static bool IsInstalled(string structureId) {
            string trimmedId = (structureId ?? string.Empty).Trim();
            if (trimmedId.Length == 0) {
                return false;
            }
            EnsureInstalledEntriesCurrent();
            return InstalledRemoteIds.Contains(trimmedId);
        }

        public static bool IsEnabled(string structureId, string structureDefinitionName = null) {
            // IsInstalled also refreshes the installed sets, so InstalledDefinitionNames below is
            // current when the name check runs.
            if (IsInstalled(structureId)) {
                return true;
            }

            // Without an installed ID, a definition name counts as enabled when an installed file
            // declares it or the world generator already has a definition under that key.
            string trimmedDefinitionName = (structureDefinitionName ?? string.Empty).Trim();
            if (trimmedDefinitionName.Length > 0) {
                if (InstalledDefinitionNames.Contains(trimmedDefinitionName) ||
                    WorldGenerationPatcher.StructureDefinitions.ContainsKey(trimmedDefinitionName)) {
                    return true;
                }
            }

            return false;
        }

        public static void DisableInstalled(string structureId, Action<bool, string> onComplete) {
            DisableInstalled(structureId, null, onComplete);
        }

        /// <summary>
        /// Runs synchronously. It collects files matching the ID-based names and, optionally, files
        /// that declare the definition name, then deletes them, reloads structures and rescans the
        /// folder. The in-flight flag is cleared on every exit path, including the exception
        /// handler, so a failed delete does not block later operations.
        /// </summary>
        public static void DisableInstalled(string structureId, string structureDefinitionName, Action<bool, string> onComplete) {
            string trimmedId = (structureId ?? string.Empty).Trim();
            if (trimmedId.Length == 0) {
                if (onComplete != null) {
                    onComplete(false, "Structure ID cannot be empty.");
                }
                return;
            }
            if (IsDownloadRequestInFlight) {
                if (onComplete != null) {
                    onComplete(false, "A structure download/install is already running.");
                }
                return;
            }
            if (IsDisableRequestInFlight) {
                if (onComplete != null) {
                    onComplete(false, "Another structure disable operation is already running.");
                }
                return;
            }

            IsDisableRequestInFlight = true;
            try {
                // A case-insensitive set merges the ID and definition-name results, so a file
                // found both ways is deleted and counted once.
                HashSet<string> targets = new HashSet<string>(
                    FindInstalledStructureFiles(trimmedId),
                    StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(structureDefinitionName)) {
                    foreach (string path in FindFilesByDefinitionName(structureDefinitionName.Trim())) {
                        targets.Add(path);
                    }
                }

                // This path returns from inside the try, so the flag is cleared here before the
                // callback.
                if (targets.Count == 0) {
                    IsDisableRequestInFlight = false;
                    if (onComplete != null) {
                        onComplete(false, "No local downloaded files were found for '" + trimmedId + "'.");
                    }
                    return;
                }

                foreach (string target in targets) {
                    if (File.Exists(target)) {
                        File.Delete(target);
                    }
                }

                // Structures are reloaded after the deletes so the reload sees the folder without
                // those files. The installed sets are then rebuilt at once instead of waiting for
                // the next query.
                int loadedCount = ConsoleScriptPatcher.ReloadStructuresAndRefreshCommands();
                InstalledEntriesDirty = true;
                RefreshInstalledEntries();
                IsDisableRequestInFlight = false;
                if (onComplete != null) {
                    onComplete(
                        true,
                        string.Format(
                            "Disabled '{0}' by removing {1} file(s). Loaded structures: {2}.",
                            trimmedId,
                            targets.Count,
                            loadedCount));
                }
            }
            catch (Exception ex) {
                IsDisableRequestInFlight = false;
                if (onComplete != null) {
                    onComplete(false, "Failed disabling '" + trimmedId + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Scans the top level of the structure folder for .txt and .ms2.json files and keeps those
        /// whose parsed metadata declares the given definition name. Each candidate file is read in
        /// full.
        /// </summary>
        private static List<string> FindFilesByDefinitionName(string definitionName) {
            string outputDirectory = ResolveStructureOutputDirectory();
            if (!Directory.Exists(outputDirectory) || string.IsNullOrWhiteSpace(definitionName)) {
                return new List<string>();
            }

            return Directory
                .GetFiles(outputDirectory, "*.*", SearchOption.TopDirectoryOnly)
                .Where(path => path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                               path.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase))
                .Where(path => FileDeclaresDefinitionName(path, definitionName))
                .ToList();
        }

        private static bool FileDeclaresDefinitionName(string filePath, string definitionName) {
            try {
                string content = File.ReadAllText(filePath);
                // The metadata parser takes an entry, so a throwaway entry wraps the file text;
                // only its parsed DefinitionName is used.
                CommunityStructureEntry candidate = new CommunityStructureEntry {
                    Id = ResolveRemoteIdFromInstalledFileName(filePath),
                    Name = ResolveInstalledDisplayName(filePath),
                    Author = "Installed",
                    Code = content,
                    CreatedAtUtc = File.GetLastWriteTimeUtc(filePath),
                    Score = 0
                };
                // The parsed name is trimmed and compared ignoring case. Null metadata or a null
                // name compares unequal to any non-blank definition name.
                return string.Equals(
                    CommunityStructureMetadataParser.Parse(candidate)?.DefinitionName?.Trim(),
                    definitionName,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) {
                // Read or parse failures are logged and count as no match, so one bad file does
                // not stop the scan.
                Logger?.LogWarning("Failed reading structure file '" + Path.GetFileName(filePath) + "'. Oop. " + ex.Message);
            }
            return false;
        }

        private static IEnumerator RefreshCatalogCoroutine(Action<bool, string> onComplete) {
            yield return LoadCatalogPageCoroutine(true, onComplete);
        }

        /// <summary>
        /// Loads one catalog page. A reset clears the page token before the URL is built, so the
        /// first page is requested. On success the page is merged, the next token stored and the
        /// cache saved to disk.
        /// </summary>
        private static IEnumerator LoadCatalogPageCoroutine(bool resetCatalog, Action<bool, string> onComplete) {
            int requestGeneration = ++CatalogRequestGeneration;
            IsCatalogRequestInFlight = true;
            if (resetCatalog) {
                NextCatalogPageToken = string.Empty;
            }

            string url = BuildCatalogPageUrl(resetCatalog ? null : NextCatalogPageToken);
            // An early yield break inside this block still disposes the request.
            using (UnityWebRequest request = UnityWebRequest.Get(url)) {
                ActiveCatalogRequest = request;
                // Timeout is in seconds; a timeout shows up as a non-success result and is
                // reported like any other failure.
                request.timeout = 20;
                request.SetRequestHeader("User-Agent", "MoreStructuresMod");
                yield return request.SendWebRequest();
                // A mismatch means SuspendRequests ran during the wait, and a newer request may
                // have started since. Returning without touching the flags or ActiveCatalogRequest
                // keeps that newer request's state intact.
                if (requestGeneration != CatalogRequestGeneration) {
                    yield break;
                }

                if (request.result != UnityWebRequest.Result.Success) {
                    LastCatalogStatus = "Catalog refresh failed: " + request.error;
                    ActiveCatalogRequest = null;
                    IsCatalogRequestInFlight = false;
                    if (onComplete != null) {
                        onComplete(false, LastCatalogStatus);
                    }
                    yield break;
                }

                List<CommunityStructureEntry> entries;
                string nextPageToken;
                string parseError;
                if (!TryParseCatalogResponse(request.downloadHandler.text, out entries, out nextPageToken, out parseError)) {
                    LastCatalogStatus = "Catalog parse failed: " + parseError;
                    ActiveCatalogRequest = null;
                    IsCatalogRequestInFlight = false;
                    if (onComplete != null) {
                        onComplete(false, LastCatalogStatus);
                    }
                    yield break;
                }

                // Clearing only after a successful parse means a failed refresh keeps the entries
                // already shown.
                if (resetCatalog) {
                    CachedEntriesInternal.Clear();
                }
                AddUniqueCachedEntries(entries);
                // A missing token ends paging; HasMoreCatalogEntries then reports false and the
                // status drops the scroll hint.
                NextCatalogPageToken = nextPageToken ?? string.Empty;
                LastCatalogStatus = HasMoreCatalogEntries
                    ? string.Format("Catalog loaded: {0} entries. Scroll down or search to load more.", CachedEntriesInternal.Count)
                    : string.Format("Catalog loaded: {0} entries.", CachedEntriesInternal.Count);
                // Every successful page rewrites the disk cache, including the new page token, so
                // a later startup can continue paging from it.
                SaveCatalogCache();
            }

            ActiveCatalogRequest = null;
            IsCatalogRequestInFlight = false;
            if (onComplete != null) {
                onComplete(true, LastCatalogStatus);
            }
        }

        /// <summary>
        /// Resolves console input in this order: share link, a unique or same-named match in the
        /// loaded cache, the raw text as a document ID, then a remote name search followed by
        /// another cache lookup. Surrounding double quotes are stripped first, so a quoted name
        /// such as "My Tower" works.
        /// </summary>
        public static void DownloadFromConsoleInput(string input, Action<bool, string> onComplete) {
            string trimmed = (input ?? string.Empty).Trim().Trim('"');
            if (trimmed.Length == 0) {
                if (onComplete != null) {
                    onComplete(false, "Give a share link, structure ID, or structure name.");
                }
                return;
            }

            // Share link first, so pasted links never fall through to name resolution.
            string idFromLink;
            if (TryExtractIdFromLink(trimmed, out idFromLink)) {
                DownloadAndInstall(idFromLink, onComplete);
                return;
            }

            CommunityStructureEntry byName;
            string ambiguity;
            if (TryFindCachedByName(trimmed, out byName, out ambiguity)) {
                DownloadAndInstall(byName.Id, onComplete);
                return;
            }
            if (ambiguity != null) {
                // Several loaded structures share that name; don't guess, don't hit the network.
                if (onComplete != null) {
                    onComplete(false, ambiguity);
                }
                return;
            }

            // Try the input as a document ID first; if that fails, search the remote
            // catalog by name and resolve against the refreshed cache.
            DownloadAndInstall(trimmed, (installed, message) => {
                if (installed) {
                    if (onComplete != null) {
                        onComplete(true, message);
                    }
                    return;
                }
                SearchRemoteCatalog(trimmed, (searched, searchMessage) => {
                    CommunityStructureEntry resolved;
                    string remoteAmbiguity;
                    // The search merged its matches into the cache, so the same name lookup is
                    // repeated against the larger cache.
                    if (TryFindCachedByName(trimmed, out resolved, out remoteAmbiguity)) {
                        DownloadAndInstall(resolved.Id, onComplete);
                        return;
                    }
                    if (onComplete != null) {
                        // An ambiguity message takes precedence. If the search itself failed, its
                        // own message is passed on instead of a generic not-found.
                        onComplete(false, remoteAmbiguity ?? (searched ? "No structure found with the ID or name '" + trimmed + "'." : searchMessage));
                    }
                });
            });
        }

        /// <summary>
        /// Accepts only absolute http or https URLs. An id query parameter takes precedence.
        /// Otherwise the segment after the first 's' or 'published_levels' segment is taken and
        /// unescaped: a path /s/abc%20x yields 'abc x', and a query ?id=abc yields 'abc'.
        /// </summary>
        private static bool TryExtractIdFromLink(string input, out string id) {
            id = null;
            Uri parsed;
            if (!Uri.TryCreate(input, UriKind.Absolute, out parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)) {
                return false;
            }

            string idParam = ReadQueryParameterValue(parsed.Query, "id");
            if (!string.IsNullOrWhiteSpace(idParam)) {
                id = idParam.Trim();
                return true;
            }

            string[] segments = parsed.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The loop stops one short of the end so segments[i + 1] always exists; a marker that
            // is the last segment yields no ID.
            for (int i = 0; i < segments.Length - 1; i++) {
                if (segments[i] == "s" || segments[i] == "published_levels") {
                    id = Uri.UnescapeDataString(segments[i + 1]).Trim();
                    // An ID that trims to empty returns false, leaving id as an empty string.
                    return id.Length > 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries exact name matches first, then prefix matches, both ignoring case, against trimmed
        /// names of entries that have an ID and a name. With cached names 'Tower' and 'Tower Big',
        /// input 'tower' matches only 'Tower' exactly. Input 'Tow' matches both by prefix, and
        /// since the names differ it returns false with an ambiguity message.
        /// </summary>
        private static bool TryFindCachedByName(string name, out CommunityStructureEntry entry, out string ambiguity) {
            entry = null;
            ambiguity = null;
            List<CommunityStructureEntry> cached = CachedEntriesInternal
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Name))
                .ToList();

            List<CommunityStructureEntry> matches = cached
                .Where(e => string.Equals(e.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0) {
                matches = cached
                    .Where(e => e.Name.Trim().StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            if (matches.Count == 1) {
                entry = matches[0];
                return true;
            }

            if (matches.Count > 1) {
                // Several structures can share one name. If every match is the exact same
                // name, resolve to the higher-rated one instead of failing the whole import.
                // Anything else stays an ambiguity error.
                bool sameName = matches.All(e =>
                    string.Equals(e.Name.Trim(), matches[0].Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (sameName) {
                    // OrderByDescending is stable, so among equal scores the entry earliest in
                    // cache order wins, which is the one created most recently.
                    entry = matches
                        .OrderByDescending(e => e.Score)
                        .First();
                    return true;
                }

                // At most six matches are listed, each with its ID, so the user can retry with an
                // exact ID.
                ambiguity = "'" + name + "' matches several structures: " +
                            string.Join(", ", matches.Take(6).Select(e => e.Name.Trim() + " (" + e.Id + ")").ToArray()) +
                            ". Use the full name or ID.";
            }
            // Ambiguity stays null when nothing matched, which callers use to tell not found from
            // ambiguous.
            return false;
        }

        /// <summary>
        /// Fetches one document by ID, checks that it has code and merges it into the cache. It
        /// then writes the code into the structure folder, reloads structures and rescans installed
        /// files. The in-flight flag is cleared on each exit path except a generation change, where
        /// SuspendRequests has already cleared it.
        /// </summary>
        private static IEnumerator DownloadAndInstallCoroutine(string structureId, Action<bool, string> onComplete) {
            int requestGeneration = ++DownloadRequestGeneration;
            IsDownloadRequestInFlight = true;

            string url = BuildDocumentUrl(structureId);
            CommunityStructureEntry parsedEntry;
            using (UnityWebRequest request = UnityWebRequest.Get(url)) {
                ActiveDownloadRequest = request;
                request.timeout = 20;
                request.SetRequestHeader("User-Agent", "MoreStructuresMod");
                yield return request.SendWebRequest();
                if (requestGeneration != DownloadRequestGeneration) {
                    yield break;
                }

                if (request.result != UnityWebRequest.Result.Success) {
                    ActiveDownloadRequest = null;
                    IsDownloadRequestInFlight = false;
                    if (onComplete != null) {
                        onComplete(false, "Download failed for '" + structureId + "': " + request.error);
                    }
                    yield break;
                }

                string parseError;
                if (!TryParseSingleDocument(request.downloadHandler.text, out parsedEntry, out parseError)) {
                    ActiveDownloadRequest = null;
                    IsDownloadRequestInFlight = false;
                    if (onComplete != null) {
                        onComplete(false, "Could not parse structure '" + structureId + "': " + parseError);
                    }
                    yield break;
                }
            }
            // Reached only after a successful parse, so parsedEntry is assigned on every path that
            // gets here.
            ActiveDownloadRequest = null;

            // A document without code is rejected before anything is cached or written.
            if (parsedEntry == null || string.IsNullOrWhiteSpace(parsedEntry.Code)) {
                IsDownloadRequestInFlight = false;
                if (onComplete != null) {
                    onComplete(false, "Structure '" + structureId + "' has no code payload.");
                }
                yield break;
            }

            // Merge it into the browser cache so it shows up next time the user opens the catalog.
            AddUniqueCachedEntries(new List<CommunityStructureEntry> { parsedEntry });
            // Saving here keeps the entry even if writing the file fails below. Because the entry
            // is now cached, the rescan after writing can resolve the new file back to this ID
            // through the cache.
            SaveCatalogCache();

            string outputDirectory = ResolveStructureOutputDirectory();
            // Code that looks like schema-versioned JSON gets the .ms2.json extension and
            // everything else .txt; the scanners accept exactly these two.
            string extension = LooksLikeJson(parsedEntry.Code) ? ".ms2.json" : ".txt";
            // Name 'My Tower' with ID 'abc' and plain-text code gives 'My_Tower-abc.txt'. The
            // '-abc' suffix is what FindInstalledStructureFiles and
            // ResolveRemoteIdFromInstalledFileName look for later.
            string fileName = BuildSafeFileName(parsedEntry, extension);
            string outputPath = Path.Combine(outputDirectory, fileName);

            try {
                Directory.CreateDirectory(outputDirectory);
                // Line endings are normalized to the platform newline before writing, and an
                // existing file with the same name is overwritten.
                File.WriteAllText(outputPath, NormalizeLineEndings(parsedEntry.Code));
                // The reload runs before the installed rescan so both see the new file. An
                // exception from either lands in the catch and is reported as a write failure.
                int loadedCount = ConsoleScriptPatcher.ReloadStructuresAndRefreshCommands();
                InstalledEntriesDirty = true;
                RefreshInstalledEntries();

                string friendlyName = string.IsNullOrWhiteSpace(parsedEntry.Name) ? structureId : parsedEntry.Name.Trim();
                ActiveDownloadRequest = null;
                IsDownloadRequestInFlight = false;
                if (onComplete != null) {
                    onComplete(
                        true,
                        string.Format(
                            "Installed '{0}' as '{1}'. Loaded structures: {2}.",
                            friendlyName,
                            fileName,
                            loadedCount));
                }
            }
            catch (Exception ex) {
                ActiveDownloadRequest = null;
                IsDownloadRequestInFlight = false;
                if (onComplete != null) {
                    onComplete(false, "Failed writing '" + fileName + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Parses a catalog list response into entries sorted by score, newest creation, then name.
        /// A response without a documents array counts as success with no entries and an empty page
        /// token, which ends paging. Documents lacking fields or a usable ID are skipped, and
        /// Firestore error objects and deserialization exceptions become false with a message.
        /// </summary>
        private static bool TryParseCatalogResponse(string json, out List<CommunityStructureEntry> entries, out string nextPageToken, out string error) {
            entries = new List<CommunityStructureEntry>();
            nextPageToken = string.Empty;
            error = null;
            try {
                FirestoreApiResponse root = DeserializeJson<FirestoreApiResponse>(json);
                if (root == null) {
                    error = "Top-level JSON object missing.";
                    return false;
                }

                string firestoreError;
                if (TryReadFirestoreError(root, out firestoreError)) {
                    error = firestoreError;
                    return false;
                }

                List<FirestoreDocument> documents = root.documents;
                if (documents == null) {
                    entries = new List<CommunityStructureEntry>();
                    return true;
                }

                nextPageToken = root.nextPageToken ?? string.Empty;

                foreach (FirestoreDocument document in documents) {
                    CommunityStructureEntry parsed;
                    if (TryBuildEntryFromDocument(document, out parsed)) {
                        entries.Add(parsed);
                    }
                }

                entries = entries
                    .OrderByDescending(entry => entry.Score)
                    .ThenByDescending(entry => entry.CreatedAtUtc ?? DateTime.MinValue)
                    .ThenBy(entry => entry.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return true;
            }
            catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Merges new entries into the cache. Existing entries come first in the concatenation, so
        /// on a tie they keep their slot. Two entries are duplicates when their IDs match ignoring
        /// case or when they form a text/JSON pair per IsLegacyJsonDuplicate, and IsPreferredEntry
        /// decides which one stays. Null entries and blank IDs are dropped.
        /// </summary>
        private static void AddUniqueCachedEntries(List<CommunityStructureEntry> entries) {
            if (entries == null || entries.Count == 0) {
                return;
            }

            var merged = CachedEntriesInternal
                .Concat(entries)
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Id))
                .ToList();

            // The list is cleared and rebuilt from the merged copy, so FindIndex only searches
            // entries already accepted.
            CachedEntriesInternal.Clear();
            foreach (CommunityStructureEntry entry in merged) {
                int existingIndex = CachedEntriesInternal.FindIndex(existing =>
                    string.Equals(existing?.Id, entry.Id, StringComparison.OrdinalIgnoreCase) ||
                    IsLegacyJsonDuplicate(existing, entry));
                if (existingIndex >= 0) {
                    if (IsPreferredEntry(entry, CachedEntriesInternal[existingIndex])) {
                        CachedEntriesInternal[existingIndex] = entry;
                    }
                    continue;
                }
                CachedEntriesInternal.Add(entry);
            }

            // Higher score sorts first, then later creation time; entries without a creation time
            // come after dated ones because Nullable.Compare ranks null lowest. Name breaks the
            // remaining ties, ascending and ignoring case. For example, two score-5 entries
            // created at t1 < t2 put the t2 entry first.
            CachedEntriesInternal.Sort((left, right) => {
                int scoreCompare = (right?.Score ?? 0).CompareTo(left?.Score ?? 0);
                if (scoreCompare != 0) {
                    return scoreCompare;
                }
                int createdCompare = Nullable.Compare(right?.CreatedAtUtc, left?.CreatedAtUtc);
                if (createdCompare != 0) {
                    return createdCompare;
                }
                return string.Compare(
                    left?.Name ?? string.Empty,
                    right?.Name ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Loads the disk cache only if it exists, has entries, was saved for the current catalog
        /// URL (ignoring case) and has a save time at most 24 hours old. Otherwise the in-memory
        /// cache is left untouched; a cache saved 30 hours earlier, for example, is skipped. Any
        /// exception is logged, not thrown.
        /// </summary>
        private static void TryLoadCatalogCache() {
            try {
                string path = GetCatalogCachePath();
                if (!File.Exists(path)) {
                    return;
                }

                CommunityStructureCatalogCache cache = DeserializeJson<CommunityStructureCatalogCache>(File.ReadAllText(path));
                if (cache == null || cache.entries == null || cache.entries.Count == 0) {
                    return;
                }

                if (!string.Equals(cache.catalogUrl ?? string.Empty, GetCatalogUrl(), StringComparison.OrdinalIgnoreCase)) {
                    return;
                }

                DateTime savedAt;
                if (!DateTime.TryParse(cache.savedAtUtc ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out savedAt)) {
                    return;
                }
                if ((DateTime.UtcNow - savedAt).TotalHours > CatalogDiskCacheMaxAgeHours) {
                    return;
                }

                CachedEntriesInternal.Clear();
                NextCatalogPageToken = cache.nextPageToken ?? string.Empty;
                // Entries are rebuilt with the same defaults as parsed documents: a blank name
                // becomes Untitled, a blank author Anonymous, and an unparsable time null.
                foreach (CommunityStructureCatalogCacheEntry cached in cache.entries) {
                    if (cached == null || string.IsNullOrWhiteSpace(cached.id)) {
                        continue;
                    }
                    DateTime createdAt;
                    DateTime? parsedCreatedAt = DateTime.TryParse(cached.createdAtUtc ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out createdAt)
                        ? (DateTime?)createdAt
                        : null;
                    CachedEntriesInternal.Add(new CommunityStructureEntry {
                        Id = cached.id,
                        Name = string.IsNullOrWhiteSpace(cached.name) ? "Untitled" : cached.name,
                        Author = string.IsNullOrWhiteSpace(cached.author) ? "Anonymous" : cached.author,
                        Code = cached.code ?? string.Empty,
                        CreatedAtUtc = parsedCreatedAt,
                        UpdatedAtUtc = ParseOptionalUtc(cached.updatedAtUtc),
                        Score = cached.score
                    });
                }
                // Passing the entries through AddUniqueCachedEntries reapplies deduplication and
                // sorting. The list is emptied first because that method concatenates onto the
                // current contents.
                List<CommunityStructureEntry> cachedSnapshot = CachedEntriesInternal.ToList();
                CachedEntriesInternal.Clear();
                AddUniqueCachedEntries(cachedSnapshot);
                LastCatalogStatus = HasMoreCatalogEntries
                    ? string.Format("Catalog cache loaded: {0} entries. Scroll down or refresh for more.", CachedEntriesInternal.Count)
                    : string.Format("Catalog cache loaded: {0} entries.", CachedEntriesInternal.Count);
            }
            catch (Exception ex) {
                Logger?.LogWarning("Failed loading community catalog cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the catalog URL, the page token, a round-trip save time and up to 600 entries in
        /// current sort order. Times use the 'o' format so TryLoadCatalogCache reads them back as
        /// UTC. Failures are only logged, so an unwritable cache never fails the request that
        /// triggered the save.
        /// </summary>
        private static void SaveCatalogCache() {
            try {
                CommunityStructureCatalogCache cache = new CommunityStructureCatalogCache {
                    catalogUrl = GetCatalogUrl(),
                    nextPageToken = NextCatalogPageToken ?? string.Empty,
                    savedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    entries = CachedEntriesInternal
                        .Take(MaxCachedCatalogEntries)
                        .Select(entry => new CommunityStructureCatalogCacheEntry {
                            id = entry?.Id ?? string.Empty,
                            name = entry?.Name ?? string.Empty,
                            author = entry?.Author ?? string.Empty,
                            code = entry?.Code ?? string.Empty,
                            createdAtUtc = entry?.CreatedAtUtc.HasValue == true ? entry.CreatedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty,
                            updatedAtUtc = entry?.UpdatedAtUtc.HasValue == true ? entry.UpdatedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty,
                            score = entry?.Score ?? 0
                        })
                        .ToList()
                };

                string path = GetCatalogCachePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The serializer writes into memory first, and the whole byte array is then
                // written to the file in one call.
                using (MemoryStream stream = new MemoryStream()) {
                    DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings {
                        UseSimpleDictionaryFormat = true
                    };
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CommunityStructureCatalogCache), settings);
                    serializer.WriteObject(stream, cache);
                    File.WriteAllBytes(path, stream.ToArray());
                }
            }
            catch (Exception ex) {
                Logger?.LogWarning("Failed saving community catalog cache: " + ex.Message);
            }
        }

        /// <summary>
        /// A single-document GET returns the document's name, createTime and fields at the top
        /// level, so they are copied into a FirestoreDocument to reuse the same entry builder as
        /// list responses.
        /// </summary>
        private static bool TryParseSingleDocument(string json, out CommunityStructureEntry entry, out string error) {
            entry = null;
            error = null;
            try {
                FirestoreApiResponse root = DeserializeJson<FirestoreApiResponse>(json);
                if (root == null) {
                    error = "Top-level JSON object missing.";
                    return false;
                }

                string firestoreError;
                if (TryReadFirestoreError(root, out firestoreError)) {
                    error = firestoreError;
                    return false;
                }

                CommunityStructureEntry parsed;
                if (!TryBuildEntryFromDocument(new FirestoreDocument {
                        name = root.name,
                        createTime = root.createTime,
                        fields = root.fields
                    }, out parsed)) {
                    error = "No valid structure document was returned.";
                    return false;
                }

                entry = parsed;
                return true;
            }
            catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Takes the ID from the last path segment of the document name; string fields default to
        /// empty. Score reads integerValue and is 0 when missing or not a 32-bit integer. Creation
        /// time prefers the createdAt field over the document's createTime, and update time falls
        /// back to creation time. Returns false only when fields are missing or no ID can be
        /// extracted.
        /// </summary>
        private static bool TryBuildEntryFromDocument(FirestoreDocument document, out CommunityStructureEntry entry) {
            entry = null;
            Dictionary<string, FirestoreFieldValue> fields = document?.fields;
            if (fields == null) {
                return false;
            }

            string id = ExtractDocumentId(document.name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(id)) {
                return false;
            }

            string name = ReadFirestoreString(fields, "name");
            string author = ReadFirestoreString(fields, "author");
            string code = ReadFirestoreString(fields, "code");
            int score = ReadFirestoreInt(fields, "score");
            DateTime? created = ReadFirestoreTimestamp(fields, "createdAt");
            if (created == null && DateTime.TryParse(document.createTime ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime createTime)) {
                created = createTime;
            }
            DateTime? updatedAt = ReadFirestoreTimestamp(fields, "updatedAt") ?? created;

            entry = new CommunityStructureEntry {
                Id = id,
                Name = string.IsNullOrWhiteSpace(name) ? "Untitled" : name,
                Author = string.IsNullOrWhiteSpace(author) ? "Anonymous" : author,
                Code = code ?? string.Empty,
                CreatedAtUtc = created,
                UpdatedAtUtc = updatedAt,
                Score = score
            };
            return true;
        }

        /// <summary>
        /// Treats a JSON entry and a non-JSON entry with the same trimmed name and author as one
        /// structure when the JSON one is at least as recent. Recency uses update time, then
        /// creation time, then DateTime.MinValue. JSON at time 10 and text at 8 match; text at 12
        /// and JSON at 10 do not, so both stay. Blank names or authors never match.
        /// </summary>
        private static bool IsLegacyJsonDuplicate(CommunityStructureEntry left, CommunityStructureEntry right) {
            string leftName = left?.Name?.Trim() ?? string.Empty;
            string leftAuthor = left?.Author?.Trim() ?? string.Empty;
            string rightName = right?.Name?.Trim() ?? string.Empty;
            string rightAuthor = right?.Author?.Trim() ?? string.Empty;
            if (leftName.Length == 0 || leftAuthor.Length == 0 ||
                !string.Equals(leftName, rightName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(leftAuthor, rightAuthor, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            bool leftJson = LooksLikeJson(left?.Code);
            bool rightJson = LooksLikeJson(right?.Code);
            if (leftJson == rightJson) {
                return false;
            }

            CommunityStructureEntry jsonEntry = leftJson ? left : right;
            CommunityStructureEntry txtEntry = leftJson ? right : left;
            DateTime jsonUpdatedAt = jsonEntry.UpdatedAtUtc ?? jsonEntry.CreatedAtUtc ?? DateTime.MinValue;
            DateTime txtUpdatedAt = txtEntry.UpdatedAtUtc ?? txtEntry.CreatedAtUtc ?? DateTime.MinValue;
            return jsonUpdatedAt >= txtUpdatedAt;
        }

        /// <summary>
        /// Decides which of two duplicates stays: the later update-or-creation time wins, and on
        /// equal times a JSON entry replaces a non-JSON one. Any other tie keeps the current entry.
        /// </summary>
        private static bool IsPreferredEntry(CommunityStructureEntry candidate, CommunityStructureEntry current) {
            DateTime candidateUpdatedAt = candidate?.UpdatedAtUtc ?? candidate?.CreatedAtUtc ?? DateTime.MinValue;
            DateTime currentUpdatedAt = current?.UpdatedAtUtc ?? current?.CreatedAtUtc ?? DateTime.MinValue;

            if (candidateUpdatedAt != currentUpdatedAt) {
                return candidateUpdatedAt > currentUpdatedAt;
            }

            bool candidateJson = LooksLikeJson(candidate?.Code);
            bool currentJson = LooksLikeJson(current?.Code);
            return candidateJson && !currentJson;
        }

        /// <summary>
        /// Parses an optional timestamp as UTC, assuming UTC when no offset is given; blank or
        /// invalid text gives null.
        /// </summary>
        private static DateTime? ParseOptionalUtc(string value) {
            DateTime parsed;
            return DateTime.TryParse(value ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? (DateTime?)parsed
                : null;
        }

        /// <summary>
        /// Any response carrying an error object is a failure; a blank message is replaced by
        /// generic text.
        /// </summary>
        private static bool TryReadFirestoreError(FirestoreApiResponse root, out string message) {
            message = null;
            if (root?.error == null) {
                return false;
            }
            string errorMessage = root.error.message;
            if (string.IsNullOrWhiteSpace(errorMessage)) {
                errorMessage = "Remote service returned an error.";
            }
            message = errorMessage;
            return true;
        }

        /// <summary>
        /// The ID is URL-escaped so characters such as spaces or slashes stay inside the one
        /// document path segment.
        /// </summary>
        private static string BuildDocumentUrl(string id) {
            return DocumentUrlPrefix + UnityWebRequest.EscapeURL(id) + ApiKeyQuery;
        }

        /// <summary>
        /// The cache file lives in a MoreStructures folder under BepInEx's cache path.
        /// </summary>
        private static string GetCatalogCachePath() {
            return Path.Combine(BepInEx.Paths.CachePath, "MoreStructures", "CommunityCatalogCache.json");
        }

        /// <summary>
        /// Appends '&amp;pageSize=30' when the configured URL has a query and no pageSize, then
        /// '&amp;pageToken=T' for a token T; a URL without a query gets '?' before its first added
        /// parameter. A pageSize already present, found as plain text ignoring case, is left
        /// unchanged.
        /// </summary>
        private static string BuildCatalogPageUrl(string pageToken) {
            string url = GetCatalogUrl();
            if (url.IndexOf("pageSize=", StringComparison.OrdinalIgnoreCase) < 0) {
                url = AppendQueryParameter(url, "pageSize", CatalogPageSize.ToString(CultureInfo.InvariantCulture));
            }
            if (string.IsNullOrWhiteSpace(pageToken)) {
                return url;
            }
            return AppendQueryParameter(url, "pageToken", pageToken.Trim());
        }

        /// <summary>
        /// Picks '?' or '&amp;' by whether the URL already contains '?' and escapes both key and
        /// value. A blank URL or key returns the URL unchanged.
        /// </summary>
        private static string AppendQueryParameter(string url, string key, string value) {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(key)) {
                return url;
            }
            char separator = url.Contains("?") ? '&' : '?';
            return url + separator + UnityWebRequest.EscapeURL(key) + "=" +
                   UnityWebRequest.EscapeURL(value ?? string.Empty);
        }

        /// <summary>
        /// One runQuery to send: a field name and the prefix its value must start with.
        /// </summary>
        private class RemoteSearchAttempt {
            public string Field;
            public string Prefix;
        }

        /// <summary>
        /// Builds up to three attempts from the filter's search term. If the term is field name
        /// with prefix 'castle' and the author was not asked for explicitly, the attempts are
        /// name:castle, author:castle and name:Castle. With an explicit author, the author retry is
        /// skipped and the case-swapped attempt comes second.
        /// </summary>
        private static List<RemoteSearchAttempt> BuildRemoteSearchAttempts(string query) {
            List<RemoteSearchAttempt> attempts = new List<RemoteSearchAttempt>();
            string field, prefix;
            bool isExplicitAuthor;
            if (!CommunityStructureCatalogFilter.TryGetRemoteSearchTerm(query, out field, out prefix, out isExplicitAuthor)) {
                return attempts;
            }

            attempts.Add(new RemoteSearchAttempt { Field = field, Prefix = prefix });
            if (!isExplicitAuthor && attempts.Count < RemoteSearchMaxAttempts) {
                attempts.Add(new RemoteSearchAttempt { Field = "author", Prefix = prefix });
            }

            string alternateCasePrefix = SwapLeadingLetterCase(prefix);
            if (!string.IsNullOrEmpty(alternateCasePrefix) && attempts.Count < RemoteSearchMaxAttempts) {
                attempts.Add(new RemoteSearchAttempt { Field = field, Prefix = alternateCasePrefix });
            }
            return attempts;
        }

        /// <summary>
        /// Flips the case of the first letter, skipping digits, punctuation and surrogates, so '3rd
        /// tower' becomes '3Rd tower'. Returns null when there is no letter or the letter has no
        /// other case, so no redundant attempt is added.
        /// </summary>
        private static string SwapLeadingLetterCase(string value) {
            if (string.IsNullOrEmpty(value)) {
                return null;
            }
            for (int i = 0; i < value.Length; i++) {
                char character = value[i];
                if (!char.IsLetter(character) || char.IsSurrogate(character)) {
                    continue;
                }
                char alternate = char.IsUpper(character)
                    ? char.ToLowerInvariant(character)
                    : char.ToUpperInvariant(character);
                return alternate == character
                    ? null
                    : value.Substring(0, i) + alternate + value.Substring(i + 1);
            }
            return null;
        }

        /// <summary>
        /// Parses a runQuery response made of several JSON objects, collecting the document from
        /// each object that has one and skipping the rest. An error object anywhere clears the
        /// results and fails. Results are sorted the same way as catalog pages.
        /// </summary>
        private static bool TryParseRunQueryResponse(string text, out List<CommunityStructureEntry> entries, out string error) {
            entries = new List<CommunityStructureEntry>();
            error = null;
            try {
                foreach (string json in EnumerateJsonRootObjects(text)) {
                    FirestoreApiResponse root = DeserializeJson<FirestoreApiResponse>(json);
                    if (root == null) {
                        continue;
                    }

                    string firestoreError;
                    if (TryReadFirestoreError(root, out firestoreError)) {
                        entries.Clear();
                        error = firestoreError;
                        return false;
                    }

                    FirestoreDocument document = root.document;
                    CommunityStructureEntry parsed;
                    if (document != null && TryBuildEntryFromDocument(document, out parsed)) {
                        entries.Add(parsed);
                    }
                }

                entries = entries
                    .OrderByDescending(entry => entry.Score)
                    .ThenByDescending(entry => entry.CreatedAtUtc ?? DateTime.MinValue)
                    .ThenBy(entry => entry.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return true;
            }
            catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        // runQuery wraps every matching row in its own
        // {"document":{...},"readTime":...} object, and several objects share
        // one response, so the rows can only be told apart by brace depth while
        // ignoring braces that occur inside string values.
        private static IEnumerable<string> EnumerateJsonRootObjects(string text) {
            if (string.IsNullOrEmpty(text)) {
                yield break;
            }
            int depth = 0;
            int start = -1;
            bool inString = false;
            bool escaped = false;
            for (int i = 0; i < text.Length; i++) {
                char character = text[i];
                if (inString) {
                    if (escaped) {
                        escaped = false;
                    }
                    else if (character == '\\') {
                        escaped = true;
                    }
                    else if (character == '"') {
                        inString = false;
                    }
                    continue;
                }

                if (character == '"') {
                    inString = true;
                    continue;
                }
                if (character == '{') {
                    if (depth == 0) {
                        start = i;
                    }
                    depth++;
                }
                else if (character == '}') {
                    depth--;
                    if (depth == 0 && start >= 0) {
                        yield return text.Substring(start, i - start + 1);
                        start = -1;
                    }
                    else if (depth < 0) {
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Empty component that exists so StartCoroutine has a MonoBehaviour to run on.
        /// </summary>
        private class BrowserRunner : MonoBehaviour {
        }

        // Builds a Firestore structured query matching documents whose name or
        // author field starts with the given prefix.
        private static string BuildPrefixSearchBody(string collectionId, string field, string prefix) {
            if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(collectionId) ||
                (field != "name" && field != "author")) {
                return null;
            }

            string fieldConstraint;
            string upperBound;
            if (TryGetPrefixUpperBound(prefix, out upperBound)) {
                fieldConstraint =
                    "{\"compositeFilter\":{" +
                    "\"op\":\"AND\",\"filters\":[" +
                    BuildFieldFilter(field, "GREATER_THAN_OR_EQUAL", prefix) + "," +
                    BuildFieldFilter(field, "LESS_THAN", upperBound) +
                    "]}}";
            }
            else {
                fieldConstraint = BuildFieldFilter(field, "EQUAL", prefix);
            }

            return
                "{\"structuredQuery\":{" +
                "\"from\":{\"collectionId\":\"" + EscapeJsonString(collectionId) + "\"}," +
                "\"where\":" + fieldConstraint + "," +
                "\"orderBy\":[{\"field\":{\"fieldPath\":\"" + field + "\"},\"direction\":\"ASCENDING\"}]," +
                "\"limit\":" + RemoteSearchMaxDocuments.ToString(CultureInfo.InvariantCulture) +
                "}}";
        }

        /// <summary>
        /// Only the value is JSON-escaped; field and op always come from fixed strings in this
        /// file.
        /// </summary>
        private static string BuildFieldFilter(string field, string op, string value) {
            return "{\"fieldFilter\":{\"field\":{\"fieldPath\":\"" + field + "\"}," +
                   "\"op\":\"" + op + "\",\"value\":{\"stringValue\":\"" + EscapeJsonString(value) + "\"}}}";
        }

        /// <summary>
        /// Finds the smallest string above every string with this prefix by incrementing the last
        /// UTF-16 unit, so 'abc' gives 'abd'. Fails when the last unit is a surrogate or U+FFFF, or
        /// when incrementing lands in the surrogate range, as from U+D7FF.
        /// </summary>
        private static bool TryGetPrefixUpperBound(string prefix, out string upperBound) {
            upperBound = null;
            if (string.IsNullOrEmpty(prefix)) {
                return false;
            }

            char[] characters = prefix.ToCharArray();
            int index = characters.Length - 1;
            char last = characters[index];
            if (char.IsSurrogate(last) || last == char.MaxValue) {
                return false;
            }
            char bound = (char)(last + 1);
            if (char.IsSurrogate(bound)) {
                return false;
            }
            characters[index] = bound;
            upperBound = new string(characters);
            return true;
        }

        private static string EscapeJsonString(string value) {
            StringBuilder escaped = new StringBuilder();
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++) {
                char character = text[i];
                switch (character) {
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\b': escaped.Append("\\b"); break;
                    case '\f': escaped.Append("\\f"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default:
                        if (character < 32) {
                            escaped.Append("\\u");
                            escaped.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        } else {
                            escaped.Append(character);
                        }
                        break;
                }
            }
            return escaped.ToString();
        }

        // Derives the runQuery endpoint and the collection id from the catalog
        // URL, reusing its project and key instead of hard-coding them.
        private static bool TryBuildRunQueryRequest(string catalogUrl, out string endpoint, out string collectionId) {
            endpoint = null;
            collectionId = null;
            string url = catalogUrl ?? string.Empty;
            // A catalog URL ending in …/documents/levels?pageSize=30&key=k gives collection
            // 'levels' and an endpoint ending in …/documents:runQuery?key=k. A nested path such as
            // levels/x/more fails, as does a URL with no key parameter.
            int documentsMark = url.IndexOf("/documents/", StringComparison.OrdinalIgnoreCase);
            if (documentsMark < 0) {
                return false;
            }

            int collectionStart = documentsMark + "/documents/".Length;
            int queryStart = collectionStart;
            while (queryStart < url.Length && url[queryStart] != '?' && url[queryStart] != '#') {
                queryStart++;
            }
            string collection = url.Substring(collectionStart, queryStart - collectionStart).Trim('/');
            if (collection.Length == 0 || collection.IndexOf('/') >= 0) {
                return false;
            }

            string key = ReadQueryParameterValue(url.Substring(queryStart), "key");
            if (string.IsNullOrWhiteSpace(key)) {
                return false;
            }

            collectionId = collection;
            endpoint = url.Substring(0, documentsMark) + "/documents:runQuery?key=" +
                       UnityWebRequest.EscapeURL(key);
            return true;
        }

        /// <summary>
        /// Reads the first parameter with this name, ignoring case, from a query string with or
        /// without its leading '?'. Pairs without '=' or with an empty name are skipped. The value
        /// is unescaped, falling back to the raw text if unescaping throws, and a missing parameter
        /// returns an empty string.
        /// </summary>
        private static string ReadQueryParameterValue(string query, string name) {
            if (string.IsNullOrWhiteSpace(query)) {
                return string.Empty;
            }

            string[] pairs = query.TrimStart('?').Split('&');
            foreach (string pair in pairs) {
                int separator = pair.IndexOf('=');
                if (separator <= 0) {
                    continue;
                }
                if (!string.Equals(pair.Substring(0, separator), name, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                try {
                    return Uri.UnescapeDataString(pair.Substring(separator + 1));
                }
                catch (Exception) {
                    return pair.Substring(separator + 1);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends the attempts one after another and stops at the first that returns matches,
        /// merging them into the cache and saving it. A network or parse failure ends the whole
        /// search with false, and attempts whose body cannot be built are skipped. Finishing every
        /// attempt without matches still reports success.
        /// </summary>
        private static IEnumerator RemoteSearchCoroutine(List<RemoteSearchAttempt> attempts, string endpoint, string collectionId, int requestGeneration, Action<bool, string> onComplete) {
            IsRemoteSearchRequestInFlight = true;
            for (int attemptIndex = 0; attemptIndex < attempts.Count; attemptIndex++) {
                // Checked before each attempt as well as after each wait, so a suspended search
                // sends nothing further.
                if (requestGeneration != RemoteSearchRequestGeneration) {
                    yield break;
                }

                string body = BuildPrefixSearchBody(collectionId, attempts[attemptIndex].Field, attempts[attemptIndex].Prefix);
                if (body == null) {
                    continue;
                }
                byte[] payload = Encoding.UTF8.GetBytes(body);
                using (UnityWebRequest request = new UnityWebRequest(endpoint, "POST")) {
                    ActiveRemoteSearchRequest = request;
                    request.uploadHandler = new UploadHandlerRaw(payload);
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/json");
                    request.timeout = 20;
                    request.SetRequestHeader("User-Agent", "MoreStructuresMod");
                    yield return request.SendWebRequest();
                    if (requestGeneration != RemoteSearchRequestGeneration) {
                        yield break;
                    }

                    if (request.result != UnityWebRequest.Result.Success) {
                        FinishRemoteSearch();
                        if (onComplete != null) {
                            onComplete(false, "Catalog search failed: " + request.error);
                        }
                        yield break;
                    }

                    List<CommunityStructureEntry> matches;
                    string parseError;
                    if (!TryParseRunQueryResponse(request.downloadHandler.text, out matches, out parseError)) {
                        FinishRemoteSearch();
                        if (onComplete != null) {
                            onComplete(false, "Catalog search parse failed: " + parseError);
                        }
                        yield break;
                    }

                    if (matches.Count > 0) {
                        AddUniqueCachedEntries(matches);
                        SaveCatalogCache();
                        FinishRemoteSearch();
                        if (onComplete != null) {
                            onComplete(true, string.Format("Catalog search matched {0} structure(s).", matches.Count));
                        }
                        yield break;
                    }
                }
                // Cleared after each attempt that found nothing, before the next one starts.
                ActiveRemoteSearchRequest = null;
            }

            FinishRemoteSearch();
            if (onComplete != null) {
                onComplete(true, "Catalog search found no additional matches.");
            }
        }

        private static void FinishRemoteSearch() {
            ActiveRemoteSearchRequest = null;
            IsRemoteSearchRequestInFlight = false;
        }

        /// <summary>
        /// Uses the loader's configured structure path when it is set, otherwise a Structures
        /// folder under the BepInEx plugins path. Downloads, removals and scans all resolve the
        /// folder here.
        /// </summary>
        private static string ResolveStructureOutputDirectory() {
            string configured = StructureLoader.StructurePath;
            if (!string.IsNullOrWhiteSpace(configured)) {
                return configured;
            }

            return Path.Combine(BepInEx.Paths.PluginPath, "Structures");
        }

        /// <summary>
        /// Finds files installed for an ID by either naming scheme: a name ending in
        /// '-&lt;id&gt;.txt' or '-&lt;id&gt;.ms2.json', or exactly '&lt;cached name&gt;.txt' or
        /// '&lt;cached name&gt;.ms2.json' when the ID is cached. ID 'abc' named 'My Tower' matches
        /// 'My_Tower-abc.txt' and 'My_Tower.ms2.json'. Both parts go through SanitizeFileName so
        /// they compare equal to names it produced.
        /// </summary>
        private static List<string> FindInstalledStructureFiles(string structureId) {
            string outputDirectory = ResolveStructureOutputDirectory();
            if (!Directory.Exists(outputDirectory)) {
                return new List<string>();
            }

            string safeId = SanitizeFileName(structureId);
            string cachedName = SanitizeFileName(
                CachedEntriesInternal.FirstOrDefault(entry =>
                    string.Equals(entry?.Id, structureId, StringComparison.OrdinalIgnoreCase))?.Name);
            if (string.IsNullOrWhiteSpace(safeId) && string.IsNullOrWhiteSpace(cachedName)) {
                return new List<string>();
            }

            string suffixTxt = "-" + safeId + ".txt";
            string suffixV2 = "-" + safeId + ".ms2.json";
            string namedTxt = string.IsNullOrWhiteSpace(cachedName) ? null : cachedName + ".txt";
            string namedV2 = string.IsNullOrWhiteSpace(cachedName) ? null : cachedName + ".ms2.json";
            return Directory
                .GetFiles(outputDirectory, "*.*", SearchOption.TopDirectoryOnly)
                .Where(path => path.EndsWith(suffixTxt, StringComparison.OrdinalIgnoreCase) ||
                               path.EndsWith(suffixV2, StringComparison.OrdinalIgnoreCase) ||
                               (!string.IsNullOrWhiteSpace(namedTxt) &&
                                string.Equals(Path.GetFileName(path), namedTxt, StringComparison.OrdinalIgnoreCase)) ||
                               (!string.IsNullOrWhiteSpace(namedV2) &&
                                string.Equals(Path.GetFileName(path), namedV2, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        /// <summary>
        /// Rebuilds the installed list and both lookup sets from the top level of the structure
        /// folder. IDs starting with 'local:' come from files with no resolvable remote ID and stay
        /// out of InstalledRemoteIds. The dirty flag is cleared even when the scan throws, so the
        /// folder is not rescanned on every query.
        /// </summary>
        private static void RefreshInstalledEntries() {
            InstalledEntriesInternal.Clear();
            InstalledRemoteIds.Clear();
            InstalledDefinitionNames.Clear();

            string outputDirectory = ResolveStructureOutputDirectory();
            if (!Directory.Exists(outputDirectory)) {
                InstalledEntriesDirty = false;
                return;
            }

            try {
                foreach (string path in Directory.GetFiles(outputDirectory, "*.*", SearchOption.TopDirectoryOnly)) {
                    if (!path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) &&
                        !path.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    CommunityStructureEntry installedEntry;
                    if (!TryBuildInstalledEntry(path, out installedEntry)) {
                        continue;
                    }

                    InstalledEntriesInternal.Add(installedEntry);
                    if (!string.IsNullOrWhiteSpace(installedEntry.Id) &&
                        !installedEntry.Id.StartsWith("local:", StringComparison.OrdinalIgnoreCase)) {
                        InstalledRemoteIds.Add(installedEntry.Id);
                    }

                    CommunityStructureMetadata metadata = CommunityStructureMetadataParser.Parse(installedEntry);
                    if (!string.IsNullOrWhiteSpace(metadata?.DefinitionName)) {
                        InstalledDefinitionNames.Add(metadata.DefinitionName);
                    }
                }
            }
            catch (Exception ex) {
                Logger?.LogWarning("Failed scanning installed community structures: " + ex.Message);
            }

            InstalledEntriesDirty = false;
        }

        private static void EnsureInstalledEntriesCurrent() {
            if (!InstalledEntriesDirty) {
                return;
            }

            RefreshInstalledEntries();
        }

        /// <summary>
        /// Skips blank files. The ID is the remote ID resolved from the file name, or 'local:' plus
        /// the display name. The author is the fixed 'Installed' marker that
        /// MergeInstalledEntriesFirst sorts on, and the name becomes the declared definition name
        /// when the metadata has one. With both a remote ID and a definition name, the pair goes to
        /// CommunityStructureLocalPrefs.SetRemoteDefinitionName.
        /// </summary>
        private static bool TryBuildInstalledEntry(string path, out CommunityStructureEntry entry) {
            entry = null;
            try {
                string content = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(content)) {
                    return false;
                }

                string remoteId = ResolveRemoteIdFromInstalledFileName(path);
                string displayName = ResolveInstalledDisplayName(path);
                CommunityStructureEntry candidate = new CommunityStructureEntry {
                    Id = string.IsNullOrWhiteSpace(remoteId) ? "local:" + displayName : remoteId,
                    Name = displayName,
                    Author = "Installed",
                    Code = content,
                    CreatedAtUtc = File.GetLastWriteTimeUtc(path),
                    Score = 0
                };

                CommunityStructureMetadata metadata = CommunityStructureMetadataParser.Parse(candidate);
                if (metadata != null && !string.IsNullOrWhiteSpace(metadata.DefinitionName)) {
                    candidate.Name = metadata.DefinitionName;
                }
                if (!string.IsNullOrWhiteSpace(remoteId) &&
                    metadata != null && !string.IsNullOrWhiteSpace(metadata.DefinitionName)) {
                    CommunityStructureLocalPrefs.SetRemoteDefinitionName(remoteId, metadata.DefinitionName);
                }

                entry = candidate;
                return true;
            }
            catch (Exception ex) {
                Logger?.LogWarning("Failed reading installed structure '" + Path.GetFileName(path) + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Installed entries are added first, so when an ID is both installed and cached the
        /// installed entry is kept. The sort then puts every entry whose author is 'Installed',
        /// ignoring case, ahead of the rest, and orders each group like the cache.
        /// </summary>
        private static List<CommunityStructureEntry> MergeInstalledEntriesFirst() {
            List<CommunityStructureEntry> merged = new List<CommunityStructureEntry>();
            HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (CommunityStructureEntry entry in InstalledEntriesInternal) {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Id)) {
                    continue;
                }
                if (!seenIds.Add(entry.Id)) {
                    continue;
                }
                merged.Add(entry);
            }

            foreach (CommunityStructureEntry entry in CachedEntriesInternal) {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Id)) {
                    continue;
                }
                if (!seenIds.Add(entry.Id)) {
                    continue;
                }
                merged.Add(entry);
            }

            merged.Sort((left, right) => {
                bool leftInstalled = string.Equals(left?.Author, "Installed", StringComparison.OrdinalIgnoreCase);
                bool rightInstalled = string.Equals(right?.Author, "Installed", StringComparison.OrdinalIgnoreCase);
                if (leftInstalled != rightInstalled) {
                    return leftInstalled ? -1 : 1;
                }

                int scoreCompare = (right?.Score ?? 0).CompareTo(left?.Score ?? 0);
                if (scoreCompare != 0) {
                    return scoreCompare;
                }
                int createdCompare = Nullable.Compare(right?.CreatedAtUtc, left?.CreatedAtUtc);
                if (createdCompare != 0) {
                    return createdCompare;
                }
                return string.Compare(
                    left?.Name ?? string.Empty,
                    right?.Name ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
            });

            return merged;
        }

        /// <summary>
        /// Maps a file name back to a remote ID, first through the cache by ID suffix or exact
        /// sanitized name, then by the text after the last hyphen. With no cached match,
        /// 'Big_Tower-x9.txt' gives 'x9' and 'Tower.txt' gives an empty string.
        /// </summary>
        private static string ResolveRemoteIdFromInstalledFileName(string path) {
            string fileName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName)) {
                return string.Empty;
            }

            foreach (CommunityStructureEntry entry in CachedEntriesInternal) {
                string safeId = SanitizeFileName(entry?.Id);
                if (string.IsNullOrWhiteSpace(safeId)) {
                    continue;
                }

                string idSuffixTxt = "-" + safeId + ".txt";
                string idSuffixV2 = "-" + safeId + ".ms2.json";
                if (fileName.EndsWith(idSuffixTxt, StringComparison.OrdinalIgnoreCase) ||
                    fileName.EndsWith(idSuffixV2, StringComparison.OrdinalIgnoreCase)) {
                    return entry.Id;
                }

                string safeName = SanitizeFileName(entry?.Name);
                if (string.IsNullOrWhiteSpace(safeName)) {
                    continue;
                }

                if (string.Equals(fileName, safeName + ".txt", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fileName, safeName + ".ms2.json", StringComparison.OrdinalIgnoreCase)) {
                    return entry.Id;
                }
            }

            return ExtractRemoteIdFromInstalledFileName(path);
        }

        /// <summary>
        /// Strips both extensions of a .ms2.json file, so 'Tower.ms2.json' gives 'Tower'.
        /// </summary>
        private static string ResolveInstalledDisplayName(string path) {
            string displayName = Path.GetFileNameWithoutExtension(path);
            if (path.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase)) {
                displayName = Path.GetFileNameWithoutExtension(displayName);
            }
            return displayName ?? string.Empty;
        }

        /// <summary>
        /// Returns the trimmed text after the last hyphen of the name without extensions; no
        /// hyphen, or a hyphen at the end, gives an empty string.
        /// </summary>
        private static string ExtractRemoteIdFromInstalledFileName(string path) {
            string displayName = Path.GetFileNameWithoutExtension(path);
            if (path.EndsWith(".ms2.json", StringComparison.OrdinalIgnoreCase)) {
                displayName = Path.GetFileNameWithoutExtension(displayName);
            }
            if (string.IsNullOrWhiteSpace(displayName)) {
                return string.Empty;
            }

            int hyphenIndex = displayName.LastIndexOf('-');
            if (hyphenIndex < 0 || hyphenIndex >= displayName.Length - 1) {
                return string.Empty;
            }

            return displayName.Substring(hyphenIndex + 1).Trim();
        }

        /// <summary>
        /// Builds '&lt;name&gt;-&lt;id&gt;&lt;extension&gt;' from sanitized parts, using
        /// 'community-structure' for a blank name. The ID is not appended again when the name
        /// already ends with '-&lt;id&gt;', and a blank ID gives just the name plus the extension.
        /// </summary>
        private static string BuildSafeFileName(CommunityStructureEntry entry, string extension) {
            string safeName = SanitizeFileName(entry.Name);
            string safeId = SanitizeFileName(entry.Id);

            if (string.IsNullOrWhiteSpace(safeName)) {
                safeName = "community-structure";
            }

            if (!string.IsNullOrWhiteSpace(safeId) && !safeName.EndsWith("-" + safeId, StringComparison.OrdinalIgnoreCase)) {
                return safeName + "-" + safeId + extension;
            }

            return safeName + extension;
        }

        /// <summary>
        /// Replaces characters the file system forbids, and spaces, with underscores; one Replace
        /// pass then shortens runs of underscores, so 'a  b' becomes 'a_b' and 'a___b' becomes
        /// 'a__b'. The result is cut to 80 characters, and blank input gives an empty string.
        /// </summary>
        private static string SanitizeFileName(string input) {
            if (string.IsNullOrWhiteSpace(input)) {
                return string.Empty;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            char[] chars = input.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++) {
                if (invalidChars.Contains(chars[i])) {
                    chars[i] = '_';
                }
            }

            string sanitized = new string(chars).Replace(' ', '_').Replace("__", "_");
            if (sanitized.Length > 80) {
                return sanitized.Substring(0, 80);
            }
            return sanitized;
        }

        /// <summary>
        /// CRLF is collapsed to LF before lone CR is converted, so a Windows line break becomes one
        /// newline rather than two. Every LF then becomes the platform newline.
        /// </summary>
        private static string NormalizeLineEndings(string content) {
            if (string.IsNullOrEmpty(content)) {
                return string.Empty;
            }

            return content
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Counts as JSON only when the text starts with '{' after leading whitespace and contains
        /// a quoted schemaVersion key anywhere, ignoring case. An object without that key counts as
        /// text.
        /// </summary>
        private static bool LooksLikeJson(string content) {
            if (string.IsNullOrWhiteSpace(content)) {
                return false;
            }

            string trimmed = content.TrimStart();
            return trimmed.StartsWith("{", StringComparison.Ordinal) &&
                   trimmed.IndexOf("\"schemaVersion\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ContainsIgnoreCase(string haystack, string needle) {
            if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle)) {
                return false;
            }
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the last path segment of a document resource name; a name with no slash, or
        /// ending in a slash, is returned whole.
        /// </summary>
        private static string ExtractDocumentId(string fullName) {
            if (string.IsNullOrWhiteSpace(fullName)) {
                return string.Empty;
            }

            int slash = fullName.LastIndexOf('/');
            if (slash < 0 || slash >= fullName.Length - 1) {
                return fullName;
            }
            return fullName.Substring(slash + 1);
        }

        /// <summary>
        /// UseSimpleDictionaryFormat makes a JSON object deserialize into a dictionary keyed by its
        /// property names, which the Firestore fields maps rely on. Blank input returns null;
        /// malformed JSON throws, and every caller catches that.
        /// </summary>
        private static T DeserializeJson<T>(string json) where T : class {
            if (string.IsNullOrWhiteSpace(json)) {
                return null;
            }

            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings {
                UseSimpleDictionaryFormat = true
            };
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T), settings);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                return serializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// Missing, null or non-string fields read as an empty string.
        /// </summary>
        private static string ReadFirestoreString(Dictionary<string, FirestoreFieldValue> fields, string key) {
            FirestoreFieldValue field;
            if (fields == null || string.IsNullOrWhiteSpace(key) || !fields.TryGetValue(key, out field) || field == null) {
                return string.Empty;
            }
            return field.stringValue ?? string.Empty;
        }

        /// <summary>
        /// Reads a timestampValue as UTC; a missing or unparsable value gives null so callers can
        /// fall back to another time.
        /// </summary>
        private static DateTime? ReadFirestoreTimestamp(Dictionary<string, FirestoreFieldValue> fields, string key) {
            FirestoreFieldValue field;
            if (fields == null || string.IsNullOrWhiteSpace(key) || !fields.TryGetValue(key, out field) || field == null || string.IsNullOrWhiteSpace(field.timestampValue)) {
                return null;
            }

            DateTime parsed;
            if (DateTime.TryParse(field.timestampValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) {
                return parsed;
            }
            return null;
        }

        /// <summary>
        /// Firestore's REST format carries integers as strings in integerValue. A value that is
        /// missing, non-numeric or outside the int range reads as 0.
        /// </summary>
        private static int ReadFirestoreInt(Dictionary<string, FirestoreFieldValue> fields, string key) {
            FirestoreFieldValue field;
            if (fields == null || string.IsNullOrWhiteSpace(key) || !fields.TryGetValue(key, out field) || field == null || string.IsNullOrWhiteSpace(field.integerValue)) {
                return 0;
            }

            int parsed;
            if (int.TryParse(field.integerValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                return parsed;
            }
            return 0;
        }

        /// <summary>
        /// Creates the runner on demand on a GameObject kept across scene loads, so catalog and
        /// download coroutines survive scene changes. SuspendRequests destroys it, and the next
        /// request recreates it.
        /// </summary>
        private static void EnsureRunner() {
            if (Runner != null) {
                return;
            }
            GameObject runnerObject = new GameObject("MoreStructures_CommunityBrowser");
            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            Runner = runnerObject.AddComponent<BrowserRunner>();
        }
    }
}
