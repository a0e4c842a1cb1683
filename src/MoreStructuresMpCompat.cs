/*
 * Keeps custom structures, their definitions, console spawns and signal effects consistent between
 * a host and its remote clients over CUCoreLib's MultiplayerApi channels. After world generation
 * the host caches its placements, together with every loaded structure definition, in a versioned
 * JSON payload keyed by a world token. It answers each client request with that payload, or with
 * its generation progress if the payload is not ready. A remote client sends a request from
 * PrepareForWorldGeneration and keeps the validated response as pending until worldgen consumes
 * it; if no answer comes in time, worldgen can fall back to an empty set. Once the world exists,
 * UpdateLateJoinSync polls, retries the request and applies late results incrementally. Client
 * signals and emitter uses go to the host, run there, and are then broadcast with per-key sequence
 * numbers so clients drop stale or repeated relays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using BepInEx.Logging;
using CUCoreLib.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Custom_Structures
{
    // More Structures now uses CUCoreLib's MultiplayerApi.
    internal static class MoreStructuresMpCompat
    {
        /// <summary>
        /// The client sends the world token on this channel, and BuildWorldgenResponse on the
        /// server answers with a ready payload or with progress; the host also pushes the same
        /// payload format on the response channel after it generates.
        /// </summary>
        private const string WorldgenRequestChannel = "morestructures.worldgen.request";
        private const string WorldgenResponseChannel = "morestructures.worldgen.response";
        /// <summary>
        /// Used in both directions: a client calls RequestServer here and the server replies with a
        /// console result, and the host then broadcasts the spawn itself on this channel so remote
        /// clients build it too.
        /// </summary>
        private const string ConsoleSpawnChannel = "morestructures.console.spawn";
        /// <summary>
        /// Also used in both directions: clients send signals with sequence 0, and the host
        /// rebroadcasts them with a positive per-key sequence that clients use to drop duplicates.
        /// </summary>
        private const string SignalEmitChannel = "morestructures.signal.emit";
        /// <summary>
        /// Host-to-client only: carries individual action results (door toggles, lights and the
        /// like) rather than the raw signal, so clients can apply the exact state the host reached.
        /// </summary>
        private const string SignalActionChannel = "morestructures.signal.actions";
        /// <summary>
        /// Client-to-server only: carries emitter clicks as kind plus x and y, and the server never
        /// replies on it.
        /// </summary>
        private const string SignalUseChannel = "morestructures.signal.use";
        /// <summary>
        /// Written into every DTO-based payload (structure sync, console spawn, console result),
        /// and each deserializer rejects any other value, so peers built with a different format
        /// ignore each other's messages. The hand-built signal, action and use JObjects carry no
        /// version.
        /// </summary>
        private const int PayloadVersion = 3;
        /// <summary>
        /// Only turned into an absolute deadline by GetStructureSyncWaitTimeoutAt; nothing in this
        /// class enforces it.
        /// </summary>
        private const float StructureSyncWaitTimeoutSeconds = 90f;
        /// <summary>
        /// ShouldFallbackToEmptyHostSync allows the empty fallback only after this many seconds
        /// pass with no reply of any kind to the worldgen request.
        /// </summary>
        private const float StructureSyncHandshakeTimeoutSeconds = 6f;
        /// <summary>
        /// Late-join requests are resent at this interval, and up to LateJoinMaxRetries times after
        /// the first send, so one layer is tried for about 30 × 10 = 300 seconds before the client
        /// gives up.
        /// </summary>
        private const float LateJoinRetrySeconds = 10f;
        private const int LateJoinMaxRetries = 30;

        private static ManualLogSource Logger;
        private static bool channelsRegistered;
        private static bool networkWasRunning;
        /// <summary>
        /// Id of the request sent during world generation. While it is non-null, the worldgen
        /// handshake owns syncing and UpdateLateJoinSync stays idle, and response callbacks
        /// carrying any other id are ignored.
        /// </summary>
        private static string requestId;
        /// <summary>
        /// Host-side cache: the token of the last generated layer, plus the payload
        /// BuildWorldgenResponse clones for each requester whose token matches it.
        /// </summary>
        private static string generatedToken;
        private static JObject generatedPayload;
        /// <summary>
        /// Host-side record of placements from generation and from accepted console spawns;
        /// RecordAuthoritativePlacement rebuilds generatedPayload from it so late joiners also get
        /// console-spawned structures.
        /// </summary>
        private static readonly List<StructurePlacementSync> authoritativePlacements = new List<StructurePlacementSync>();
        /// <summary>
        /// lateJoinRequestedToken is the layer the late-join loop is currently asking about;
        /// lateJoinAppliedToken is the last layer whose host placements were consumed, so the loop
        /// does not ask again for it.
        /// </summary>
        private static string lateJoinRequestedToken;
        private static string lateJoinAppliedToken;
        private static string lateJoinRequestId;
        private static float lateJoinRequestedAt;
        private static int lateJoinRetries;
        private static bool lateJoinGaveUpLogged;
        /// <summary>
        /// Set when the pending list was made locally by AcceptEmptyHostSync instead of arriving
        /// from the host; consuming it then leaves lateJoinAppliedToken unchanged, so the host's
        /// real answer is still requested later.
        /// </summary>
        private static bool structureSyncFromEmptyFallback;
        private static bool coreBridgeWarningLogged;
        /// <summary>
        /// A null pendingStructurePlacements means no response is held. A non-null list, even an
        /// empty one, is ready to consume for pendingStructureToken, and while it is set
        /// HandleStructureSyncPayload drops further responses.
        /// </summary>
        private static string pendingStructureToken;
        private static List<StructurePlacementSync> pendingStructurePlacements;
        /// <summary>
        /// The token the client last asked for. TryDeserializeStructureSync accepts only payloads
        /// carrying exactly this token, and requestedStructureTokenAt times the handshake fallback.
        /// </summary>
        private static string requestedStructureToken;
        private static float requestedStructureTokenAt;
        /// <summary>
        /// True once any JSON object reply came back for the current request, whether ready or
        /// still generating; that blocks the empty fallback and the broken-bridge warning during
        /// retries.
        /// </summary>
        private static bool structureSyncResponseSeen;
        /// <summary>
        /// On the host these count outgoing sequences per key; on clients they hold the highest
        /// sequence applied per key. Keys compare case-insensitively, and both maps are cleared on
        /// disconnect and before each world generation.
        /// </summary>
        private static readonly Dictionary<string, int> actionResultSequenceByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> signalRelaySequenceByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reentry guards: applyingRemoteSignal stops signals replayed from the network from being
        /// sent or relayed again, applyingRemoteStructure stops remotely driven spawns from being
        /// recorded, relayed or re-requested, and lateJoinApplying blocks a second recovery while
        /// one runs.
        /// </summary>
        private static bool applyingRemoteSignal;
        private static bool applyingRemoteStructure;
        private static bool lateJoinApplying;
        /// <summary>
        /// True once host definitions have overwritten local ones; a disconnect then reloads the
        /// local definitions.
        /// </summary>
        private static bool hostDefinitionsApplied;
        /// <summary>
        /// Latest host generation progress. Plain fields are kept so BuildWorldgenResponse can copy
        /// them into each not-ready reply.
        /// </summary>
        private static string hostGenName;
        private static float hostGenDone;
        private static int hostGenTotal;

        public static bool IsPluginPresent => MultiplayerApi.IsAvailable;
        public static bool IsNetworkRunning => MultiplayerApi.IsRunning;

        public static bool IsCoreBridgeReceiving()
        {
            // With no network session there is nothing to receive, so offline play counts as
            // receiving and never triggers the broken-bridge warning.
            if (!IsNetworkRunning)
            {
                return true;
            }

            return MultiplayerApi.BridgeReceiversInstalled;
        }

        public static bool IsClient => MultiplayerApi.IsClient;
        public static bool IsServer => MultiplayerApi.IsServer;
        public static bool IsHost => MultiplayerApi.IsHost;
        /// <summary>
        /// Both properties are true only on a networked client that is not also the host. Worldgen
        /// entry points test the first name, and message handlers and senders test the second.
        /// </summary>
        public static bool IsClientWorldgenAuthoritySuppressed => IsNetworkRunning && IsClient && !IsHost;
        public static bool IsRemoteClient => IsNetworkRunning && IsClient && !IsHost;
        /// <summary>
        /// Does not check IsNetworkRunning, so callers that must act only in a live session check
        /// that as well; RecordAuthoritativePlacement relies on this alone.
        /// </summary>
        internal static bool IsHostOrServer => IsServer || IsHost;

        public static void RegisterSpawnedObject(GameObject obj)
        {
            MoreStructuresKrokMpPatch.Register(obj);
        }

        internal static void MarkLocalObject(GameObject obj)
        {
            // The marker is added at most once per object, and only while a session is running, so
            // offline objects stay unmarked.
            if (obj != null && IsNetworkRunning && obj.GetComponent<MoreStructuresLocalObjectMarker>() == null)
            {
                obj.AddComponent<MoreStructuresLocalObjectMarker>();
            }
        }

        public static void Initialize(ManualLogSource logger)
        {
            // The logger is stored first so that failures in patch initialization and channel
            // registration can be logged.
            Logger = logger;
            MoreStructuresKrokMpPatch.Initialize(logger);
            RegisterCoreChannels();
        }

        public static void ResetDisconnectedSession()
        {
            // Acts on the transition from running to stopped, using networkWasRunning from the
            // previous call, so it must be called repeatedly; the cleanup then runs once per
            // disconnect.
            bool running = IsNetworkRunning;
            if (networkWasRunning && !running)
            {
                MoreStructuresKrokMpPatch.Reset();
                CancelStructureSync();
                ResetLateJoinRequest();
                generatedToken = null;
                generatedPayload = null;
                authoritativePlacements.Clear();
                lateJoinRequestedToken = null;
                lateJoinAppliedToken = null;
                coreBridgeWarningLogged = false;
                lateJoinGaveUpLogged = false;
                signalRelaySequenceByKey.Clear();
                actionResultSequenceByKey.Clear();

                if (hostDefinitionsApplied)
                {
                    // Put the local client's original structure definitions back after a host session
                    // and refresh the loaded /spawn command list.
                    hostDefinitionsApplied = false;
                    ConsoleScriptPatcher.ReloadStructuresAndRefreshCommands();
                }
            }
            // Updated on every call, so a session that starts again arms the next disconnect
            // cleanup.
            networkWasRunning = running;
        }

        public static void CancelStructureSync()
        {
            // Clears only the worldgen handshake and the pending response. Late-join bookkeeping
            // and lateJoinAppliedToken are left for their own resets.
            requestId = null;
            requestedStructureToken = null;
            pendingStructureToken = null;
            pendingStructurePlacements = null;
            requestedStructureTokenAt = 0f;
            structureSyncResponseSeen = false;
            structureSyncFromEmptyFallback = false;
        }

        // Host generation progress, published into every structure-sync response that is not ready yet.
        // Plain fields, not a JObject, so nothing has to survive deep-cloning per response.
        public static void SetHostGenerationProgress(string structureId, float done, int total)
        {
            // A null name with zero totals, as passed by PrepareForWorldGeneration, clears the
            // progress, and TryGetHostGenerationProgress then reports nothing.
            hostGenName = structureId;
            hostGenDone = done;
            hostGenTotal = total;
        }

        public static bool TryGetHostGenerationProgress(out string structureId, out float done, out int total)
        {
            // Returns false while total is 0, so BuildWorldgenResponse attaches no progress before
            // the host reports any; a blank name falls back to a generic label.
            structureId = string.IsNullOrWhiteSpace(hostGenName) ? "host structures" : hostGenName;
            done = hostGenDone;
            total = hostGenTotal;
            return hostGenTotal > 0;
        }

        public static void PrepareForWorldGeneration(WorldGeneration world)
        {
            // Host and client state are both cleared before each layer, so nothing cached for the
            // previous layer can answer or be consumed for the new one.
            MoreStructuresKrokMpPatch.Reset();
            CancelStructureSync();
            ResetLateJoinRequest();
            signalRelaySequenceByKey.Clear();
            actionResultSequenceByKey.Clear();
            generatedPayload = null;
            generatedToken = null;
            authoritativePlacements.Clear();
            lateJoinRequestedToken = null;
            lateJoinAppliedToken = null;
            SetHostGenerationProgress(null, 0f, 0);

            // Only a remote client asks the host; hosts, servers and offline games generate on
            // their own.
            if (!IsRemoteClient || world == null)
            {
                return;
            }

            // Built from the world before generation, so a reply is matched to this layer by its
            // depth and distance values.
            requestedStructureToken = BuildWorldgenToken(world);
            requestedStructureTokenAt = Time.realtimeSinceStartup;
            structureSyncResponseSeen = false;
            // A new id per layer makes callbacks from requests for an earlier layer fail the id
            // check in TrySendStructureSyncRequest.
            requestId = Guid.NewGuid().ToString("N");
            TrySendStructureSyncRequest(requestId, requestedStructureToken);
        }

        public static float GetStructureSyncWaitTimeoutAt()
        {
            // Returns an absolute deadline; for example, at realtime 12.5 seconds it returns
            // 102.5.
            return Time.realtimeSinceStartup + StructureSyncWaitTimeoutSeconds;
        }

        public static void RequestStructureSyncRetry(WorldGeneration world)
        {
            // Reuses the current requestId so the reply still passes the callback's id check. If
            // the handshake was already cancelled and requestId is null,
            // TrySendStructureSyncRequest sends nothing.
            if (!IsClientWorldgenAuthoritySuppressed || world == null)
            {
                return;
            }

            TrySendStructureSyncRequest(requestId, BuildWorldgenToken(world));
        }

        public static bool HasPendingStructureSyncFor(WorldGeneration world)
        {
            // An empty list still counts as pending; only null means nothing was received or
            // accepted.
            if (world == null || pendingStructurePlacements is null)
            {
                return false;
            }

            return string.Equals(pendingStructureToken, BuildWorldgenToken(world), StringComparison.Ordinal);
        }

        /// <summary>
        /// Each early return vetoes the fallback: not a remote client, no outstanding request, a
        /// request made for another layer, a response already held, or any reply seen. Only then
        /// does elapsed time decide; a request sent at 100.0 allows the fallback from 106.0 on.
        /// </summary>
        public static bool ShouldFallbackToEmptyHostSync(WorldGeneration world)
        {
            if (!IsClientWorldgenAuthoritySuppressed || world == null)
            {
                return false;
            }

            if (requestId is null)
            {
                return false;
            }

            string token = BuildWorldgenToken(world);
            if (!string.Equals(requestedStructureToken, token, StringComparison.Ordinal))
            {
                return false;
            }

            if (pendingStructurePlacements is not null)
            {
                return false;
            }

            // If the host responded, it owns placement generation. A ready response must never be
            // downgraded to a one-time local fallback merely because loading/applying took longer
            // than the default worldgen handshake timeout.
            if (structureSyncResponseSeen)
            {
                return false;
            }

            return Time.realtimeSinceStartup - requestedStructureTokenAt >= StructureSyncHandshakeTimeoutSeconds;
        }

        public static void AcceptEmptyHostSync(WorldGeneration world)
        {
            if (world == null)
            {
                return;
            }

            // Leaves requestId set, so the empty list is consumed through the normal
            // TryConsumePendingStructureSync path, which also cancels the handshake.
            pendingStructureToken = BuildWorldgenToken(world);
            pendingStructurePlacements = new List<StructurePlacementSync>();
            structureSyncFromEmptyFallback = true;
        }

        /// <summary>
        /// Hands out a copy of the held placements only when the token matches the given world,
        /// then clears the handshake so the late-join loop can take over.
        /// </summary>
        public static bool TryConsumePendingStructureSync(WorldGeneration world, out List<StructurePlacementSync> placements)
        {
            placements = null;
            if (!HasPendingStructureSyncFor(world))
            {
                return false;
            }

            // A copy is returned so the caller can change it without touching state this class may
            // still hold.
            placements = ClonePlacements(pendingStructurePlacements);
            // A host/local fallback can be withdrawn and the same layer can later deliver the
            // authoritative response, so its token must not suppress normal processing.
            if (!structureSyncFromEmptyFallback)
            {
                lateJoinAppliedToken = pendingStructureToken;
            }
            // Clearing requestId here is what lets UpdateLateJoinSync start; after a fallback,
            // that loop requests the same layer again because its token was not marked applied.
            CancelStructureSync();
            return true;
        }

        public static void SendGeneratedStructuresToClients(WorldGeneration world, IList<StructurePlacementSync> placements)
        {
            // Only a running host or server publishes; clients and offline games return at once.
            if (!IsNetworkRunning || !IsHostOrServer || world == null)
            {
                return;
            }

            generatedToken = BuildWorldgenToken(world);
            // The record is replaced, not extended, so placements from an earlier layer never
            // reach a later one.
            authoritativePlacements.Clear();
            if (placements is not null)
            {
                // Cloned so later changes to the caller's list or its items do not change what
                // late joiners receive.
                authoritativePlacements.AddRange(ClonePlacements(new List<StructurePlacementSync>(placements)));
            }
            // Built once here and cached; BuildWorldgenResponse deep-clones this object for each
            // request instead of serializing again.
            generatedPayload = SerializeStructureSync(generatedToken, placements);
            try
            {
                // The broadcast is extra: clients accept it only while they have a request
                // outstanding, and if it fails the cached payload still answers later requests.
                if (!MultiplayerApi.Broadcast(WorldgenResponseChannel, generatedPayload))
                {
                    Logger?.LogWarning("More Structures could not broadcast its placements to clients; late joiners must re-request the sync.");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures placement broadcast failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Polled repeatedly on remote clients once a world exists. It first consumes any reply
        /// that arrived early, and otherwise sends one request per layer, resending every
        /// LateJoinRetrySeconds until a reply is consumed or retries run out.
        /// </summary>
        public static void UpdateLateJoinSync()
        {
            if (!IsRemoteClient || WorldGeneration.world == null)
            {
                return;
            }

            if (!WorldGeneration.world.worldExists)
            {
                return;
            }

            // A non-null requestId means the worldgen handshake is still running, and it owns this
            // layer.
            if (requestId is not null)
            {
                return;
            }

            // A recovered sync yields between chunks, so this poll can re-enter while one is
            // still being applied; its token still reads as unapplied at that point.
            if (lateJoinApplying)
            {
                return;
            }

            string token = BuildWorldgenToken(WorldGeneration.world);
            // The layer already received host data, so nothing further is sent for it.
            if (string.IsNullOrWhiteSpace(token) || string.Equals(token, lateJoinAppliedToken, StringComparison.Ordinal))
            {
                return;
            }

            // The host may answer requests before this client's scene exists. Keep that ready
            // response and apply it as soon as this World is active, without sending another RPC.
            if (TryConsumePendingStructureSync(WorldGeneration.world, out List<StructurePlacementSync> recoveredPlacements))
            {
                ResetLateJoinRequest();
                // An empty list needs no work; its token was still marked applied when it was
                // consumed from a real host reply.
                if (recoveredPlacements != null && recoveredPlacements.Count > 0)
                {
                    Logger?.LogInfo($"More Structures is recovering {recoveredPlacements.Count} host placements outside the worldgen handshake.");
                    Plugin.Run(ApplyRecoveredPlacementsIncremental(recoveredPlacements));
                }
                return;
            }

            // The player moved to another layer, so the retry count and the give-up log are reset
            // and each layer gets its own set of attempts.
            if (!string.Equals(token, lateJoinRequestedToken, StringComparison.Ordinal))
            {
                ResetLateJoinRequest();
                lateJoinGaveUpLogged = false;
            }

            if (lateJoinRequestId is null)
            {
                // Never send a handshake into a bridge whose receivers are not installed.
                if (!IsCoreBridgeReceiving())
                {
                    WarnCoreBridgeUnavailable();
                    return;
                }

                // lateJoinRequestedToken is set at the same time as the request id, so the token
                // comparison above does not reset this request on the next poll.
                lateJoinRequestId = Guid.NewGuid().ToString("N");
                lateJoinRequestedToken = token;
                lateJoinRequestedAt = Time.realtimeSinceStartup;
                // Lets TryDeserializeStructureSync accept the reply for this layer, and clears the
                // seen flag so a missing bridge can still be detected when retrying.
                requestedStructureToken = token;
                structureSyncResponseSeen = false;
                TrySendStructureSyncRequest(lateJoinRequestId, token);
                return;
            }

            // Keeps the request in flight until the interval has passed.
            if (Time.realtimeSinceStartup - lateJoinRequestedAt < LateJoinRetrySeconds)
            {
                return;
            }

            // No reply came and receivers are missing, so the request is dropped; later polls then
            // stay at the bridge check above until receivers appear.
            if (!structureSyncResponseSeen && !IsCoreBridgeReceiving())
            {
                WarnCoreBridgeUnavailable();
                ResetLateJoinRequest();
                return;
            }

            // Once LateJoinMaxRetries is reached, lateJoinRequestId stays set, so every later poll
            // for this layer ends here and logs only once.
            if (lateJoinRetries >= LateJoinMaxRetries)
            {
                if (!lateJoinGaveUpLogged)
                {
                    lateJoinGaveUpLogged = true;
                    Logger?.LogWarning($"More Structures gave up retrying host structure sync for layer '{token}' after {LateJoinMaxRetries} attempts; this layer may be missing custom structures.");
                }
                return;
            }

            // The same request id is resent so that a late reply to an earlier attempt is still
            // accepted.
            lateJoinRetries++;
            lateJoinRequestedAt = Time.realtimeSinceStartup;
            TrySendStructureSyncRequest(lateJoinRequestId, lateJoinRequestedToken);
        }

        private static void ResetLateJoinRequest()
        {
            // Only the in-flight request is reset; the tokens and the give-up flag are kept, so
            // the same layer is not logged as given up twice.
            lateJoinRequestId = null;
            lateJoinRequestedAt = 0f;
            lateJoinRetries = 0;
        }

        // A recovered worldgen sync uses the same incremental path as the host's own generation, yielding
        // between chunks and clusters so the world keeps rendering and accepting input while it fills in.
        private static IEnumerator ApplyRecoveredPlacementsIncremental(List<StructurePlacementSync> placements)
        {
            // Both flags are set before the first yield. lateJoinApplying stops UpdateLateJoinSync
            // from starting a second recovery, and applyingRemoteStructure stops these placements
            // from being recorded, relayed or sent back to the host.
            lateJoinApplying = true;
            applyingRemoteStructure = true;
            try
            {
                for (int i = 0; i < placements.Count; i++)
                {
                    StructurePlacementSync placement = placements[i];
                    // Null entries and entries with a blank structure id are skipped instead of
                    // ending the batch.
                    if (placement is not null && !string.IsNullOrWhiteSpace(placement.StructureId))
                    {
                        IEnumerator generation = WorldGenerationPatcher.GenerateStructureIncrementalWithSeedForConsole(
                            placement.StructureId,
                            placement.Position,
                            placement.Seed);
                        // The inner generator is stepped by hand so each value it yields goes out
                        // through this enumerator unchanged.
                        while (generation.MoveNext())
                        {
                            yield return generation.Current;
                        }
                        // A recovery batch can hold hundreds of placements, so they are placed in
                        // budgeted slices instead of one per frame.
                        if (PlacementFrameBudget.ShouldYield())
                        {
                            yield return null;
                        }
                    }
                }
            }
            finally
            {
                // In a finally block so the flags clear even if generation throws or the
                // enumerator is disposed before it finishes.
                applyingRemoteStructure = false;
                lateJoinApplying = false;
            }
        }

        // One line per session.
        public static void WarnCoreBridgeUnavailable()
        {
            // coreBridgeWarningLogged is cleared only by ResetDisconnectedSession, not by a new
            // world generation, so the log line and alert show once per network session.
            if (coreBridgeWarningLogged)
            {
                return;
            }

            coreBridgeWarningLogged = true;
            Logger?.LogWarning("CUCoreLib's KrokMP message receivers are not registered, so More Structures cannot receive any host data. A conflicting mod most likely broke the netcode bridge; custom structures cannot sync until it is fixed.");
            PlayerCamera.main?.DoAlert("Custom structures cannot sync: the netcode bridge is broken by a conflicting mod.", sfx: false);
        }

        /// <summary>
        /// Returns true on any remote client, even if the send failed or was skipped, so the caller
        /// does not also run the signal locally. While a host relay is being replayed, nothing is
        /// sent back.
        /// </summary>
        public static bool TryHandleRemoteSignal(string signalId, Vector2? sourcePosition, float? rangeX, float? rangeY)
        {
            if (!IsRemoteClient)
            {
                return false;
            }

            // Client-sent signals carry sequence 0; the host does not read it and assigns its own
            // sequence when it relays.
            if (!applyingRemoteSignal && !MultiplayerApi.SendToServer(
                    SignalEmitChannel,
                    SerializeSignal(signalId, sourcePosition, rangeX, rangeY, 0)))
            {
                Logger?.LogWarning("More Structures signal could not be sent to the host; no local action was executed.");
            }

            return true;
        }

        // Player-only triggers (hologram emitters) send no signal event, so a remote use cannot
        // be faked locally - the click has to reach the host where the emitter entities live.
        public static bool TryForwardRemoteUse(string kind, Vector2 position)
        {
            // As with signals, true means the click belongs to the host, whether or not the send
            // succeeded.
            if (!IsRemoteClient)
            {
                return false;
            }

            if (!MultiplayerApi.SendToServer(
                    SignalUseChannel,
                    new JObject
                    {
                        ["kind"] = kind,
                        ["x"] = position.x,
                        ["y"] = position.y
                    }))
            {
                Logger?.LogWarning("More Structures could not send an emitter use to the host.");
            }

            return true;
        }

        // Server handler: run the requested emitter in the host's world.
        private static void HandleSignalUseToServerPayload(JToken payload)
        {
            // Runs only on a live host or server and accepts only a JSON object.
            if (!IsNetworkRunning || !IsHostOrServer || payload is not JObject)
            {
                return;
            }

            try
            {
                string kind = payload.Value<string>("kind");
                float? x = payload.Value<float?>("x");
                float? y = payload.Value<float?>("y");
                // A missing kind or a missing, NaN or infinite coordinate rejects the whole use
                // before anything is looked up.
                if (string.IsNullOrWhiteSpace(kind) || !x.HasValue || !y.HasValue
                    || !IsFinite(x.Value) || !IsFinite(y.Value))
                {
                    Logger?.LogWarning("More Structures MP received an invalid emitter use payload.");
                    return;
                }

                // A false result only means no matching emitter was found at that point; it is
                // logged at info level, not as a failure.
                if (!StructureSignalRuntime.EmitRemoteUse(kind, new Vector2(x.Value, y.Value)))
                {
                    Logger?.LogInfo($"More Structures MP: no '{kind}' emitter found at ({x.Value:0.##}, {y.Value:0.##}).");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures MP emitter use receive failed: {ex.Message}");
            }
        }

        public static void RelaySignalToClients(string signalId, Vector2? sourcePosition, float? rangeX, float? rangeY)
        {
            // While HandleSignalToServerPayload replays a client signal, nested relays from the
            // runtime are suppressed; that handler then relays the signal once, explicitly, after
            // the flag is cleared.
            if (!IsNetworkRunning || !IsHostOrServer || applyingRemoteSignal)
            {
                return;
            }

            // Each relay of the same signal at the same rounded position gets the next number,
            // which clients use to drop duplicates and stale copies.
            int sequence = NextSignalRelaySequence(signalId, sourcePosition);
            JObject payload = SerializeSignal(signalId, sourcePosition, rangeX, rangeY, sequence);
            MultiplayerApi.Broadcast(SignalEmitChannel, payload);
        }

        private static int NextSignalRelaySequence(string signalId, Vector2? sourcePosition)
        {
            string key = BuildSignalRelaySequenceKey(signalId, sourcePosition);
            // The first relay for a key gets sequence 1, because clients reject sequence 0 and
            // below.
            if (!signalRelaySequenceByKey.TryGetValue(key, out int sequence))
            {
                sequence = 0;
            }

            sequence++;
            signalRelaySequenceByKey[key] = sequence;
            return sequence;
        }

        private static string BuildSignalRelaySequenceKey(string signalId, Vector2? sourcePosition)
        {
            // Signals without a position share one key per id, so their sequences count together.
            if (!sourcePosition.HasValue)
            {
                return signalId ?? string.Empty;
            }

            Vector2 source = sourcePosition.Value;
            // Positions are rounded to tenths so that host and client derive equal keys from the
            // same float values. For example, id "door" at (12.34, -5.06) gives "door|123|-51".
            return (signalId ?? string.Empty)
                + "|"
                + Mathf.RoundToInt(source.x * 10f).ToString(CultureInfo.InvariantCulture)
                + "|"
                + Mathf.RoundToInt(source.y * 10f).ToString(CultureInfo.InvariantCulture);
        }

        public static void RelaySignalActionResultsToClients(IList<StructureSignalRuntime.SignalActionResult> actionResults)
        {
            // Runs only on a live host or server and skips null or empty lists, so nothing is
            // broadcast when no action fired.
            if (!IsNetworkRunning || !IsHostOrServer || actionResults is null || actionResults.Count == 0)
            {
                return;
            }

            for (int i = 0; i < actionResults.Count; i++)
            {
                StructureSignalRuntime.SignalActionResult result = actionResults[i];
                if (result is null || string.IsNullOrWhiteSpace(result.ActionName))
                {
                    continue;
                }

                // The action name leads the key, so different actions fired by the same signal at
                // the same target keep separate counters.
                string key = result.ActionName + "|" + BuildSignalRelaySequenceKey(result.SignalId, result.TargetPosition);
                // TryGetValue leaves sequence at 0 when the key is new, so the first broadcast
                // carries 1; HandleSignalActionRelayPayload and TryDeserializeSignalActionResult
                // require a positive value.
                actionResultSequenceByKey.TryGetValue(key, out int sequence);
                actionResultSequenceByKey[key] = ++sequence;

                JObject payload = SerializeSignalActionResult(
                    result.SignalId,
                    result.ActionName,
                    result.TargetPosition,
                    result.State,
                    sequence);
                MultiplayerApi.Broadcast(SignalActionChannel, payload);
                Logger?.LogInfo($"More Structures MP: relaying action '{result.ActionName}' id={result.SignalId} at ({result.TargetPosition.x:0.##}, {result.TargetPosition.y:0.##}) seq={sequence}");
            }
        }

        public static bool TryRequestConsoleStructureSpawn(string structureId, Vector2 position)
        {
            // Returns false on hosts, offline, and while a remote spawn is being replayed, so a
            // relayed spawn never comes back to the host as a new request.
            if (!IsNetworkRunning || !IsClient || IsHost || applyingRemoteStructure)
            {
                return false;
            }

            string normalizedStructureId = structureId?.Trim() ?? string.Empty;
            // Maps the typed id onto a loaded key, for example "big_tower" onto a key "Big Tower",
            // so the host sees the stored id; an unknown id goes out as typed after trimming.
            if (TryResolveStructureIdAlias(normalizedStructureId, out string canonicalStructureId))
            {
                normalizedStructureId = canonicalStructureId;
            }

            // The seed mixes in the current time, so two spawns of the same structure at the same
            // spot get different seeds.
            int seed = ComposeConsoleSeed(normalizedStructureId, position);
            // Looked up case-insensitively only as far as the dictionary allows; if the id is not
            // loaded, the definition is null and the payload carries none, so the host must
            // already know the structure.
            WorldGenerationPatcher.StructureDefinitions.TryGetValue(normalizedStructureId, out StructureDef definition);
            JObject payload = SerializeConsoleStructureSpawn(normalizedStructureId, position, seed, definition);
            // The return value reports only whether the request went out; the host's verdict
            // arrives later in HandleConsoleStructureResultPayload.
            return MultiplayerApi.RequestServer(
                ConsoleSpawnChannel,
                payload,
                HandleConsoleStructureResultPayload);
        }

        public static bool RelayConsoleStructureSpawn(string structureId, Vector2 position, int seed)
        {
            if (!IsNetworkRunning || !IsHostOrServer || applyingRemoteStructure)
            {
                return false;
            }

            // A structure the host cannot describe is not broadcast, because clients rebuild it
            // only from the definition in the payload.
            if (!WorldGenerationPatcher.StructureDefinitions.TryGetValue(structureId, out StructureDef definition))
            {
                return false;
            }

            JObject payload = SerializeConsoleStructureSpawn(structureId, position, seed, definition);
            return MultiplayerApi.Broadcast(ConsoleSpawnChannel, payload);
        }

        public static void RecordAuthoritativePlacement(string structureId, Vector2 position, int seed)
        {
            // Nested recording is suppressed while a remote spawn runs;
            // HandleConsoleStructureToServerPayload records the spawn once, explicitly, after the
            // flag is cleared.
            if (!IsHostOrServer || applyingRemoteStructure || string.IsNullOrWhiteSpace(structureId))
            {
                return;
            }

            authoritativePlacements.Add(new StructurePlacementSync
            {
                StructureId = structureId,
                Position = position,
                Seed = seed
            });

            // Keep the open/late-join payload in sync with console spawns without resending
            // the same data before a world has even opened.
            if (!string.IsNullOrWhiteSpace(generatedToken))
            {
                generatedPayload = SerializeStructureSync(generatedToken, authoritativePlacements);
            }
        }

        public static int ComposePlacementSeed(WorldGeneration world, string structureId, Vector2 position, int order)
        {
            // Deterministic from the layer token, the structure id, the position to hundredths and
            // the order, so host and clients derive the same seed. Multiplications wrap on
            // overflow in the default unchecked context, and a final 0 is replaced by a fixed
            // nonzero value.
            int value = 486187739;
            value = value * 31 + StableHash(BuildWorldgenToken(world));
            value = value * 31 + StableHash(structureId);
            // Positions are scaled by 100 and rounded: x of 1.234 contributes 123.
            value = value * 31 + Mathf.RoundToInt(position.x * 100f);
            value = value * 31 + Mathf.RoundToInt(position.y * 100f);
            value = value * 31 + order;
            return value == 0 ? 13371337 : value;
        }

        public static int ComposeConsoleSeed(string structureId, Vector2 position)
        {
            // Unlike the placement seed, this one folds in realtimeSinceStartup in milliseconds
            // (12.3456 s contributes 12346), so it is not reproducible and only has to be sent
            // along with the spawn.
            int value = 8191;
            value = value * 31 + StableHash(structureId);
            value = value * 31 + Mathf.RoundToInt(position.x * 100f);
            value = value * 31 + Mathf.RoundToInt(position.y * 100f);
            value = value * 31 + Mathf.RoundToInt(Time.realtimeSinceStartup * 1000f);
            return value == 0 ? 7331 : value;
        }

        /// <summary>
        /// Client handler for both the pushed broadcast and the reply to a request. The first valid
        /// payload is kept, and it is dropped unless a worldgen or late-join request is
        /// outstanding.
        /// </summary>
        private static void HandleStructureSyncPayload(JToken payload)
        {
            if (!IsRemoteClient)
            {
                return;
            }

            if (pendingStructurePlacements is not null)
            {
                return;
            }

            if (requestId is null && lateJoinRequestId is null)
            {
                return;
            }

            try
            {
                // Besides parsing, a successful call publishes the host's definitions into the
                // global map, so definitions change even before the placements are consumed.
                if (!TryDeserializeStructureSync(payload, out string token, out List<StructurePlacementSync> placements))
                {
                    Logger?.LogWarning("More Structures received an invalid structure sync payload.");
                    return;
                }

                pendingStructureToken = token;
                pendingStructurePlacements = placements;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures could not prepare the host structure definitions: {ex.Message}");
            }
        }

        private static void HandleSignalToServerPayload(JToken payload)
        {
            try
            {
                // Runs only on a live host or server; the sequence read from the client payload is
                // ignored.
                if (!IsNetworkRunning || !IsHostOrServer)
                {
                    return;
                }

                if (!TryDeserializeSignal(
                        payload,
                        out string signalId,
                        out Vector2? sourcePosition,
                        out float? rangeX,
                        out float? rangeY,
                        out int sequence))
                {
                    Logger?.LogWarning("More Structures MP received an invalid client signal payload.");
                    return;
                }

                // The runtime fills this list with the actions the signal triggered, which are
                // then broadcast one by one after the signal itself.
                List<StructureSignalRuntime.SignalActionResult> actionResults = new List<StructureSignalRuntime.SignalActionResult>();
                applyingRemoteSignal = true;
                try
                {
                    StructureSignalRuntime.EmitNetworkSignal(signalId, sourcePosition, rangeX, rangeY, actionResults);
                }
                finally
                {
                    applyingRemoteSignal = false;
                }

                // The host relays only after running the signal locally, so clients get the signal
                // and then the action results it caused.
                RelaySignalToClients(signalId, sourcePosition, rangeX, rangeY);
                RelaySignalActionResultsToClients(actionResults);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures MP server signal receive failed: {ex.Message}");
            }
        }

        private static void HandleSignalRelayPayload(JToken payload)
        {
            if (!IsRemoteClient)
            {
                return;
            }

            try
            {
                if (!TryDeserializeSignal(
                        payload,
                        out string signalId,
                        out Vector2? sourcePosition,
                        out float? rangeX,
                        out float? rangeY,
                        out int sequence))
                {
                    Logger?.LogWarning("More Structures MP received an invalid signal relay payload.");
                    return;
                }

                string key = BuildSignalRelaySequenceKey(signalId, sourcePosition);
                // Sequence 0 comes from client-sent signals and is never applied from a relay. For
                // a key whose last sequence was 4, a relay with 4 is dropped and one with 5 is
                // applied.
                if (sequence <= 0 || (signalRelaySequenceByKey.TryGetValue(key, out int lastSequence) && sequence <= lastSequence))
                {
                    return;
                }

                // Recorded before the emit, so a relay repeated while this one is still being
                // applied is dropped.
                signalRelaySequenceByKey[key] = sequence;
                applyingRemoteSignal = true;
                try
                {
                    // Null collects no action results here; the host sends them separately on the
                    // action channel.
                    StructureSignalRuntime.EmitNetworkSignal(signalId, sourcePosition, rangeX, rangeY, null);
                }
                finally
                {
                    applyingRemoteSignal = false;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures MP client signal relay failed: {ex.Message}");
            }
        }

        private static void HandleSignalActionRelayPayload(JToken payload)
        {
            if (!IsRemoteClient)
            {
                return;
            }

            try
            {
                if (!TryDeserializeSignalActionResult(
                        payload,
                        out string signalId,
                        out string actionName,
                        out Vector2 targetPosition,
                        out bool state,
                        out int sequence))
                {
                    Logger?.LogWarning("More Structures MP received an invalid signal action relay payload.");
                    return;
                }

                // Built the same way as on the host, so keys match as long as both sides see the
                // same name, id and rounded position.
                string key = actionName + "|" + BuildSignalRelaySequenceKey(signalId, targetPosition);
                if (actionResultSequenceByKey.TryGetValue(key, out int lastSequence) && sequence <= lastSequence)
                {
                    return;
                }

                bool applied = StructureSignalRuntime.ApplyNetworkActionResult(signalId, actionName, targetPosition, state);
                Logger?.LogInfo($"More Structures MP: received action '{actionName}' id={signalId} at ({targetPosition.x:0.##}, {targetPosition.y:0.##}) seq={sequence} applied={applied}");
                // Only an applied result advances the stored sequence; one that did not apply
                // leaves the last applied number in place.
                if (applied)
                {
                    actionResultSequenceByKey[key] = sequence;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures MP client signal action relay failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The returned object goes back to the requesting client through the callback passed in
        /// TryRequestConsoleStructureSpawn. Checks run in order: host running, payload valid,
        /// cheats allowed, world ready, and id matching the attached definition.
        /// </summary>
        private static JObject HandleConsoleStructureToServerPayload(JToken payload)
        {
            try
            {
                if (!IsNetworkRunning || !IsHostOrServer)
                {
                    return SerializeConsoleResult(false, "The host is not running.");
                }

                if (!TryDeserializeConsoleStructureSpawn(payload, out string structureId, out Vector2 position, out int seed, out MpStructureDefinition definitionDto))
                {
                    Logger?.LogWarning("More Structures MP received an invalid client console structure payload.");
                    return SerializeConsoleResult(false, "Invalid More Structures spawn payload.");
                }

                if (!MoreStructuresKrokMpPatch.ClientCheatCommandsAllowed())
                {
                    return SerializeConsoleResult(false, "Host has sv_cheats or client commands disabled.");
                }

                if (WorldGeneration.world == null)
                {
                    return SerializeConsoleResult(false, "The host world is not ready.");
                }

                // A definition sent under another id is refused, so a client cannot slip in a
                // definition under a different name.
                if (definitionDto is not null && !string.Equals(definitionDto.Id, structureId, StringComparison.OrdinalIgnoreCase))
                {
                    return SerializeConsoleResult(false, "Structure ID does not match its definition.");
                }

                // The host's own definitions stay authoritative; a client definition only fills in
                // a structure the host does not have loaded yet.
                if (definitionDto is not null && !TryResolveStructureIdAlias(structureId, out _))
                {
                    RegisterStructureDefinition(definitionDto);
                }

                // Run again after the optional registration, so it fails only when neither side
                // supplied a definition.
                if (!TryResolveStructureIdAlias(structureId, out string resolvedStructureId))
                {
                    return SerializeConsoleResult(false, $"Host could not register structure '{structureId}'.");
                }

                // From here on the host's stored key is used for generation, recording and relay,
                // so all peers use one spelling.
                structureId = resolvedStructureId;

                applyingRemoteStructure = true;
                try
                {
                    // The host builds the structure in one step, while remote clients build the
                    // relayed spawn incrementally.
                    WorldGenerationPatcher.GenerateStructureWithSeed(structureId, position, seed);
                }
                finally
                {
                    applyingRemoteStructure = false;
                }

                RecordAuthoritativePlacement(structureId, position, seed);
                RelayConsoleStructureSpawn(structureId, position, seed);
                return SerializeConsoleResult(true, $"Host spawned '{structureId}'.");
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures MP server console structure receive failed: {ex.Message}");
                return SerializeConsoleResult(false, "The host could not spawn the structure. See host log.");
            }
        }

        private static void HandleConsoleStructureRelayPayload(JToken payload)
        {
            if (!IsRemoteClient)
            {
                return;
            }

            try
            {
                if (!TryDeserializeConsoleStructureSpawn(payload, out string structureId, out Vector2 position, out int seed, out MpStructureDefinition definitionDto))
                {
                    Logger?.LogWarning("More Structures MP received an invalid console structure relay payload.");
                    return;
                }

                // The relayed definition overwrites any local definition with that id before
                // building, and a null definition is ignored by RegisterStructureDefinition.
                RegisterStructureDefinition(definitionDto);
                Plugin.Run(ApplyConsoleSpawnIncremental(structureId, position, seed));
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures MP client console structure relay failed: {ex.Message}");
            }
        }

        // Extended spawns arrive while the receiver's scene is already running, so they
        // place across several frames instead of freezing the game in one hitch.
        private static IEnumerator ApplyConsoleSpawnIncremental(string structureId, Vector2 position, int seed)
        {
            // Set for the whole incremental build so that a spawn produced while replaying is not
            // requested from the host again.
            applyingRemoteStructure = true;
            try
            {
                IEnumerator generation = WorldGenerationPatcher.GenerateStructureIncrementalWithSeedForConsole(structureId, position, seed);
                while (generation.MoveNext())
                {
                    yield return generation.Current;
                }
            }
            finally
            {
                applyingRemoteStructure = false;
            }
        }

        private static void HandleConsoleStructureResultPayload(JToken payload)
        {
            if (!IsRemoteClient)
            {
                return;
            }

            try
            {
                if (!TryDeserializeConsoleResult(payload, out bool ok, out string message))
                {
                    return;
                }

                // An empty host message is replaced by a generic accepted or denied text based on
                // the ok flag.
                string resultText = string.IsNullOrWhiteSpace(message) ? (ok ? "More Structures command accepted." : "More Structures command denied.") : message;
                PlayerCamera.main?.DoAlert(resultText, sfx: false);
            }
            catch
            {
                // Console spawn results are best-effort UI feedback only.
            }
        }

        private static string BuildWorldgenToken(WorldGeneration world)
        {
            // A null world yields an empty token, and TrySendStructureSyncRequest refuses to send
            // an empty one.
            if (world == null)
            {
                return string.Empty;
            }

            // Formatted with the invariant culture so host and client produce identical strings
            // whatever their locale, for example "3:1250" for depth 3 and 1250 travelled.
            return world.biomeDepth.ToString(CultureInfo.InvariantCulture) + ":" + world.totalTraveled.ToString(CultureInfo.InvariantCulture);
        }

        private static List<StructurePlacementSync> ClonePlacements(List<StructurePlacementSync> source)
        {
            // Always returns a new list; a null source gives an empty one and null items are
            // dropped. Position is a Vector2 struct, so it is copied.
            List<StructurePlacementSync> result = new List<StructurePlacementSync>();
            if (source is null)
            {
                return result;
            }

            for (int i = 0; i < source.Count; i++)
            {
                StructurePlacementSync item = source[i];
                if (item is null)
                {
                    continue;
                }

                result.Add(new StructurePlacementSync
                {
                    StructureId = item.StructureId,
                    Position = item.Position,
                    Seed = item.Seed
                });
            }

            return result;
        }

        private static JObject SerializeStructureSync(string token, IList<StructurePlacementSync> placements)
        {
            MpStructureSyncPayload payload = new MpStructureSyncPayload
            {
                Version = PayloadVersion,
                WorldToken = token ?? string.Empty,
                Placements = new List<MpPlacement>(),
                Definitions = new List<MpStructureDefinition>()
            };

            // Case-insensitive, so "Tower" and "tower" count as one definition.
            HashSet<string> definitionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (placements is not null)
            {
                for (int i = 0; i < placements.Count; i++)
                {
                    StructurePlacementSync placement = placements[i];
                    if (placement is null || string.IsNullOrWhiteSpace(placement.StructureId))
                    {
                        continue;
                    }

                    payload.Placements.Add(new MpPlacement
                    {
                        StructureId = placement.StructureId,
                        X = placement.Position.x,
                        Y = placement.Position.y,
                        Seed = placement.Seed
                    });
                    // Nested structures named by terrain rules are collected as well, so a client
                    // can build every structure a placement spawns.
                    AddDefinitionIdRecursive(placement.StructureId, definitionIds);
                }
            }

            // Include every loaded definition, not only the ones the placements use.
            foreach (string id in WorldGenerationPatcher.StructureDefinitions.Keys)
            {
                AddDefinitionIdRecursive(id, definitionIds);
            }

            // Sorting gives the same definition order for the same set on each call; ids that were
            // referenced but never loaded fail the lookup below and are left out.
            foreach (string id in definitionIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                if (!WorldGenerationPatcher.StructureDefinitions.TryGetValue(id, out StructureDef def))
                {
                    continue;
                }
                payload.Definitions.Add(ToDto(id, def));
            }

            return SerializeJson(payload);
        }

        /// <summary>
        /// Validates the whole payload before touching global state: version, token matching the
        /// requested layer, both lists present, finite positions, non-blank ids, no duplicate
        /// definition ids, and a definition for every placement.
        /// </summary>
        private static bool TryDeserializeStructureSync(JToken payload, out string token, out List<StructurePlacementSync> placements)
        {
            token = string.Empty;
            placements = new List<StructurePlacementSync>();

            if (!TryDeserializeJson(payload, out MpStructureSyncPayload syncPayload))
            {
                return false;
            }

            if (syncPayload is null || syncPayload.Version != PayloadVersion)
            {
                return false;
            }

            // A reply for any layer other than the last requested one is rejected, so a late
            // answer from a previous layer cannot fill the current one.
            if (syncPayload.WorldToken != requestedStructureToken)
            {
                return false;
            }

            if (syncPayload.Placements is null || syncPayload.Definitions is null)
            {
                return false;
            }

            // A single bad placement rejects the whole payload instead of applying only some
            // placements.
            if (syncPayload.Placements.Any(p => p is null || string.IsNullOrWhiteSpace(p.StructureId) || !IsFinite(p.X) || !IsFinite(p.Y)))
            {
                return false;
            }

            if (syncPayload.Definitions.Any(d => d is null || string.IsNullOrWhiteSpace(d.Id)))
            {
                return false;
            }

            // Validate every definition before changing global maps, so an invalid or duplicated
            // response cannot leave the local client with a partial host database.
            Dictionary<string, StructureDef> definitions = new Dictionary<string, StructureDef>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Dictionary.Add throws ArgumentException on a duplicate key, so "Tower" and
                // "tower" in one payload reject it. Other exceptions from FromDto reach the
                // caller's catch.
                foreach (MpStructureDefinition dto in syncPayload.Definitions)
                {
                    definitions.Add(dto.Id, FromDto(dto));
                }
            }
            catch (ArgumentException)
            {
                return false;
            }

            // Each placement must be described in this same payload; definitions already loaded on
            // the client do not count.
            if (syncPayload.Placements.Any(p => !definitions.ContainsKey(p.StructureId)))
            {
                return false;
            }

            // If any PrepareStructureDefinition throws, the exception leaves before the next loop,
            // so nothing is written to the global map.
            foreach (KeyValuePair<string, StructureDef> definition in definitions)
            {
                WorldGenerationPatcher.PrepareStructureDefinition(definition.Key, definition.Value);
            }

            // Prepare succeeded for every definition: the batch is valid, so publish it in one loop.
            foreach (KeyValuePair<string, StructureDef> definition in definitions)
            {
                WorldGenerationPatcher.StructureDefinitions[definition.Key] = definition.Value;
            }
            // OR-assignment keeps the flag set across several syncs until a disconnect reloads the
            // local definitions.
            hostDefinitionsApplied |= definitions.Count > 0;

            token = syncPayload.WorldToken;
            foreach (MpPlacement p in syncPayload.Placements)
            {
                placements.Add(new StructurePlacementSync
                {
                    StructureId = p.StructureId,
                    Position = new Vector2(p.X, p.Y),
                    Seed = p.Seed
                });
            }

            return true;
        }

        private static JObject SerializeSignal(string signalId, Vector2? sourcePosition, float? rangeX, float? rangeY, int sequence)
        {
            // A missing position or range is written as JSON null, which TryDeserializeSignal
            // reads back as an absent value.
            return new JObject
            {
                ["id"] = signalId,
                ["sequence"] = sequence,
                ["x"] = sourcePosition.HasValue ? sourcePosition.Value.x : (float?)null,
                ["y"] = sourcePosition.HasValue ? sourcePosition.Value.y : (float?)null,
                ["rangeX"] = rangeX,
                ["rangeY"] = rangeY
            };
        }

        private static JObject SerializeConsoleStructureSpawn(string structureId, Vector2 position, int seed, StructureDef def)
        {
            return SerializeJson(new MpConsoleStructurePayload
            {
                Version = PayloadVersion,
                Placement = new MpPlacement
                {
                    StructureId = structureId,
                    X = position.x,
                    Y = position.y,
                    Seed = seed
                },
                Definition = def is not null ? ToDto(structureId, def) : null
            });
        }

        private static JObject SerializeSignalActionResult(string signalId, string actionName, Vector2 targetPosition, bool state, int sequence)
        {
            // The state is written as a JSON boolean because the reader rejects any other token
            // type.
            return new JObject
            {
                ["id"] = signalId,
                ["action"] = actionName,
                ["x"] = targetPosition.x,
                ["y"] = targetPosition.y,
                ["state"] = state,
                ["sequence"] = sequence
            };
        }

        /// <summary>
        /// Rules: x and y come together, the two ranges come together, ranges need a position and
        /// must be finite and non-negative, the id must not be blank, and the sequence must be 0 or
        /// more. Conversion errors are caught and reported as invalid input.
        /// </summary>
        private static bool TryDeserializeSignal(JToken payload, out string signalId, out Vector2? sourcePosition, out float? rangeX, out float? rangeY, out int sequence)
        {
            signalId = null;
            sourcePosition = null;
            rangeX = null;
            rangeY = null;
            sequence = 0;

            if (payload is not JObject)
            {
                return false;
            }

            try
            {
                signalId = payload.Value<string>("id");
                float? x = payload.Value<float?>("x");
                float? y = payload.Value<float?>("y");
                rangeX = payload.Value<float?>("rangeX");
                rangeY = payload.Value<float?>("rangeY");
                // A missing sequence becomes 0, which the server ignores and the client relay
                // handler rejects.
                sequence = payload.Value<int?>("sequence") ?? 0;

                if ((x.HasValue) != (y.HasValue))
                {
                    return false;
                }

                if ((rangeX.HasValue) != (rangeY.HasValue))
                {
                    return false;
                }

                if (x.HasValue)
                {
                    if (!IsFinite(x.Value) || !IsFinite(y.Value))
                    {
                        return false;
                    }
                }

                if (rangeX.HasValue)
                {
                    if (!x.HasValue || !IsFinite(rangeX.Value) || !IsFinite(rangeY.Value))
                    {
                        return false;
                    }

                    if (rangeX.Value < 0f || rangeY.Value < 0f)
                    {
                        return false;
                    }
                }

                if (x.HasValue)
                {
                    sourcePosition = new Vector2(x.Value, y.Value);
                }

                return !string.IsNullOrWhiteSpace(signalId) && sequence >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryDeserializeSignalActionResult(JToken payload, out string signalId, out string actionName, out Vector2 targetPosition, out bool state, out int sequence)
        {
            signalId = null;
            actionName = null;
            targetPosition = Vector2.zero;
            state = false;
            sequence = 0;

            if (payload is not JObject)
            {
                return false;
            }

            try
            {
                signalId = payload.Value<string>("id");
                actionName = payload.Value<string>("action");
                float? x = payload.Value<float?>("x");
                float? y = payload.Value<float?>("y");
                // The type is checked here because reading a string or number as a bool would not
                // reliably fail.
                if (!x.HasValue || !y.HasValue || !IsFinite(x.Value) || !IsFinite(y.Value) || payload["state"]?.Type != JTokenType.Boolean)
                {
                    return false;
                }

                targetPosition = new Vector2(x.Value, y.Value);
                state = payload.Value<bool>("state");
                sequence = payload.Value<int?>("sequence") ?? 0;
                // Accepted only with a positive sequence and one of seven fixed action names; any
                // other name is treated as an invalid payload.
                return !string.IsNullOrWhiteSpace(signalId)
                    && sequence > 0
                    && (actionName == "toggledoor" || actionName == "togglelight" || actionName == "activateturret" || actionName == "moves shuttle"
                        || actionName == "activateshower" || actionName == "activatelandmine" || actionName == "togglestructurelight");
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities; every coordinate and range read from the network
            // goes through this.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool TryDeserializeConsoleStructureSpawn(JToken payload, out string structureId, out Vector2 position, out int seed, out MpStructureDefinition definition)
        {
            structureId = string.Empty;
            position = Vector2.zero;
            seed = 0;
            definition = null;

            if (!TryDeserializeJson(payload, out MpConsoleStructurePayload spawnPayload))
            {
                return false;
            }

            // The attached definition may be null; callers decide what a missing definition means.
            if (spawnPayload is null || spawnPayload.Version != PayloadVersion || spawnPayload.Placement is null)
            {
                return false;
            }

            structureId = spawnPayload.Placement.StructureId;
            position = new Vector2(spawnPayload.Placement.X, spawnPayload.Placement.Y);
            seed = spawnPayload.Placement.Seed;
            definition = spawnPayload.Definition;

            // A blank id or a non-finite coordinate rejects the spawn; the seed is accepted as is.
            return !string.IsNullOrWhiteSpace(structureId) && IsFinite(position.x) && IsFinite(position.y);
        }

        private static JObject SerializeConsoleResult(bool ok, string message)
        {
            return SerializeJson(new MpConsoleResultPayload
            {
                Version = PayloadVersion,
                Ok = ok,
                Message = message ?? string.Empty
            });
        }

        private static bool TryDeserializeConsoleResult(JToken payload, out bool ok, out string message)
        {
            ok = false;
            message = string.Empty;

            if (!TryDeserializeJson(payload, out MpConsoleResultPayload result))
            {
                return false;
            }

            if (result is null || result.Version != PayloadVersion)
            {
                return false;
            }

            ok = result.Ok;
            message = result.Message ?? string.Empty;
            return true;
        }

        private static void TrySendStructureSyncRequest(string activeRequestId, string token)
        {
            // Sends nothing off a remote client, without a request id, or for an empty token.
            if (!IsRemoteClient || activeRequestId is null || string.IsNullOrEmpty(token))
            {
                return;
            }

            try
            {
                bool sent = MultiplayerApi.RequestServer(
                    WorldgenRequestChannel,
                    new JObject { ["worldToken"] = token },
                    response =>
                    {
                        // activeRequestId is captured when sending, so a reply counts only while
                        // it still matches the current worldgen or late-join request; replies to
                        // cancelled or replaced requests are ignored.
                        if (!IsRemoteClient || (requestId != activeRequestId && lateJoinRequestId != activeRequestId))
                        {
                            return;
                        }

                        // Any JSON object counts as seen, including a not-ready reply, because a
                        // host that answers at all owns placement for this layer.
                        structureSyncResponseSeen = response is JObject;
                        if (response is not JObject syncResponse)
                        {
                            return;
                        }

                        // A ready payload takes the same path as the pushed broadcast, including
                        // token and pending checks.
                        if (syncResponse.Value<bool?>("ready") == true)
                        {
                            HandleStructureSyncPayload(syncResponse["payload"]);
                            return;
                        }

                        // Host is still generating: surface its live progress instead of a
                        // frozen "waiting on the host" screen that looks like the client died.
                        if (syncResponse["progress"] is JObject progress)
                        {
                            // Missing fields default to zero, so a progress object without a total
                            // is not shown by TryGetHostGenerationProgress.
                            SetHostGenerationProgress(
                                progress.Value<string>("name"),
                                progress.Value<float?>("done") ?? 0f,
                                progress.Value<int?>("total") ?? 0);
                        }
                    });
                if (!sent)
                {
                    Logger?.LogWarning("More Structures could not send its structure sync request to the host; the netcode bridge rejected the send.");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"More Structures structure sync request failed: {ex.Message}");
            }
        }


        private static void AddDefinitionIdRecursive(string structureId, HashSet<string> ids)
        {
            // The id is added to the set before the lookup, so a cycle such as A nesting B nesting
            // A ends when A comes around again; ids that are not loaded still end up in the set.
            if (string.IsNullOrWhiteSpace(structureId) || ids is null || !ids.Add(structureId))
            {
                return;
            }

            if (!WorldGenerationPatcher.StructureDefinitions.TryGetValue(structureId, out StructureDef def) || def?.TerrainGenAreas is null)
            {
                return;
            }

            for (int i = 0; i < def.TerrainGenAreas.Count; i++)
            {
                TerrainGenAreaDef area = def.TerrainGenAreas[i];
                if (area?.StructureRules is null)
                {
                    continue;
                }

                for (int ruleIndex = 0; ruleIndex < area.StructureRules.Count; ruleIndex++)
                {
                    string nestedStructure = area.StructureRules[ruleIndex]?.StructureName;
                    if (!string.IsNullOrWhiteSpace(nestedStructure))
                    {
                        // Nested names are trimmed so the set and the lookup see the stored
                        // spelling, not one with stray spaces.
                        AddDefinitionIdRecursive(nestedStructure.Trim(), ids);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the batch path, this writes one definition straight into the map, replacing any
        /// entry with that id, and then prepares it.
        /// </summary>
        private static void RegisterStructureDefinition(MpStructureDefinition dto)
        {
            if (dto is null || string.IsNullOrWhiteSpace(dto.Id))
            {
                return;
            }

            // Used by extended live spawns (one structure, not a whole world's worth of definitions).
            StructureDef definition = FromDto(dto);
            WorldGenerationPatcher.StructureDefinitions[dto.Id] = definition;
            hostDefinitionsApplied = true;
            WorldGenerationPatcher.PrepareStructureDefinition(dto.Id, definition);
        }

        /// <summary>
        /// Trims the id and tries it as given, then once more with underscores turned into spaces;
        /// "big_tower" can thus resolve to a stored "big tower".
        /// </summary>
        private static bool TryResolveStructureIdAlias(string requestedId, out string resolvedId)
        {
            resolvedId = null;
            if (string.IsNullOrWhiteSpace(requestedId))
            {
                return false;
            }

            string candidate = requestedId.Trim();
            if (TryFindStructureDefinitionKey(candidate, out resolvedId))
            {
                return true;
            }

            string spacedCandidate = candidate.Replace('_', ' ');
            if (!string.Equals(spacedCandidate, candidate, StringComparison.Ordinal)
                && TryFindStructureDefinitionKey(spacedCandidate, out resolvedId))
            {
                return true;
            }

            return false;
        }

        private static bool TryFindStructureDefinitionKey(string candidate, out string resolvedId)
        {
            resolvedId = null;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            // Tries the dictionary's own comparer first, then a case-insensitive scan that returns
            // the first matching stored key, so callers get the key's exact spelling.
            if (WorldGenerationPatcher.StructureDefinitions.ContainsKey(candidate))
            {
                resolvedId = candidate;
                return true;
            }

            foreach (string key in WorldGenerationPatcher.StructureDefinitions.Keys)
            {
                if (string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    resolvedId = key;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null definition gives a null DTO, which SerializeConsoleStructureSpawn also guards
        /// against.
        /// </summary>
        private static MpStructureDefinition ToDto(string id, StructureDef def)
        {
            if (def is null)
            {
                return null;
            }

            return new MpStructureDefinition
            {
                Id = id,
                Shape = def.Shape,
                BackgroundShape = def.BackgroundShape,
                HiddenForegroundShape = def.HiddenForegroundShape,
                HiddenForegroundShapes = def.HiddenForegroundShapes,
                AvoidOverlap = def.AvoidOverlap,
                Decay = def.Decay,
                EntityMap = CharStringMapToDto(def.EntityMap),
                EffectiveCustomTileMap = CharStringMapToDto(def.EffectiveCustomTileMap),
                ItemAssignmentsByCell = ItemAssignmentsToDto(def.ItemAssignmentsByCell),
                ObjectAssignmentsByCell = IntStringMapToDto(def.ObjectAssignmentsByCell),
                TileAssignmentsByCell = IntStringMapToDto(def.TileAssignmentsByCell),
                ItemCustomPropertiesByCell = IntStringMapMapToDto(def.ItemCustomPropertiesByCell),
                ObjectCustomPropertiesByCell = IntStringMapMapToDto(def.ObjectCustomPropertiesByCell),
                SequentialItems = def.SequentialItems,
                BlockMapOverrides = CharIntMapToDto(def.BlockMapOverrides),
                PrecisePlacements = PrecisePlacementsToDto(def.PrecisePlacements),
                SpawnCounts = def.SpawnCounts,
                LootRulesByMarker = LootRulesToDto(def.LootRulesByMarker),
                LootPools = LootPoolsToDto(def.LootPools),
                WallNotes = WallNotesToDto(def.WallNotes),
                TerrainGenAreas = TerrainAreasToDto(def.TerrainGenAreas)
            };
        }

        private static StructureDef FromDto(MpStructureDefinition dto)
        {
            // Expects a non-null dto; each caller checks for null or a blank id before calling
            // this.
            return new StructureDef
            {
                Shape = dto.Shape,
                BackgroundShape = dto.BackgroundShape,
                HiddenForegroundShape = dto.HiddenForegroundShape,
                HiddenForegroundShapes = dto.HiddenForegroundShapes,
                AvoidOverlap = dto.AvoidOverlap,
                Decay = dto.Decay,
                EntityMap = CharStringMapFromDto(dto.EntityMap),
                EffectiveCustomTileMap = CharStringMapFromDto(dto.EffectiveCustomTileMap),
                ItemAssignmentsByCell = ItemAssignmentsFromDto(dto.ItemAssignmentsByCell),
                ObjectAssignmentsByCell = IntStringMapFromDto(dto.ObjectAssignmentsByCell),
                TileAssignmentsByCell = IntStringMapFromDto(dto.TileAssignmentsByCell),
                ItemCustomPropertiesByCell = IntStringMapMapFromDto(dto.ItemCustomPropertiesByCell),
                ObjectCustomPropertiesByCell = IntStringMapMapFromDto(dto.ObjectCustomPropertiesByCell),
                SequentialItems = dto.SequentialItems,
                BlockMapOverrides = CharIntMapFromDto(dto.BlockMapOverrides),
                PrecisePlacements = PrecisePlacementsFromDto(dto.PrecisePlacements),
                SpawnCounts = dto.SpawnCounts,
                LootRulesByMarker = LootRulesFromDto(dto.LootRulesByMarker),
                LootPools = LootPoolsFromDto(dto.LootPools),
                WallNotes = WallNotesFromDto(dto.WallNotes),
                TerrainGenAreas = TerrainAreasFromDto(dto.TerrainGenAreas)
            };
        }

        private static List<MpCharString> CharStringMapToDto(Dictionary<char, string> source)
        {
            if (source is null)
            {
                return null;
            }

            // Char keys become one-character strings for the wire.
            return source.Select(kvp => new MpCharString { Key = kvp.Key.ToString(), Value = kvp.Value }).ToList();
        }

        private static Dictionary<char, string> CharStringMapFromDto(List<MpCharString> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            Dictionary<char, string> mapped = new Dictionary<char, string>();
            for (int i = 0; i < source.Count; i++)
            {
                MpCharString entry = source[i];
                if (string.IsNullOrEmpty(entry?.Key))
                {
                    continue;
                }
                // Only the first character of each key is used, and a later duplicate overwrites
                // an earlier one; null, empty and all-skipped lists all come back as null.
                mapped[entry.Key[0]] = entry.Value;
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static List<MpCharInt> CharIntMapToDto(Dictionary<char, int> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(kvp => new MpCharInt { Key = kvp.Key.ToString(), Value = kvp.Value }).ToList();
        }

        private static Dictionary<char, int> CharIntMapFromDto(List<MpCharInt> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            Dictionary<char, int> mapped = new Dictionary<char, int>();
            for (int i = 0; i < source.Count; i++)
            {
                MpCharInt entry = source[i];
                if (string.IsNullOrEmpty(entry?.Key))
                {
                    continue;
                }
                // Same key rules as the char-to-string map: first character, last duplicate wins,
                // and nothing usable gives null.
                mapped[entry.Key[0]] = entry.Value;
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static List<MpIntString> IntStringMapToDto(Dictionary<int, string> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(kvp => new MpIntString { Key = kvp.Key, Value = kvp.Value }).ToList();
        }

        private static Dictionary<int, string> IntStringMapFromDto(List<MpIntString> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            Dictionary<int, string> mapped = new Dictionary<int, string>();
            for (int i = 0; i < source.Count; i++)
            {
                MpIntString entry = source[i];
                if (entry is null)
                {
                    continue;
                }
                // Null entries are skipped; with duplicate keys the last one wins.
                mapped[entry.Key] = entry.Value;
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static List<MpIntStringMap> IntStringMapMapToDto(Dictionary<int, Dictionary<string, string>> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(kvp => new MpIntStringMap
            {
                Key = kvp.Key,
                Values = StringMapToDto(kvp.Value)
            }).ToList();
        }

        private static Dictionary<int, Dictionary<string, string>> IntStringMapMapFromDto(List<MpIntStringMap> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            Dictionary<int, Dictionary<string, string>> mapped = new Dictionary<int, Dictionary<string, string>>();
            for (int i = 0; i < source.Count; i++)
            {
                MpIntStringMap entry = source[i];
                // An entry whose inner map is missing or empty is dropped entirely instead of
                // being kept as an empty map.
                Dictionary<string, string> values = StringMapFromDto(entry?.Values);
                if (entry is null || values is null)
                {
                    continue;
                }
                mapped[entry.Key] = values;
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static List<MpStringPair> StringMapToDto(Dictionary<string, string> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(kvp => new MpStringPair { Key = kvp.Key, Value = kvp.Value }).ToList();
        }

        private static Dictionary<string, string> StringMapFromDto(List<MpStringPair> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            // Property names are matched case-insensitively on the receiving side, and blank names
            // are skipped.
            Dictionary<string, string> mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < source.Count; i++)
            {
                MpStringPair entry = source[i];
                if (string.IsNullOrWhiteSpace(entry?.Key))
                {
                    continue;
                }
                mapped[entry.Key] = entry.Value;
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static List<MpIntItemAssignment> ItemAssignmentsToDto(Dictionary<int, ItemAssignmentDef> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(kvp => new MpIntItemAssignment { Key = kvp.Key, Value = ItemAssignmentToDto(kvp.Value) }).ToList();
        }

        private static Dictionary<int, ItemAssignmentDef> ItemAssignmentsFromDto(List<MpIntItemAssignment> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            Dictionary<int, ItemAssignmentDef> mapped = new Dictionary<int, ItemAssignmentDef>();
            for (int i = 0; i < source.Count; i++)
            {
                MpIntItemAssignment entry = source[i];
                ItemAssignmentDef def = ItemAssignmentFromDto(entry?.Value);
                // An assignment that fails to convert drops its cell instead of leaving a null
                // value in the map.
                if (entry is null || def is null)
                {
                    continue;
                }
                mapped[entry.Key] = def;
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static MpItemAssignment ItemAssignmentToDto(ItemAssignmentDef source)
        {
            if (source is null)
            {
                return null;
            }

            return new MpItemAssignment
            {
                Mode = source.Mode,
                Entries = source.Entries?.Select(entry => new MpItemAssignmentEntry
                {
                    Value = entry.Value,
                    Percent = entry.Percent,
                    ConditionPercent = entry.ConditionPercent
                }).ToList(),
                MaxDrops = source.MaxDrops,
                RollIndependent = source.RollIndependent
            };
        }

        private static ItemAssignmentDef ItemAssignmentFromDto(MpItemAssignment source)
        {
            if (source is null)
            {
                return null;
            }

            return new ItemAssignmentDef
            {
                Mode = source.Mode,
                Entries = source.Entries?.Select(entry => new ItemAssignmentEntryDef
                {
                    Value = entry.Value,
                    Percent = entry.Percent,
                    ConditionPercent = entry.ConditionPercent
                }).ToList() ?? new List<ItemAssignmentEntryDef>(),
                MaxDrops = source.MaxDrops,
                RollIndependent = source.RollIndependent
            };
        }

        private static List<MpPrecisePlacement> PrecisePlacementsToDto(List<EntityPrecisePos> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(pos => new MpPrecisePlacement
            {
                GridX = pos.GridX,
                GridY = pos.GridY,
                OffsetX = pos.OffsetX,
                OffsetY = pos.OffsetY,
                Rotation = pos.Rotation,
                FlipX = pos.FlipX,
                FlipY = pos.FlipY,
                Scale = pos.Scale
            }).ToList();
        }

        private static List<EntityPrecisePos> PrecisePlacementsFromDto(List<MpPrecisePlacement> source)
        {
            // Kept null, not empty, when absent, unlike the terrain lists below.
            if (source is null)
            {
                return null;
            }

            return source.Select(pos => new EntityPrecisePos
            {
                GridX = pos.GridX,
                GridY = pos.GridY,
                OffsetX = pos.OffsetX,
                OffsetY = pos.OffsetY,
                Rotation = pos.Rotation,
                FlipX = pos.FlipX,
                FlipY = pos.FlipY,
                Scale = pos.Scale
            }).ToList();
        }

        private static List<MpCharLootRule> LootRulesToDto(Dictionary<char, LootRuleDef> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(kvp => new MpCharLootRule { Key = kvp.Key.ToString(), Value = LootRuleToDto(kvp.Value) }).ToList();
        }

        private static Dictionary<char, LootRuleDef> LootRulesFromDto(List<MpCharLootRule> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            Dictionary<char, LootRuleDef> mapped = new Dictionary<char, LootRuleDef>();
            for (int i = 0; i < source.Count; i++)
            {
                MpCharLootRule entry = source[i];
                LootRuleDef rule = LootRuleFromDto(entry?.Value);
                if (string.IsNullOrEmpty(entry?.Key) || rule is null)
                {
                    continue;
                }
                // The map key comes from the entry key, while the rule's own Marker comes from its
                // Marker field, which becomes '\0' when empty.
                mapped[entry.Key[0]] = rule;
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static MpLootRule LootRuleToDto(LootRuleDef source)
        {
            if (source is null)
            {
                return null;
            }

            return new MpLootRule
            {
                Marker = source.Marker.ToString(),
                Chance = source.Chance,
                PoolID = source.PoolID,
                Min = source.Min,
                Max = source.Max
            };
        }

        private static LootRuleDef LootRuleFromDto(MpLootRule source)
        {
            if (source is null)
            {
                return null;
            }

            return new LootRuleDef
            {
                Marker = string.IsNullOrEmpty(source.Marker) ? '\0' : source.Marker[0],
                Chance = source.Chance,
                PoolID = source.PoolID,
                Min = source.Min,
                Max = source.Max
            };
        }

        private static List<MpLootPool> LootPoolsToDto(Dictionary<string, List<LootPoolEntryDef>> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(kvp => new MpLootPool
            {
                Key = kvp.Key,
                Entries = kvp.Value?.Select(entry => new MpLootPoolEntry
                {
                    ItemID = entry.ItemID,
                    Weight = entry.Weight
                }).ToList()
            }).ToList();
        }

        private static Dictionary<string, List<LootPoolEntryDef>> LootPoolsFromDto(List<MpLootPool> source)
        {
            if (source is null || source.Count == 0)
            {
                return null;
            }

            // Pool ids compare case-insensitively; blank ids are skipped, and a pool without
            // entries becomes an empty list.
            Dictionary<string, List<LootPoolEntryDef>> mapped = new Dictionary<string, List<LootPoolEntryDef>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < source.Count; i++)
            {
                MpLootPool entry = source[i];
                if (string.IsNullOrWhiteSpace(entry?.Key))
                {
                    continue;
                }
                mapped[entry.Key] = entry.Entries?.Select(poolEntry => new LootPoolEntryDef
                {
                    ItemID = poolEntry.ItemID,
                    Weight = poolEntry.Weight
                }).ToList() ?? new List<LootPoolEntryDef>();
            }

            return mapped.Count > 0 ? mapped : null;
        }

        private static List<MpWallNote> WallNotesToDto(List<WallNoteDef> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(note => new MpWallNote
            {
                X = note.X,
                Y = note.Y,
                OffsetX = note.OffsetX,
                OffsetY = note.OffsetY,
                Text = note.Text,
                Font = note.Font,
                Size = note.Size,
                Color = note.Color,
                LayerID = note.LayerID
            }).ToList();
        }

        private static List<WallNoteDef> WallNotesFromDto(List<MpWallNote> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(note => new WallNoteDef
            {
                X = note.X,
                Y = note.Y,
                OffsetX = note.OffsetX,
                OffsetY = note.OffsetY,
                Text = note.Text,
                Font = note.Font,
                Size = note.Size,
                Color = note.Color,
                LayerID = note.LayerID
            }).ToList();
        }

        private static List<MpTerrainArea> TerrainAreasToDto(List<TerrainGenAreaDef> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(area => new MpTerrainArea
            {
                Id = area.Id,
                Name = area.Name,
                Enabled = area.Enabled,
                Scope = area.Scope,
                MaskIndices = area.MaskIndices,
                Bounds = area.Bounds is null ? null : new MpTerrainBounds
                {
                    MinX = area.Bounds.MinX,
                    MinY = area.Bounds.MinY,
                    MaxX = area.Bounds.MaxX,
                    MaxY = area.Bounds.MaxY
                },
                TileRules = area.TileRules?.Select(TileRuleToDto).ToList(),
                MarkerRules = area.MarkerRules?.Select(MarkerRuleToDto).ToList(),
                StructureRules = area.StructureRules?.Select(StructureRuleToDto).ToList()
            }).ToList();
        }

        private static List<TerrainGenAreaDef> TerrainAreasFromDto(List<MpTerrainArea> source)
        {
            if (source is null)
            {
                return null;
            }

            return source.Select(area => new TerrainGenAreaDef
            {
                Id = area.Id,
                Name = area.Name,
                Enabled = area.Enabled,
                Scope = string.Equals(area.Scope, "world", StringComparison.OrdinalIgnoreCase) ? "world" : "mask",
                MaskIndices = area.MaskIndices ?? new List<int>(),
                Bounds = area.Bounds is null ? null : new TerrainGenMaskBoundsDef
                {
                    MinX = area.Bounds.MinX,
                    MinY = area.Bounds.MinY,
                    MaxX = area.Bounds.MaxX,
                    MaxY = area.Bounds.MaxY
                },
                TileRules = area.TileRules?.Select(TileRuleFromDto).ToList() ?? new List<TerrainGenTileRuleDef>(),
                MarkerRules = area.MarkerRules?.Select(MarkerRuleFromDto).ToList() ?? new List<TerrainGenMarkerRuleDef>(),
                StructureRules = area.StructureRules?.Select(StructureRuleFromDto).ToList() ?? new List<TerrainGenStructureRuleDef>()
            }).ToList();
        }

        private static MpTerrainTileRule TileRuleToDto(TerrainGenTileRuleDef rule)
        {
            return rule is null ? null : CopyNoise(rule, new MpTerrainTileRule
            {
                Id = rule.Id,
                Name = rule.Name,
                Enabled = rule.Enabled,
                TileChar = rule.TileChar
            });
        }

        private static TerrainGenTileRuleDef TileRuleFromDto(MpTerrainTileRule rule)
        {
            return rule is null ? null : CopyNoise(rule, new TerrainGenTileRuleDef
            {
                Id = rule.Id,
                Name = rule.Name,
                Enabled = rule.Enabled,
                TileChar = rule.TileChar
            });
        }

        private static MpTerrainMarkerRule MarkerRuleToDto(TerrainGenMarkerRuleDef rule)
        {
            return rule is null ? null : CopyNoise(rule, new MpTerrainMarkerRule
            {
                Id = rule.Id,
                Name = rule.Name,
                Enabled = rule.Enabled,
                Kind = rule.Kind,
                IdList = rule.IdList,
                PlacementMode = rule.PlacementMode,
                SideDirection = rule.SideDirection,
                Density = rule.Density,
                AttemptCount = rule.AttemptCount,
                MinSpacing = rule.MinSpacing,
                Offset = rule.Offset,
                ClearRadius = rule.ClearRadius
            });
        }

        private static TerrainGenMarkerRuleDef MarkerRuleFromDto(MpTerrainMarkerRule rule)
        {
            return rule is null ? null : CopyNoise(rule, new TerrainGenMarkerRuleDef
            {
                Id = rule.Id,
                Name = rule.Name,
                Enabled = rule.Enabled,
                Kind = rule.Kind,
                IdList = rule.IdList,
                PlacementMode = rule.PlacementMode,
                SideDirection = rule.SideDirection,
                Density = rule.Density,
                AttemptCount = rule.AttemptCount,
                MinSpacing = rule.MinSpacing,
                Offset = rule.Offset,
                ClearRadius = rule.ClearRadius
            });
        }

        private static MpTerrainStructureRule StructureRuleToDto(TerrainGenStructureRuleDef rule)
        {
            return rule is null ? null : CopyNoise(rule, new MpTerrainStructureRule
            {
                Id = rule.Id,
                Name = rule.Name,
                Enabled = rule.Enabled,
                StructureName = rule.StructureName,
                Density = rule.Density,
                AttemptCount = rule.AttemptCount,
                MinSpacing = rule.MinSpacing
            });
        }

        private static TerrainGenStructureRuleDef StructureRuleFromDto(MpTerrainStructureRule rule)
        {
            return rule is null ? null : CopyNoise(rule, new TerrainGenStructureRuleDef
            {
                Id = rule.Id,
                Name = rule.Name,
                Enabled = rule.Enabled,
                StructureName = rule.StructureName,
                Density = rule.Density,
                AttemptCount = rule.AttemptCount,
                MinSpacing = rule.MinSpacing
            });
        }

        /// <summary>
        /// Copies the shared noise settings from a definition rule into a DTO; the overload below
        /// copies the other way, and the generic constraints choose the direction.
        /// </summary>
        private static T CopyNoise<T>(TerrainGenNoiseSettingsDef source, T target) where T : MpTerrainNoise
        {
            target.NoiseType = source.NoiseType;
            target.Frequency = source.Frequency;
            target.Octaves = source.Octaves;
            target.Lacunarity = source.Lacunarity;
            target.Gain = source.Gain;
            target.Threshold = source.Threshold;
            target.BandWidth = source.BandWidth;
            target.Invert = source.Invert;
            target.StripeDirection = source.StripeDirection;
            return target;
        }

        private static T CopyNoise<T>(MpTerrainNoise source, T target) where T : TerrainGenNoiseSettingsDef
        {
            target.NoiseType = source.NoiseType;
            target.Frequency = source.Frequency;
            target.Octaves = source.Octaves;
            target.Lacunarity = source.Lacunarity;
            target.Gain = source.Gain;
            target.Threshold = source.Threshold;
            target.BandWidth = source.BandWidth;
            target.Invert = source.Invert;
            target.StripeDirection = source.StripeDirection;
            return target;
        }

        private static JObject SerializeJson<T>(T value)
        {
            // The DTO classes are marked DataContract, so Json.NET writes only the DataMember
            // fields.
            return JObject.FromObject(value);
        }

        private static bool TryDeserializeJson<T>(JToken json, out T value) where T : class
        {
            value = null;
            // Anything but a JSON object is rejected before conversion; JSON and argument errors
            // become false, and any other exception reaches the caller.
            if (json is not JObject)
            {
                return false;
            }

            try
            {
                value = json.ToObject<T>();
                return value is not null;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static void RegisterCoreChannels()
        {
            // channelsRegistered is set only after every registration succeeds, so a registration
            // that fails partway leaves the flag false.
            if (channelsRegistered)
            {
                return;
            }

            try
            {
                MultiplayerApi.RegisterClientHandler(WorldgenResponseChannel, HandleStructureSyncPayload);
                MultiplayerApi.RegisterServerHandler(WorldgenRequestChannel, BuildWorldgenResponse);
                MultiplayerApi.RegisterClientHandler(ConsoleSpawnChannel, HandleConsoleStructureRelayPayload);
                MultiplayerApi.RegisterServerHandler(ConsoleSpawnChannel, HandleConsoleStructureToServerPayload);
                MultiplayerApi.RegisterClientHandler(SignalEmitChannel, HandleSignalRelayPayload);
                // The signal and use handlers return null because the client expects no reply on
                // these channels.
                MultiplayerApi.RegisterServerHandler(SignalEmitChannel, (JToken p) =>
                {
                    HandleSignalToServerPayload(p);
                    return null;
                });
                MultiplayerApi.RegisterClientHandler(SignalActionChannel, HandleSignalActionRelayPayload);
                MultiplayerApi.RegisterServerHandler(SignalUseChannel, (JToken p) =>
                {
                    HandleSignalUseToServerPayload(p);
                    return null;
                });
                channelsRegistered = true;
            }
            catch (Exception ex)
            {
                Logger?.LogError($"More Structures could not register its multiplayer channels; structure sync will stay unavailable: {ex}");
            }
        }

        private static JObject BuildWorldgenResponse(JToken request)
        {
            // A missing, blank or non-object request, or a call off a live host, gets a plain
            // not-ready reply.
            string token = (request as JObject)?.Value<string>("worldToken");
            if (!IsNetworkRunning || !IsHostOrServer || string.IsNullOrWhiteSpace(token))
            {
                return new JObject { ["ready"] = false };
            }

            // Ready only when the cached token equals the requested one; with "3:1250" cached, a
            // request for "3:1250" gets the payload and one for "4:0" gets progress at most.
            bool ready = generatedPayload is not null && string.Equals(generatedToken, token, StringComparison.Ordinal);
            JObject response = new JObject
            {
                ["ready"] = ready,
                ["payload"] = ready ? generatedPayload.DeepClone() : null
            };

            if (!ready && TryGetHostGenerationProgress(out string name, out float done, out int total))
            {
                response["progress"] = new JObject
                {
                    ["name"] = name,
                    ["done"] = (double)done,
                    ["total"] = total
                };
            }

            return response;
        }

        private static int StableHash(string text)
        {
            // Depends only on the characters, so host and clients compute the same value for the
            // same text; "A" gives 17 × 31 + 65 = 592, and null or empty gives 17.
            int hash = 17;
            string value = text ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                hash = hash * 31 + value[i];
            }

            return hash;
        }

        /// <summary>
        /// Payload DTOs below use DataContract and DataMember so that only the listed fields are
        /// written, and their names are the JSON property names both peers must agree on.
        /// </summary>
        [DataContract]
        private sealed class MpStructureSyncPayload
        {
            /// <summary>
            /// Checked against PayloadVersion by TryDeserializeStructureSync; the token has to
            /// match the layer the client requested.
            /// </summary>
            [DataMember] public int Version;
            [DataMember] public string WorldToken;
            [DataMember] public List<MpPlacement> Placements;
            [DataMember] public List<MpStructureDefinition> Definitions;
        }

        [DataContract]
        private sealed class MpConsoleStructurePayload
        {
            [DataMember] public int Version;
            /// <summary>
            /// Definition is optional; without it, the host can spawn only structures it already
            /// has loaded.
            /// </summary>
            [DataMember] public MpPlacement Placement;
            [DataMember] public MpStructureDefinition Definition;
        }

        [DataContract]
        private sealed class MpConsoleResultPayload
        {
            [DataMember] public int Version;
            [DataMember] public bool Ok;
            [DataMember] public string Message;
        }

        [DataContract]
        private sealed class MpPlacement
        {
            [DataMember] public string StructureId;
            [DataMember] public float X;
            [DataMember] public float Y;
            [DataMember] public int Seed;
        }

        [DataContract]
        private sealed class MpStructureDefinition
        {
            [DataMember] public string Id;
            [DataMember] public string[] Shape;
            [DataMember] public string[] BackgroundShape;
            [DataMember] public string[] HiddenForegroundShape;
            /// <summary>
            /// Each string array holds one shape's rows, carried as-is between peers.
            /// </summary>
            [DataMember] public List<string[]> HiddenForegroundShapes;
            [DataMember] public bool AvoidOverlap;
            [DataMember] public float Decay;
            [DataMember] public List<MpCharString> EntityMap;
            [DataMember] public List<MpCharString> EffectiveCustomTileMap;
            [DataMember] public List<MpIntItemAssignment> ItemAssignmentsByCell;
            [DataMember] public List<MpIntString> ObjectAssignmentsByCell;
            [DataMember] public List<MpIntString> TileAssignmentsByCell;
            [DataMember] public List<MpIntStringMap> ItemCustomPropertiesByCell;
            [DataMember] public List<MpIntStringMap> ObjectCustomPropertiesByCell;
            [DataMember] public string SequentialItems;
            [DataMember] public List<MpCharInt> BlockMapOverrides;
            [DataMember] public List<MpPrecisePlacement> PrecisePlacements;
            [DataMember] public int[] SpawnCounts;
            [DataMember] public List<MpCharLootRule> LootRulesByMarker;
            [DataMember] public List<MpLootPool> LootPools;
            [DataMember] public List<MpWallNote> WallNotes;
            [DataMember] public List<MpTerrainArea> TerrainGenAreas;
        }

        [DataContract]
        private sealed class MpCharString
        {
            /// <summary>
            /// JSON map keys are strings, so char-keyed maps travel as lists of pairs whose key is
            /// a one-character string.
            /// </summary>
            [DataMember] public string Key;
            [DataMember] public string Value;
        }

        [DataContract]
        private sealed class MpCharInt
        {
            [DataMember] public string Key;
            [DataMember] public int Value;
        }

        [DataContract]
        private sealed class MpIntString
        {
            [DataMember] public int Key;
            [DataMember] public string Value;
        }

        [DataContract]
        private sealed class MpStringPair
        {
            [DataMember] public string Key;
            [DataMember] public string Value;
        }

        [DataContract]
        private sealed class MpIntStringMap
        {
            [DataMember] public int Key;
            [DataMember] public List<MpStringPair> Values;
        }

        [DataContract]
        private sealed class MpIntItemAssignment
        {
            [DataMember] public int Key;
            [DataMember] public MpItemAssignment Value;
        }

        [DataContract]
        private sealed class MpItemAssignment
        {
            [DataMember] public string Mode;
            [DataMember] public List<MpItemAssignmentEntry> Entries;
            [DataMember] public int MaxDrops;
            [DataMember] public bool RollIndependent;
        }

        [DataContract]
        private sealed class MpItemAssignmentEntry
        {
            [DataMember] public string Value;
            [DataMember] public float Percent;
            [DataMember] public float ConditionPercent;
        }

        [DataContract]
        private sealed class MpPrecisePlacement
        {
            [DataMember] public int GridX;
            [DataMember] public int GridY;
            [DataMember] public float OffsetX;
            [DataMember] public float OffsetY;
            [DataMember] public float Rotation;
            [DataMember] public bool FlipX;
            [DataMember] public bool FlipY;
            [DataMember] public float Scale;
        }

        [DataContract]
        private sealed class MpCharLootRule
        {
            [DataMember] public string Key;
            [DataMember] public MpLootRule Value;
        }

        [DataContract]
        private sealed class MpLootRule
        {
            [DataMember] public string Marker;
            [DataMember] public float Chance;
            [DataMember] public string PoolID;
            [DataMember] public int Min;
            [DataMember] public int Max;
        }

        [DataContract]
        private sealed class MpLootPool
        {
            [DataMember] public string Key;
            [DataMember] public List<MpLootPoolEntry> Entries;
        }

        [DataContract]
        private sealed class MpLootPoolEntry
        {
            [DataMember] public string ItemID;
            [DataMember] public int Weight;
        }

        [DataContract]
        private sealed class MpWallNote
        {
            [DataMember] public int X;
            [DataMember] public int Y;
            [DataMember] public float OffsetX;
            [DataMember] public float OffsetY;
            [DataMember] public string Text;
            [DataMember] public string Font;
            [DataMember] public int Size;
            [DataMember] public string Color;
            [DataMember] public string LayerID;
        }

        [DataContract]
        private sealed class MpTerrainBounds
        {
            [DataMember] public int MinX;
            [DataMember] public int MinY;
            [DataMember] public int MaxX;
            [DataMember] public int MaxY;
        }

        /// <summary>
        /// Not sealed because the three terrain rule DTOs inherit these noise fields, which lets
        /// the two CopyNoise overloads handle them.
        /// </summary>
        [DataContract]
        private class MpTerrainNoise
        {
            [DataMember] public string NoiseType;
            [DataMember] public float Frequency;
            [DataMember] public int Octaves;
            [DataMember] public float Lacunarity;
            [DataMember] public float Gain;
            [DataMember] public float Threshold;
            [DataMember] public float BandWidth;
            [DataMember] public bool Invert;
            [DataMember] public string StripeDirection;
        }

        [DataContract]
        private sealed class MpTerrainTileRule : MpTerrainNoise
        {
            [DataMember] public string Id;
            [DataMember] public string Name;
            [DataMember] public bool Enabled;
            [DataMember] public string TileChar;
        }

        [DataContract]
        private sealed class MpTerrainMarkerRule : MpTerrainNoise
        {
            [DataMember] public string Id;
            [DataMember] public string Name;
            [DataMember] public bool Enabled;
            [DataMember] public string Kind;
            [DataMember] public string IdList;
            [DataMember] public string PlacementMode;
            [DataMember] public string SideDirection;
            [DataMember] public float Density;
            [DataMember] public int AttemptCount;
            [DataMember] public int MinSpacing;
            [DataMember] public int Offset;
            [DataMember] public int ClearRadius;
        }

        [DataContract]
        private sealed class MpTerrainStructureRule : MpTerrainNoise
        {
            [DataMember] public string Id;
            [DataMember] public string Name;
            [DataMember] public bool Enabled;
            [DataMember] public string StructureName;
            [DataMember] public float Density;
            [DataMember] public int AttemptCount;
            [DataMember] public int MinSpacing;
        }

        [DataContract]
        private sealed class MpTerrainArea
        {
            [DataMember] public string Id;
            [DataMember] public string Name;
            [DataMember] public bool Enabled;
            [DataMember] public string Scope;
            [DataMember] public List<int> MaskIndices;
            [DataMember] public MpTerrainBounds Bounds;
            [DataMember] public List<MpTerrainTileRule> TileRules;
            [DataMember] public List<MpTerrainMarkerRule> MarkerRules;
            [DataMember] public List<MpTerrainStructureRule> StructureRules;
        }

        /// <summary>
        /// Internal placement record used outside this class; it is converted to MpPlacement for
        /// the wire and is not serialized directly.
        /// </summary>
        internal sealed class StructurePlacementSync
        {
            public string StructureId;
            public Vector2 Position;
            public int Seed;
        }
    }
}
