/*
 * Routes named signals between structure nodes in the scene and carries out the actions those
 * nodes are bound to. TryAttachNode turns a structure's custom properties into a
 * StructureSignalNode config, and RegisterListener files nodes under a normalized id. The Emit
 * methods build a StructureSignalContext and pass it through DispatchWithActionResults into
 * Dispatch, which calls ReceiveSignal on each active listener within the source's range. Bound
 * actions such as doors, lights, shuttles, showers, turrets and landmines run through
 * ExecuteBoundAction; on a server or host each outcome is recorded into a list handed to the
 * relay. ApplyNetworkActionResult takes such an outcome, finds the target by position and sets the
 * same state. Static fields hold the listener registry, door visual snapshots, a pipe cache and
 * the result list of the dispatch in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Custom_Structures
{
    /// <summary>
    /// All fields are static, so every emitter and listener in the scene shares one registry, one
    /// dispatch depth and one current result list.
    /// </summary>
    internal static class StructureSignalRuntime
    {
        /// <summary>
        /// Property keys that TryReadSourceRange reads from a source node: the two size keys give a
        /// rectangular range, and the button key gives a square one and takes precedence.
        /// </summary>
        private const string StructureRangeWidthKey = "__structureWidth";
        private const string StructureRangeHeightKey = "__structureHeight";
        private const string ButtonRangeKey = "range (tiles)";

        /// <summary>
        /// Listener sets keyed by normalized signal id, with a comparer that ignores case; an id's
        /// entry is removed once its set empties, so a present key always holds at least one node.
        /// </summary>
        private static readonly Dictionary<string, HashSet<StructureSignalNode>> ListenersById =
            new Dictionary<string, HashSet<StructureSignalNode>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Snapshot of a door's sprite and collider state, taken the first time this class opens it
        /// and keyed by Unity instance id, so that closing can put back the original look.
        /// </summary>
        private static readonly Dictionary<int, DoorVisualState> DoorVisualStateByInstanceId = new Dictionary<int, DoorVisualState>();
        /// <summary>
        /// Instance ids of doors this class has opened; IsDoorCurrentlyOpen checks this set before
        /// looking at any visual marker.
        /// </summary>
        private static readonly HashSet<int> DoorOpenByInstanceId = new HashSet<int>();
        /// <summary>
        /// Transforms of every object whose id is pipeoutside. The list is rebuilt at most once
        /// every PipeCacheRefreshInterval seconds of game time unless a refresh is forced.
        /// </summary>
        private static readonly List<Transform> PipeOutsideTransforms = new List<Transform>();
        private const float PipeCacheRefreshInterval = 20f;
        private static float nextPipeCacheRefreshAt;

        /// <summary>
        /// Optional; every use goes through the null-conditional operator, so warnings raised
        /// before SetLogger is called are simply dropped.
        /// </summary>
        private static ManualLogSource logger;
        /// <summary>
        /// Nesting count of Dispatch calls. A listener that emits while receiving re-enters
        /// Dispatch, and beyond 24 levels further dispatches return 0 matches.
        /// </summary>
        private static int dispatchDepth;
        /// <summary>
        /// The list RecordActionResult appends to. It is set only for the span of a
        /// DispatchWithActionResults call that was given a list; null means results are not
        /// collected.
        /// </summary>
        private static List<SignalActionResult> currentActionResults;
        private static string currentActionSignalId;

        /// <summary>
        /// Original visuals of one door: the first SpriteRenderer's color and sorting order, plus
        /// the enabled flag of each collider-like component in the order GetColliderLikeComponents
        /// returns them.
        /// </summary>
        private sealed class DoorVisualState
        {
            public bool HasSprite;
            public Color SpriteColor;
            public int SortingOrder;
            public readonly List<bool> ColliderEnabledStates = new List<bool>();
        }

        /// <summary>
        /// One recorded outcome of a bound action: the signal that caused it, the lowercase action
        /// name, the position used to find the target again, and the new state (open, on or offset,
        /// or true for one-shot actions).
        /// </summary>
        internal sealed class SignalActionResult
        {
            public string SignalId;
            public string ActionName;
            public Vector2 TargetPosition;
            public bool State;
        }

        public static void SetLogger(ManualLogSource source)
        {
            logger = source;
        }

        /// <summary>
        /// Returns false and attaches nothing when the target or properties are missing or when
        /// TryBuildConfig rejects them. An existing StructureSignalNode is reused and reconfigured
        /// rather than duplicated.
        /// </summary>
        public static bool TryAttachNode(GameObject target, Dictionary<string, string> customProperties, string objectId = null)
        {
            if (target == null || customProperties == null || customProperties.Count == 0)
            {
                return false;
            }

            StructureSignalConfig config;
            if (!TryBuildConfig(customProperties, target, out config, objectId))
            {
                return false;
            }

            StructureSignalNode node = target.GetComponent<StructureSignalNode>();
            if (node == null)
            {
                node = target.AddComponent<StructureSignalNode>();
            }
            node.ApplyConfig(config);

            // ActionName is compared exactly here; InferDefaultActionForTarget returns this
            // lowercase string for shuttle elevators and shuttle doors.
            if (config.ActionName == "moves shuttle")
            {
                string speedRaw = GetFirst(customProperties, "speed");
                string offsetXRaw = GetFirst(customProperties, "offsetX");
                string offsetYRaw = GetFirst(customProperties, "offsetY");
                int speed;
                float offsetX;
                float offsetY;
                // Blank values fall back to speed 10 and offsets 0. For example, a speed of "0" or
                // "-3", or an offsetX of "NaN", logs a warning and returns false, while the node
                // configured above stays on the object.
                if (!int.TryParse(string.IsNullOrWhiteSpace(speedRaw) ? "10" : speedRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out speed) ||
                    speed <= 0 ||
                    !float.TryParse(string.IsNullOrWhiteSpace(offsetXRaw) ? "0" : offsetXRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out offsetX) ||
                    !float.TryParse(string.IsNullOrWhiteSpace(offsetYRaw) ? "0" : offsetYRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out offsetY) ||
                    float.IsNaN(offsetX) || float.IsInfinity(offsetX) ||
                    float.IsNaN(offsetY) || float.IsInfinity(offsetY))
                {
                    logger?.LogWarning($"Invalid shuttle movement properties for ID '{config.Id}': speed must be a positive integer and offsets must be finite numbers.");
                    return false;
                }

                // Origin is captured only when the component is first added, so attaching again to
                // an object that has already moved keeps the first position as its home.
                ShuttleMovement shuttle = target.GetComponent<ShuttleMovement>();
                if (shuttle == null)
                {
                    shuttle = target.AddComponent<ShuttleMovement>();
                    shuttle.Origin = target.transform.position;
                }
                shuttle.Speed = speed;
                shuttle.Offset = new Vector2(offsetX, offsetY);
                // retrigger defaults to false; ReadBool accepts 1/true/yes/on and 0/false/no/off
                // in any case.
                shuttle.Retrigger = ReadBool(customProperties, false, "retrigger");
            }

            return true;
        }

        /// <summary>
        /// Ids are normalized the same way emitted ids are, so " Door " and "door" land in one set;
        /// a node added twice is stored once.
        /// </summary>
        public static void RegisterListener(StructureSignalNode node, string id)
        {
            if (node == null || string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            string normalized = NormalizeSignalId(id);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            HashSet<StructureSignalNode> set;
            if (!ListenersById.TryGetValue(normalized, out set))
            {
                set = new HashSet<StructureSignalNode>();
                ListenersById[normalized] = set;
            }

            set.Add(node);
        }

        /// <summary>
        /// The inverse of RegisterListener; unknown ids and nodes that are not in the set are
        /// ignored.
        /// </summary>
        public static void UnregisterListener(StructureSignalNode node, string id)
        {
            if (node == null || string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            string normalized = NormalizeSignalId(id);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            HashSet<StructureSignalNode> set;
            if (!ListenersById.TryGetValue(normalized, out set))
            {
                return;
            }

            set.Remove(node);
            // Dropping an empty set keeps ListenersById from holding ids that nobody listens to.
            if (set.Count == 0)
            {
                ListenersById.Remove(normalized);
            }
        }

        /// <summary>
        /// Emits with no source position, so the range check lets every active listener through.
        /// Returns the number of listeners reached, or 0 when the id is blank or
        /// TryHandleRemoteSignal takes the signal.
        /// </summary>
        public static int EmitManual(string signalId)
        {
            string normalized = NormalizeSignalId(signalId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return 0;
            }

            // When this returns true, the signal is not dispatched locally at all.
            if (MoreStructuresMpCompat.TryHandleRemoteSignal(normalized, null, null, null))
            {
                return 0;
            }

            StructureSignalContext context = new StructureSignalContext
            {
                SourceNode = null,
                SourceObject = null,
                SourcePosition = null,
                SignalId = normalized
            };

            // Results are collected only while a network session runs as server or host; with a
            // null list, RecordActionResult records nothing.
            List<SignalActionResult> collectedResults = MoreStructuresMpCompat.IsNetworkRunning && (MoreStructuresMpCompat.IsServer || MoreStructuresMpCompat.IsHost)
                ? new List<SignalActionResult>()
                : null;
            int matched = DispatchWithActionResults(normalized, context, collectedResults);
            // Relaying comes after the local dispatch, so the collected result list is complete
            // when it is passed on.
            MoreStructuresMpCompat.RelaySignalToClients(normalized, null, null, null);
            MoreStructuresMpCompat.RelaySignalActionResultsToClients(collectedResults);
            return matched;
        }

        public static void EmitSignal(string signalId, StructureSignalNode sourceNode)
        {
            // A blank id emits nothing.
            string normalized = NormalizeSignalId(signalId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            // Pod-button sources limit their reach by range, and their signal itself is not
            // relayed below; only their action results are.
            bool useStructureRange = ShouldUseStructureRange(sourceNode != null ? sourceNode.gameObject : null);

            Vector2? sourcePosition = null;
            float? sourceRangeX = null;
            float? sourceRangeY = null;
            // Network description of the source: a position whenever a node exists, and a range
            // only for pod-button sources with a readable range.
            if (TryDescribeSignalSourceForNetwork(sourceNode, out Vector2 sourcePositionValue, out float? sourceRangeXValue, out float? sourceRangeYValue))
            {
                sourcePosition = sourcePositionValue;
                sourceRangeX = sourceRangeXValue;
                sourceRangeY = sourceRangeYValue;
            }

            if (MoreStructuresMpCompat.TryHandleRemoteSignal(normalized, sourcePosition, sourceRangeX, sourceRangeY))
            {
                return;
            }

            StructureSignalContext context = new StructureSignalContext
            {
                SourceNode = sourceNode,
                SourceObject = sourceNode != null ? sourceNode.gameObject : null,
                SourcePosition = sourceNode != null ? (Vector2?)sourceNode.transform.position : null,
                SignalId = normalized
            };

            List<SignalActionResult> collectedResults = MoreStructuresMpCompat.IsNetworkRunning && (MoreStructuresMpCompat.IsServer || MoreStructuresMpCompat.IsHost)
                ? new List<SignalActionResult>()
                : null;
            DispatchWithActionResults(normalized, context, collectedResults);
            // Signals from range-limited sources are not relayed, so clients receive only the
            // action results relayed on the next call.
            if (!useStructureRange)
            {
                MoreStructuresMpCompat.RelaySignalToClients(normalized, sourcePosition, sourceRangeX, sourceRangeY);
            }
            MoreStructuresMpCompat.RelaySignalActionResultsToClients(collectedResults);
        }

        /// <summary>
        /// Emits for a trigger placement with an explicit rectangular range around sourcePosition.
        /// For example, rangeX 3 and rangeY 1 from (10, 5) reach a listener at (12, 6) but not one
        /// at (14, 5). Unlike the other emitters, it does not consult TryHandleRemoteSignal first.
        /// </summary>
        public static void EmitTriggerOutput(string signalId, int placementInstanceId, Vector2 sourcePosition, float rangeX, float rangeY)
        {
            string normalized = NormalizeSignalId(signalId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            StructureSignalContext context = new StructureSignalContext
            {
                SourceNode = null,
                SourceObject = null,
                SourcePosition = sourcePosition,
                SignalId = normalized,
                UseExplicitRange = true,
                ExplicitRangeX = rangeX,
                ExplicitRangeY = rangeY,
                PlacementInstanceId = placementInstanceId
            };

            List<SignalActionResult> collectedResults = MoreStructuresMpCompat.IsNetworkRunning && (MoreStructuresMpCompat.IsServer || MoreStructuresMpCompat.IsHost)
                ? new List<SignalActionResult>()
                : null;
            DispatchWithActionResults(normalized, context, collectedResults);
            MoreStructuresMpCompat.RelaySignalToClients(normalized, sourcePosition, rangeX, rangeY);
            MoreStructuresMpCompat.RelaySignalActionResultsToClients(collectedResults);
        }

        /// <summary>
        /// Dispatches a signal received over the network without relaying it again. The range
        /// applies only when a position and both extents are present; a position alone filters
        /// nothing, because there is no source node to read a range from. When actionResults is
        /// given, results are appended to it.
        /// </summary>
        public static int EmitNetworkSignal(string signalId, Vector2? sourcePosition, float? rangeX, float? rangeY, List<SignalActionResult> actionResults = null)
        {
            string normalized = NormalizeSignalId(signalId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return 0;
            }

            StructureSignalContext context = new StructureSignalContext
            {
                SourceNode = null,
                SourceObject = null,
                SourcePosition = sourcePosition,
                SignalId = normalized,
                UseExplicitRange = sourcePosition.HasValue && rangeX.HasValue && rangeY.HasValue,
                ExplicitRangeX = rangeX.GetValueOrDefault(),
                ExplicitRangeY = rangeY.GetValueOrDefault()
            };

            return DispatchWithActionResults(normalized, context, actionResults);
        }

        /// <summary>
        /// Fires every StructureSignalNode on the used object, on its nearest ancestor that has
        /// one, and on all descendants including inactive ones, each exactly once. Returns how many
        /// distinct nodes were found.
        /// </summary>
        public static int EmitUseSignals(GameObject usedObject)
        {
            if (usedObject == null)
            {
                return 0;
            }

            List<StructureSignalNode> nodes = new List<StructureSignalNode>();
            AddUniqueNode(nodes, usedObject.GetComponent<StructureSignalNode>());
            // GetComponentInParent also checks the object itself, so this can find the same node
            // as the call above; AddUniqueNode drops the repeat.
            AddUniqueNode(nodes, usedObject.GetComponentInParent<StructureSignalNode>());

            StructureSignalNode[] childNodes = usedObject.GetComponentsInChildren<StructureSignalNode>(true);
            for (int i = 0; i < childNodes.Length; i++)
            {
                AddUniqueNode(nodes, childNodes[i]);
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                // If a node has been destroyed in the meantime, Unity's equality makes it compare
                // equal to null, so it is skipped.
                if (nodes[i] == null)
                {
                    continue;
                }
                nodes[i].EmitFromUse();
            }

            return nodes.Count;
        }

        /// <summary>
        /// Replays a use sent as a kind name and a position. It finds the nearest active, enabled
        /// component of the matching type within 3 units and emits its use signals. Kind strings
        /// are matched exactly and case-sensitively; an unknown kind or no nearby component returns
        /// false.
        /// </summary>
        internal static bool EmitRemoteUse(string kind, Vector2 position)
        {
            Component target;
            switch (kind)
            {
                case "lifepodbutton":
                    target = FindNearestComponentAtPosition<LifepodButton>(position);
                    break;
                case "bioterminal":
                    target = FindNearestComponentAtPosition<BioTerminalScript>(position);
                    break;
                case "scrapeater":
                    target = FindNearestComponentAtPosition<ScrapEaterScript>(position);
                    break;
                default:
                    return false;
            }

            if (target == null)
            {
                return false;
            }

            EmitUseSignals(target.gameObject);
            return true;
        }

        /// <summary>
        /// Runs the action a listener is bound to. The name is trimmed and lowercased, so
        /// "toggleDoor" and "toggleStructureLight" match their branches. Each branch records a
        /// result only when the action took effect; unknown names do nothing.
        /// </summary>
        public static void ExecuteBoundAction(StructureSignalNode targetNode, string actionName, StructureSignalContext context)
        {
            if (targetNode == null || string.IsNullOrWhiteSpace(actionName))
            {
                return;
            }

            string normalizedAction = actionName.Trim().ToLowerInvariant();
            // On a remote client these actions change nothing locally; ApplyNetworkActionResult is
            // the path that sets their state from a recorded result, found by position.
            if (MoreStructuresMpCompat.IsRemoteClient && (
                normalizedAction == "toggledoor" ||
                normalizedAction == "togglelight" ||
                normalizedAction == "activateturret" ||
                normalizedAction == "moves shuttle" ||
                normalizedAction == "activateshower" ||
                normalizedAction == "activatelandmine" ||
                normalizedAction == "togglestructurelight"))
            {
                return;
            }

            if (normalizedAction == "togglestructurelight")
            {
                StructureLight structureLight = targetNode.GetComponent<StructureLight>();
                if (structureLight != null)
                {
                    // The value returned by Toggle is recorded as the new state.
                    RecordActionResult(targetNode, normalizedAction, structureLight.Toggle());
                }
                return;
            }

            if (normalizedAction == "moves shuttle")
            {
                bool isOffset;
                // Shuttles on buildable entities still move here but record no result;
                // ApplyNetworkActionResult skips them in the same way.
                if (TryMoveShuttle(targetNode, out isOffset) && targetNode.GetComponent<BuildingEntity>() == null)
                {
                    RecordActionResult(targetNode, normalizedAction, isOffset);
                }
                return;
            }

            if (normalizedAction == "toggledoor")
            {
                bool isOpen;
                // isOpen is the state after toggling, so a door that was closed records true.
                if (TryToggleDoor(targetNode, out isOpen))
                {
                    RecordActionResult(targetNode, normalizedAction, isOpen);
                }
                return;
            }

            if (normalizedAction == "togglelight")
            {
                bool isEnabled;
                if (TryToggleLight(targetNode, out isEnabled))
                {
                    RecordActionResult(targetNode, normalizedAction, isEnabled);
                }
                return;
            }

            if (normalizedAction == "activateshower")
            {
                if (TryActivateShower(targetNode))
                {
                    RecordActionResult(targetNode, normalizedAction, true);
                }
                return;
            }

            if (normalizedAction == "activateturret")
            {
                if (TryActivateTurret(targetNode))
                {
                    RecordActionResult(targetNode, normalizedAction, true);
                }
                return;
            }

            if (normalizedAction == "activatelandmine")
            {
                if (TryActivateLandmine(targetNode))
                {
                    RecordActionResult(targetNode, normalizedAction, true);
                }
                return;
            }
        }

        /// <summary>
        /// Skips null and nodes already present, keeping the order in which they were first found.
        /// </summary>
        private static void AddUniqueNode(List<StructureSignalNode> list, StructureSignalNode node)
        {
            if (node == null)
            {
                return;
            }

            if (!list.Contains(node))
            {
                list.Add(node);
            }
        }

        /// <summary>
        /// Installs actionResults as the current list for one Dispatch and restores the previous
        /// list and id afterwards, even if a listener throws. With a null list nothing is swapped,
        /// so a nested dispatch started by a listener keeps writing into the outer list under the
        /// outer signal id. A nested call with its own list collects separately, then hands the
        /// outer list back.
        /// </summary>
        private static int DispatchWithActionResults(string signalId, StructureSignalContext context, List<SignalActionResult> actionResults)
        {
            List<SignalActionResult> previousResults = currentActionResults;
            string previousSignalId = currentActionSignalId;
            if (actionResults != null)
            {
                currentActionResults = actionResults;
                currentActionSignalId = signalId;
            }

            try
            {
                return Dispatch(signalId, context);
            }
            finally
            {
                if (actionResults != null)
                {
                    currentActionResults = previousResults;
                    currentActionSignalId = previousSignalId;
                }
            }
        }

        /// <summary>
        /// Appends only while a result list is installed; ApplyNetworkActionResult relies on the
        /// position computed here to find the same target again.
        /// </summary>
        private static void RecordActionResult(StructureSignalNode targetNode, string actionName, bool state)
        {
            if (currentActionResults == null || targetNode == null || string.IsNullOrWhiteSpace(actionName))
            {
                return;
            }

            currentActionResults.Add(new SignalActionResult
            {
                SignalId = currentActionSignalId,
                ActionName = actionName,
                TargetPosition = ResolveActionResultPosition(targetNode, actionName),
                State = state
            });
        }

        /// <summary>
        /// Picks a position that stays fixed for the target: a shuttle's Origin rather than its
        /// moving transform, and a door's BuildingEntity position rather than the node's, since
        /// these are what the lookups in ApplyNetworkActionResult compare against.
        /// </summary>
        private static Vector2 ResolveActionResultPosition(StructureSignalNode targetNode, string actionName)
        {
            if (targetNode == null)
            {
                return Vector2.zero;
            }

            if (string.Equals(actionName, "moves shuttle", StringComparison.OrdinalIgnoreCase))
            {
                ShuttleMovement shuttle = targetNode.GetComponent<ShuttleMovement>();
                if (shuttle != null)
                {
                    return shuttle.Origin;
                }
            }

            if (string.Equals(actionName, "toggledoor", StringComparison.OrdinalIgnoreCase))
            {
                BuildingEntity building = GetTargetBuilding(targetNode.gameObject);
                if (building != null)
                {
                    return building.transform.position;
                }
            }

            return targetNode.transform.position;
        }

        /// <summary>
        /// Applies a relayed result by finding the target near targetPosition. For doors, shuttles
        /// and lights it sets the given state instead of toggling, so applying the same result
        /// twice gives the same outcome. Returns whether any target was changed.
        /// </summary>
        internal static bool ApplyNetworkActionResult(string signalId, string actionName, Vector2 targetPosition, bool state)
        {
            string normalizedAction = actionName?.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalizedAction))
            {
                return false;
            }

            if (normalizedAction == "toggledoor")
            {
                // The door lookup uses the building's position, within 2 units.
                return TrySetDoorStateAtPosition(targetPosition, state);
            }

            if (normalizedAction == "moves shuttle")
            {
                bool applied = false;
                // Every ShuttleMovement in the scene is checked. All shuttles with the signal id
                // and an Origin within 0.1 units (0.01 squared) of the position are set, so
                // duplicates at one spot move together.
                ShuttleMovement[] shuttles = UnityEngine.Object.FindObjectsOfType<ShuttleMovement>();
                for (int i = 0; i < shuttles.Length; i++)
                {
                    ShuttleMovement shuttle = shuttles[i];
                    StructureSignalNode node = shuttle.GetComponent<StructureSignalNode>();
                    if (node == null || !string.Equals(node.Id, signalId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Buildable shuttles are runtime-runner-owned; this client/snapshot path is only for
                    // authored background or decorative structures.
                    if (shuttle.GetComponent<BuildingEntity>() != null)
                    {
                        continue;
                    }

                    if (((Vector2)shuttle.Origin - targetPosition).sqrMagnitude < 0.01f)
                    {
                        // A non-retrigger shuttle only ever goes to its offset, matching
                        // TryMoveShuttle, so it is set true whatever state says.
                        shuttle.IsOffset = shuttle.Retrigger ? state : true;
                        applied = true;
                    }
                }
                return applied;
            }

            if (normalizedAction == "togglestructurelight")
            {
                // The nearest active, enabled StructureLight within 3 units.
                StructureLight structureLight = FindNearestComponentAtPosition<StructureLight>(targetPosition);
                if (structureLight == null)
                {
                    return false;
                }
                structureLight.SetOn(state);
                return true;
            }

            if (normalizedAction == "togglelight")
            {
                // First tries a building standing within 0.1 units of the position. If none of
                // them has a light to set, control falls through to the nearest togglelight node
                // below.
                BuildingEntity[] buildings = UnityEngine.Object.FindObjectsOfType<BuildingEntity>();
                for (int i = 0; i < buildings.Length; i++)
                {
                    BuildingEntity building = buildings[i];
                    bool anyLightEnabled;
                    if (((Vector2)building.transform.position - targetPosition).sqrMagnitude < 0.01f &&
                        TrySetLightState(building.gameObject, state, out anyLightEnabled))
                    {
                        return true;
                    }
                }
            }

            // The nearest active node bound to this action, within 3 units. The one-shot actions
            // below fall back to a search by component type when no node is found or activating it
            // fails.
            StructureSignalNode targetNode = FindNearestActionNode(normalizedAction, targetPosition);
            if (normalizedAction == "togglelight")
            {
                bool anyLightEnabled;
                return targetNode != null && TrySetLightState(targetNode, state, out anyLightEnabled);
            }
            if (normalizedAction == "activateturret")
            {
                return (targetNode != null && TryActivateTurret(targetNode)) || TryActivateTurretAtPosition(targetPosition);
            }
            if (normalizedAction == "activateshower")
            {
                return (targetNode != null && TryActivateShower(targetNode)) || TryActivateShowerAtPosition(targetPosition);
            }
            if (normalizedAction == "activatelandmine")
            {
                return (targetNode != null && TryActivateLandmine(targetNode)) || TryActivateLandmineAtPosition(targetPosition);
            }

            // Action names that no branch handles return false.
            return false;
        }

        /// <summary>
        /// A turret whose didShoot field reads true counts as applied and is left alone; any other
        /// turret is set up the same way the bound turret action does it.
        /// </summary>
        private static bool TryActivateTurretAtPosition(Vector2 targetPosition)
        {
            TurretScript turret = FindNearestComponentAtPosition<TurretScript>(targetPosition);
            if (turret == null)
            {
                return false;
            }

            bool didShoot;
            if (TryReadBoolField(turret, "didShoot", out didShoot) && didShoot)
            {
                return true;
            }

            return TryActivateTurretOn(turret.gameObject);
        }

        /// <summary>
        /// Prefers a LifepodShower near the position, then a LifepodController.
        /// </summary>
        private static bool TryActivateShowerAtPosition(Vector2 targetPosition)
        {
            LifepodShower shower = FindNearestComponentAtPosition<LifepodShower>(targetPosition);
            if (shower != null)
            {
                return TryActivateShowerOn(shower.gameObject);
            }

            LifepodController controller = FindNearestComponentAtPosition<LifepodController>(targetPosition);
            return controller != null && TryActivateShowerOn(controller.gameObject);
        }

        /// <summary>
        /// Prefers a MineScript near the position, then a GunmineScript.
        /// </summary>
        private static bool TryActivateLandmineAtPosition(Vector2 targetPosition)
        {
            MineScript mine = FindNearestComponentAtPosition<MineScript>(targetPosition);
            if (mine != null)
            {
                return TryActivateLandmineOn(mine.gameObject);
            }

            GunmineScript gunmine = FindNearestComponentAtPosition<GunmineScript>(targetPosition);
            return gunmine != null && TryActivateLandmineOn(gunmine.gameObject);
        }

        /// <summary>
        /// Linear scan over every loaded instance of T, skipping inactive objects and disabled
        /// behaviours. Only candidates strictly closer than 3 units qualify, because the best
        /// distance starts at 3 squared. For example, candidates 2.9 and 1.0 units away return the
        /// 1.0 one, and one at exactly 3.0 is never chosen. On a tie, the earlier candidate is
        /// kept.
        /// </summary>
        private static T FindNearestComponentAtPosition<T>(Vector2 targetPosition) where T : Component
        {
            T[] candidates = UnityEngine.Object.FindObjectsOfType<T>();
            T best = null;
            const float maxDistanceSq = 3f * 3f;
            float bestDistanceSq = maxDistanceSq;
            for (int i = 0; i < candidates.Length; i++)
            {
                T candidate = candidates[i];
                if (candidate == null || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Behaviour behaviour = candidate as Behaviour;
                if (behaviour != null && !behaviour.enabled)
                {
                    continue;
                }

                float distanceSq = ((Vector2)candidate.transform.position - targetPosition).sqrMagnitude;
                if (distanceSq < bestDistanceSq)
                {
                    bestDistanceSq = distanceSq;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Reads an instance bool field of any visibility by name; returns false with value false
        /// when the field is absent or is not a bool.
        /// </summary>
        private static bool TryReadBoolField(object target, string fieldName, out bool value)
        {
            value = false;
            if (target == null)
            {
                return false;
            }

            FieldInfo field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof(bool))
            {
                return false;
            }

            value = (bool)field.GetValue(target);
            return true;
        }

        /// <summary>
        /// Same search as FindNearestComponentAtPosition, but over StructureSignalNodes whose
        /// ActionName equals the action ignoring case, within 3 units of the node's transform.
        /// </summary>
        private static StructureSignalNode FindNearestActionNode(string actionName, Vector2 targetPosition)
        {
            StructureSignalNode[] nodes = UnityEngine.Object.FindObjectsOfType<StructureSignalNode>();
            StructureSignalNode best = null;
            const float maxDistanceSq = 3f * 3f;
            float bestDistanceSq = maxDistanceSq;
            for (int i = 0; i < nodes.Length; i++)
            {
                StructureSignalNode node = nodes[i];
                if (node == null || !node.isActiveAndEnabled || !string.Equals(node.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float distanceSq = ((Vector2)node.transform.position - targetPosition).sqrMagnitude;
                if (distanceSq < bestDistanceSq)
                {
                    bestDistanceSq = distanceSq;
                    best = node;
                }
            }

            return best;
        }

        /// <summary>
        /// Only buildings with id reinforceddoor within 2 units count, and the nearest one is set
        /// to the given state.
        /// </summary>
        private static bool TrySetDoorStateAtPosition(Vector2 targetPosition, bool isOpen)
        {
            BuildingEntity[] buildings = UnityEngine.Object.FindObjectsOfType<BuildingEntity>();
            BuildingEntity best = null;
            const float maxDistanceSq = 2f * 2f;
            float bestDistanceSq = maxDistanceSq;
            for (int i = 0; i < buildings.Length; i++)
            {
                BuildingEntity building = buildings[i];
                if (building == null || building.gameObject == null || !string.Equals(building.id, "reinforceddoor", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float distanceSq = ((Vector2)building.transform.position - targetPosition).sqrMagnitude;
                if (distanceSq < bestDistanceSq)
                {
                    bestDistanceSq = distanceSq;
                    best = building;
                }
            }

            return best != null && TrySetDoorState(best, isOpen);
        }

        /// <summary>
        /// Delivers a signal to every active, enabled listener of the id that passes the range
        /// check, and returns how many received it. The set is copied first, so registering or
        /// unregistering done while listeners run cannot change the collection being looped over.
        /// </summary>
        private static int Dispatch(string signalId, StructureSignalContext context)
        {
            // Depth starts at 0, so up to 25 nested dispatches run; the 26th returns 0 without
            // notifying listeners or StructureTriggerRuntime.
            if (dispatchDepth > 24)
            {
                return 0;
            }

            List<StructureSignalNode> listeners;
            HashSet<StructureSignalNode> set;
            if (ListenersById.TryGetValue(signalId, out set))
            {
                listeners = new List<StructureSignalNode>(set);
            }
            else
            {
                listeners = new List<StructureSignalNode>();
            }

            int matched = 0;
            // Incremented before any listener runs and decremented in finally, so an exception
            // from a listener cannot leave the depth raised.
            dispatchDepth++;
            try
            {
                for (int i = 0; i < listeners.Count; i++)
                {
                    StructureSignalNode listener = listeners[i];
                    if (listener == null || !listener.isActiveAndEnabled)
                    {
                        continue;
                    }
                    if (!IsListenerWithinSourceRange(listener, context))
                    {
                        continue;
                    }

                    listener.ReceiveSignal(context);
                    matched++;
                }

                // Called once per dispatch, even when no listener matched.
                StructureTriggerRuntime.OnSignalDispatched(signalId, context);
            }
            finally
            {
                dispatchDepth--;
            }

            return matched;
        }

        /// <summary>
        /// Decides whether a listener is reached. A missing context, a missing source position and
        /// the source node itself always pass. Without an explicit range, only pod-button sources
        /// with a readable range are limited. The test is a rectangle where each axis distance must
        /// be at most its range: from source (10, 5) with range 4 by 4, a listener at (13, 1)
        /// passes and one at (15, 5) fails.
        /// </summary>
        private static bool IsListenerWithinSourceRange(StructureSignalNode listener, StructureSignalContext context)
        {
            if (context == null)
            {
                return true;
            }

            if (!context.SourcePosition.HasValue)
            {
                return true;
            }

            if (listener == null)
            {
                return true;
            }

            if (context.SourceNode != null && listener == context.SourceNode)
            {
                return true;
            }

            float rangeX;
            float rangeY;
            if (context.UseExplicitRange)
            {
                rangeX = context.ExplicitRangeX;
                rangeY = context.ExplicitRangeY;
            }
            else
            {
                if (context.SourceNode == null)
                {
                    return true;
                }

                if (!ShouldUseStructureRange(context.SourceObject))
                {
                    return true;
                }

                if (!TryReadSourceRange(context.SourceNode, out rangeX, out rangeY))
                {
                    return true;
                }
            }

            Vector2 sourcePos = context.SourcePosition.Value;
            ShuttleMovement shuttle = listener.GetComponent<ShuttleMovement>();
            // Shuttles are measured from their Origin, so a shuttle that has moved still answers
            // signals aimed at its home position.
            Vector3 listenerPos = shuttle != null ? shuttle.Origin : listener.transform.position;
            return Mathf.Abs(listenerPos.x - sourcePos.x) <= rangeX && Mathf.Abs(listenerPos.y - sourcePos.y) <= rangeY;
        }

        /// <summary>
        /// True for sources on or under a LifepodButton, or whose background identity or building
        /// id is podbutton. These are the only sources whose own range limits a dispatch that has
        /// no explicit range.
        /// </summary>
        private static bool ShouldUseStructureRange(GameObject sourceObject)
        {
            if (sourceObject == null)
            {
                return false;
            }

            if (sourceObject.GetComponent<LifepodButton>() != null ||
                sourceObject.GetComponentInParent<LifepodButton>() != null)
            {
                return true;
            }

            BackgroundObjectIdentity backgroundIdentity = sourceObject.GetComponent<BackgroundObjectIdentity>() ?? sourceObject.GetComponentInParent<BackgroundObjectIdentity>();
            if (string.Equals(backgroundIdentity?.Id, "podbutton", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            BuildingEntity building = sourceObject.GetComponent<BuildingEntity>() ?? sourceObject.GetComponentInParent<BuildingEntity>();
            return string.Equals(building?.id, "podbutton", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A finite, non-negative "range (tiles)" value wins and sets both axes; otherwise both
        /// size keys must parse, and each is raised to at least 1. For example, range "2.5" gives
        /// 2.5 by 2.5; with no range and sizes "0.5" and "3" the result is 1 by 3. A range of "-1"
        /// falls through to the size keys. Returns false, with 0 by 0, if neither form is usable.
        /// </summary>
        private static bool TryReadSourceRange(StructureSignalNode sourceNode, out float rangeX, out float rangeY)
        {
            rangeX = 0f;
            rangeY = 0f;
            if (sourceNode == null)
            {
                return false;
            }

            string buttonRangeRaw;
            float buttonRange;
            if (sourceNode.TryGetProperty(ButtonRangeKey, out buttonRangeRaw) &&
                float.TryParse(buttonRangeRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out buttonRange) &&
                !float.IsNaN(buttonRange) &&
                !float.IsInfinity(buttonRange) &&
                buttonRange >= 0f)
            {
                rangeX = buttonRange;
                rangeY = buttonRange;
                return true;
            }

            string widthRaw;
            string heightRaw;
            float width;
            float height;
            if (!sourceNode.TryGetProperty(StructureRangeWidthKey, out widthRaw) ||
                !sourceNode.TryGetProperty(StructureRangeHeightKey, out heightRaw))
            {
                return false;
            }

            if (!float.TryParse(widthRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out width) ||
                !float.TryParse(heightRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out height))
            {
                return false;
            }

            rangeX = Mathf.Max(1f, width);
            rangeY = Mathf.Max(1f, height);
            return true;
        }

        /// <summary>
        /// Returns true and fills position whenever a node exists. The ranges stay null unless the
        /// source is a pod button with a readable range.
        /// </summary>
        private static bool TryDescribeSignalSourceForNetwork(StructureSignalNode sourceNode, out Vector2 position, out float? rangeX, out float? rangeY)
        {
            position = Vector2.zero;
            rangeX = null;
            rangeY = null;

            if (sourceNode == null)
            {
                return false;
            }

            position = sourceNode.transform.position;
            if (!ShouldUseStructureRange(sourceNode.gameObject))
            {
                return true;
            }

            if (!TryReadSourceRange(sourceNode, out float parsedRangeX, out float parsedRangeY))
            {
                return true;
            }

            rangeX = parsedRangeX;
            rangeY = parsedRangeY;
            return true;
        }

        /// <summary>
        /// Rebuilds the cache from all BuildingEntity and BackgroundObjectIdentity objects whose id
        /// is pipeoutside, ignoring case. Without force, it runs at most once every 20 seconds of
        /// Time.time; the first call always runs because the next-refresh time starts at 0.
        /// </summary>
        private static void RefreshPipeOutsideCacheIfNeeded(bool forceRefresh)
        {
            if (!forceRefresh && Time.time < nextPipeCacheRefreshAt)
            {
                return;
            }

            PipeOutsideTransforms.Clear();

            BuildingEntity[] buildings = UnityEngine.Object.FindObjectsOfType<BuildingEntity>();
            for (int i = 0; i < buildings.Length; i++)
            {
                BuildingEntity building = buildings[i];
                if (building == null || building.gameObject == null)
                {
                    continue;
                }

                if (!string.Equals(building.id, "pipeoutside", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                PipeOutsideTransforms.Add(building.transform);
            }

            BackgroundObjectIdentity[] backgroundObjects = UnityEngine.Object.FindObjectsOfType<BackgroundObjectIdentity>();
            for (int i = 0; i < backgroundObjects.Length; i++)
            {
                BackgroundObjectIdentity identity = backgroundObjects[i];
                if (identity == null || identity.gameObject == null)
                {
                    continue;
                }

                if (!string.Equals(identity.Id, "pipeoutside", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                PipeOutsideTransforms.Add(identity.transform);
            }

            nextPipeCacheRefreshAt = Time.time + PipeCacheRefreshInterval;
        }

        /// <summary>
        /// Finds the pipeoutside transform closest to the source by 3D distance and converts it to
        /// a block position. Returns false if the world is not loaded, no pipe is cached, or the
        /// block lies outside the world.
        /// </summary>
        private static bool TryResolveNearestPipeOutsideOutput(GameObject sourceObject, out Vector2Int output, bool forceRefresh = false)
        {
            output = default(Vector2Int);
            if (sourceObject == null || sourceObject.transform == null || WorldGeneration.world == null)
            {
                return false;
            }

            RefreshPipeOutsideCacheIfNeeded(forceRefresh);
            if (PipeOutsideTransforms.Count == 0)
            {
                return false;
            }

            Vector3 sourcePos = sourceObject.transform.position;
            float bestSqrDistance = float.MaxValue;
            Transform best = null;
            // Walks backwards so that RemoveAt on destroyed entries does not shift the items still
            // to be visited.
            for (int i = PipeOutsideTransforms.Count - 1; i >= 0; i--)
            {
                Transform candidate = PipeOutsideTransforms[i];
                if (candidate == null || candidate.gameObject == null)
                {
                    PipeOutsideTransforms.RemoveAt(i);
                    continue;
                }
                float sqr = (candidate.position - sourcePos).sqrMagnitude;
                if (sqr < bestSqrDistance)
                {
                    bestSqrDistance = sqr;
                    best = candidate;
                }
            }

            if (best == null)
            {
                return false;
            }

            output = WorldGeneration.world.WorldToBlockPos(best.position);
            return IsInWorldBounds(output.x, output.y);
        }

        /// <summary>
        /// Points a pump's pumpOut at the nearest outside pipe; the pump may sit on the object or
        /// on any descendant. An auto-binder is attached before resolving, so a pump with no pipe
        /// yet keeps retrying, and after a success the binder removes itself on its next Update.
        /// </summary>
        public static bool TrySetPumpOutputToNearestPipe(GameObject pumpObject, bool forcePipeCacheRefresh = false)
        {
            if (pumpObject == null)
            {
                return false;
            }

            LifepodPump pump = pumpObject.GetComponent<LifepodPump>() ?? pumpObject.GetComponentInChildren<LifepodPump>(true);
            if (pump == null)
            {
                return false;
            }

            if (pump.gameObject.GetComponent<PumpOutputAutoBinder>() == null)
            {
                pump.gameObject.AddComponent<PumpOutputAutoBinder>();
            }

            Vector2Int resolvedOutput;
            if (!TryResolveNearestPipeOutsideOutput(pump.gameObject, out resolvedOutput, forcePipeCacheRefresh))
            {
                return false;
            }

            pump.pumpOut = resolvedOutput;
            return true;
        }

        /// <summary>
        /// Per-pump retry loop that calls TrySetPumpOutputToNearestPipe when a retry is due and
        /// destroys itself once that succeeds. The wait grows by 5 seconds per failure and is
        /// capped at 60: 10 s after the first failure, 15 s after the second, and 60 s from the
        /// eleventh on. Re-enabling resets the count and retries at once.
        /// </summary>
        private sealed class PumpOutputAutoBinder : MonoBehaviour
        {
            private float nextRefreshAt;
            private int attempts;

            private void OnEnable()
            {
                nextRefreshAt = 0f;
                attempts = 0;
            }

            private void Update()
            {
                if (Time.time < nextRefreshAt)
                {
                    return;
                }

                // The binder already exists, so this call does not add a second one.
                if (TrySetPumpOutputToNearestPipe(gameObject))
                {
                    Destroy(this);
                    return;
                }

                attempts += 1;
                nextRefreshAt = Time.time + Mathf.Min(60f, 5f + attempts * 5f);
            }
        }

        /// <summary>
        /// Block coordinates are valid from 0 up to width minus 1 and height minus 1.
        /// </summary>
        private static bool IsInWorldBounds(int x, int y)
        {
            if (WorldGeneration.world == null)
            {
                return false;
            }

            return x >= 0 && x < WorldGeneration.world.width &&
                   y >= 0 && y < WorldGeneration.world.height;
        }

        private static bool TryActivateShower(StructureSignalNode targetNode)
        {
            if (targetNode == null)
            {
                return false;
            }

            return TryActivateShowerOn(targetNode.gameObject);
        }

        /// <summary>
        /// Tries a LifepodShower on the object itself first, then a LifepodController on the object
        /// or an ancestor.
        /// </summary>
        private static bool TryActivateShowerOn(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            LifepodShower shower;
            if (target.TryGetComponent(out shower))
            {
                shower.Activate();
                return true;
            }

            LifepodController controller = target.GetComponentInParent<LifepodController>();
            if (controller != null)
            {
                controller.ActivateShower();
                return true;
            }

            if (target.TryGetComponent(out controller))
            {
                controller.ActivateShower();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only reinforceddoor buildings toggle. The new state is the opposite of
        /// IsDoorCurrentlyOpen, and TrySetDoorState returns true for any non-null building.
        /// </summary>
        private static bool TryToggleDoor(StructureSignalNode targetNode, out bool isOpen)
        {
            isOpen = false;
            if (targetNode == null)
            {
                return false;
            }

            BuildingEntity building = GetTargetBuilding(targetNode.gameObject);
            if (building == null)
            {
                return false;
            }
            if (!string.Equals(building.id, "reinforceddoor", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            isOpen = !IsDoorCurrentlyOpen(building);
            return TrySetDoorState(building, isOpen);
        }

        /// <summary>
        /// Sets rather than toggles the door on or above the node, with the same reinforceddoor
        /// check as TryToggleDoor.
        /// </summary>
        private static bool TrySetDoorState(StructureSignalNode targetNode, bool isOpen)
        {
            if (targetNode == null)
            {
                return false;
            }

            BuildingEntity building = GetTargetBuilding(targetNode.gameObject);
            if (building == null)
            {
                return false;
            }
            if (!string.Equals(building.id, "reinforceddoor", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return TrySetDoorState(building, isOpen);
        }

        /// <summary>
        /// Opening captures the original visuals before changing them, and only when none were
        /// captured yet, so a second open cannot record the gray, background-sorted look as the
        /// original.
        /// </summary>
        private static bool TrySetDoorState(BuildingEntity building, bool isOpen)
        {
            if (building == null)
            {
                return false;
            }

            int id = building.GetInstanceID();
            if (isOpen)
            {
                CaptureDoorVisualStateIfMissing(building);
                ApplyDoorStateImmediate(building, true);
                DoorOpenByInstanceId.Add(id);
            }
            else
            {
                ApplyDoorStateImmediate(building, false);
                DoorOpenByInstanceId.Remove(id);
            }

            return true;
        }

        /// <summary>
        /// Open pushes the door to the background; closed restores the snapshot.
        /// </summary>
        private static void ApplyDoorStateImmediate(BuildingEntity building, bool isOpen)
        {
            if (building == null)
            {
                return;
            }

            if (isOpen)
            {
                ApplyDoorBackgroundState(building);
            }
            else
            {
                RestoreDoorVisualState(building);
            }
        }

        /// <summary>
        /// Reads open from the tracked set first. Failing that, any disabled collider-like
        /// component, or a first sprite sorted at -999 or lower, counts as open; these are the
        /// marks ApplyDoorBackgroundState leaves.
        /// </summary>
        private static bool IsDoorCurrentlyOpen(BuildingEntity building)
        {
            if (building == null)
            {
                return false;
            }

            int id = building.GetInstanceID();
            if (DoorOpenByInstanceId.Contains(id))
            {
                return true;
            }

            List<Component> colliderLike = GetColliderLikeComponents(building.gameObject);
            for (int i = 0; i < colliderLike.Count; i++)
            {
                bool enabled;
                if (TryReadComponentEnabled(colliderLike[i], out enabled) && !enabled)
                {
                    return true;
                }
            }

            SpriteRenderer spriteRenderer = building.GetComponent<SpriteRenderer>() ?? building.GetComponentInChildren<SpriteRenderer>(true);
            return spriteRenderer != null && spriteRenderer.sortingOrder <= -999;
        }

        /// <summary>
        /// The building on the object itself, otherwise the nearest ancestor that has one.
        /// </summary>
        private static BuildingEntity GetTargetBuilding(GameObject target)
        {
            if (target == null)
            {
                return null;
            }

            return target.GetComponent<BuildingEntity>() ?? target.GetComponentInParent<BuildingEntity>();
        }

        /// <summary>
        /// The new state is the opposite of whether any light is on. For example, with two lights
        /// of which one is on, both are turned off; if all are off, all are turned on.
        /// </summary>
        private static bool TryToggleLight(StructureSignalNode targetNode, out bool isEnabled)
        {
            isEnabled = false;
            if (targetNode == null)
            {
                return false;
            }

            bool anyEnabled = AnyTargetLightEnabled(targetNode.gameObject);
            isEnabled = !anyEnabled;
            bool anyLightEnabled;
            return TrySetLightState(targetNode, isEnabled, out anyLightEnabled);
        }

        private static bool TrySetLightState(StructureSignalNode targetNode, bool enabled, out bool anyLightEnabled)
        {
            return TrySetLightState(targetNode != null ? targetNode.gameObject : null, enabled, out anyLightEnabled);
        }

        /// <summary>
        /// Sets every Light and every component whose type is named Light2D under the target,
        /// inactive children included. Light2D is handled by name through reflection. Returns true
        /// if any light was set; anyLightEnabled reports whether the lights end up on.
        /// </summary>
        private static bool TrySetLightState(GameObject target, bool enabled, out bool anyLightEnabled)
        {
            anyLightEnabled = false;
            if (target == null)
            {
                return false;
            }

            bool applied = false;

            Light[] lights = target.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null)
                {
                    continue;
                }

                light.enabled = enabled;
                // Reads the flag back rather than assuming the written value.
                if (light.enabled)
                {
                    anyLightEnabled = true;
                }
                applied = true;
            }

            Component[] components = target.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null || !string.Equals(component.GetType().Name, "Light2D", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                bool componentEnabled;
                // Components whose enabled flag cannot be read are left unchanged and do not count
                // as applied.
                if (!TryReadComponentEnabled(component, out componentEnabled))
                {
                    continue;
                }

                TryWriteComponentEnabled(component, enabled);
                if (enabled)
                {
                    anyLightEnabled = true;
                }
                applied = true;
            }

            // For a lifepodlight building, child sprites whose names contain mask follow the light
            // state.
            if (applied && IsLifepodLightTarget(target))
            {
                ApplyLifepodLightMaskState(target, anyLightEnabled);
            }

            return applied;
        }

        /// <summary>
        /// True as soon as one Light or Light2D under the target, inactive children included, is
        /// enabled.
        /// </summary>
        private static bool AnyTargetLightEnabled(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            Light[] lights = target.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null && lights[i].enabled)
                {
                    return true;
                }
            }

            Component[] components = target.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                bool componentEnabled;
                if (component != null &&
                    string.Equals(component.GetType().Name, "Light2D", StringComparison.OrdinalIgnoreCase) &&
                    TryReadComponentEnabled(component, out componentEnabled) &&
                    componentEnabled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for a BuildingEntity on the target, then an ancestor, then a descendant, and
        /// checks its id.
        /// </summary>
        private static bool IsLifepodLightTarget(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            BuildingEntity building = target.GetComponent<BuildingEntity>() ?? target.GetComponentInParent<BuildingEntity>() ?? target.GetComponentInChildren<BuildingEntity>(true);
            if (building != null && string.Equals(building.id, "lifepodlight", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enables or disables every SpriteRenderer under the target whose object name contains
        /// mask in any case; objects with blank names are skipped.
        /// </summary>
        private static void ApplyLifepodLightMaskState(GameObject target, bool enabled)
        {
            if (target == null)
            {
                return;
            }

            SpriteRenderer[] spriteRenderers = target.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = spriteRenderers[i];
                if (spriteRenderer == null)
                {
                    continue;
                }

                string name = spriteRenderer.gameObject.name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    spriteRenderer.enabled = enabled;
                }
            }
        }

        private static bool TryActivateTurret(StructureSignalNode targetNode)
        {
            if (targetNode == null)
            {
                return false;
            }

            return TryActivateTurretOn(targetNode.gameObject);
        }

        /// <summary>
        /// Finds a TurretScript on the object, a descendant or an ancestor, then writes its fields
        /// by reflection: didShoot false, beepTime 0.5 and didBeep true. Each write happens only if
        /// the field exists with exactly that type, and success is reported only when didBeep could
        /// be set.
        /// </summary>
        private static bool TryActivateTurretOn(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            TurretScript turret = target.GetComponent<TurretScript>()
                ?? target.GetComponentInChildren<TurretScript>(true)
                ?? target.GetComponentInParent<TurretScript>();
            if (turret == null)
            {
                return false;
            }

            Type turretType = turret.GetType();

            FieldInfo didBeepField = turretType.GetField("didBeep", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo beepTimeField = turretType.GetField("beepTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo didShootField = turretType.GetField("didShoot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (didShootField != null && didShootField.FieldType == typeof(bool))
            {
                didShootField.SetValue(turret, false);
            }
            if (beepTimeField != null && beepTimeField.FieldType == typeof(float))
            {
                beepTimeField.SetValue(turret, 0.5f);
            }
            if (didBeepField != null && didBeepField.FieldType == typeof(bool))
            {
                didBeepField.SetValue(turret, true);
                return true;
            }

            return false;
        }

        private static bool TryActivateLandmine(StructureSignalNode targetNode)
        {
            if (targetNode == null)
            {
                return false;
            }

            return TryActivateLandmineOn(targetNode.gameObject);
        }

        /// <summary>
        /// A MineScript is handled first: pressed is set true when that field exists,
        /// timeSincePressed is set to 0.81, and its build's health is set to 0. Otherwise a
        /// GunmineScript fires one shot along its up axis from 0.25 units ahead, ignoring its own
        /// transform, plays a ParticleSystem, and gets cooldown 6 with didReload cleared.
        /// </summary>
        private static bool TryActivateLandmineOn(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            MineScript mine = target.GetComponent<MineScript>()
                ?? target.GetComponentInChildren<MineScript>(true)
                ?? target.GetComponentInParent<MineScript>();
            if (mine != null)
            {
                FieldInfo pressedField = mine.GetType().GetField("pressed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pressedField != null && pressedField.FieldType == typeof(bool))
                {
                    pressedField.SetValue(mine, true);
                }
                mine.timeSincePressed = 0.81f;
                if (mine.build != null)
                {
                    mine.build.health = 0f;
                }
                return true;
            }

            GunmineScript gunmine = target.GetComponent<GunmineScript>()
                ?? target.GetComponentInChildren<GunmineScript>(true)
                ?? target.GetComponentInParent<GunmineScript>();
            if (gunmine == null)
            {
                return false;
            }

            TurretScript.Shoot(new FireInfo
            {
                pos = (Vector2)(gunmine.transform.position + gunmine.transform.up * 0.25f),
                dir = (Vector2)gunmine.transform.up,
                ignoreTrans = gunmine.transform
            });

            // The return value is ignored, so the activation counts as a success whether or not a
            // Play method was found.
            TryInvokeMethod(gunmine.gameObject, "ParticleSystem", "Play");
            gunmine.cooldown = 6f;
            FieldInfo didReloadField = gunmine.GetType().GetField("didReload", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (didReloadField != null && didReloadField.FieldType == typeof(bool))
            {
                didReloadField.SetValue(gunmine, false);
            }

            return true;
        }

        /// <summary>
        /// Snapshots only the first SpriteRenderer found, on the building or else a descendant,
        /// plus the enabled flag of each collider-like component in the order
        /// GetColliderLikeComponents returns.
        /// </summary>
        private static void CaptureDoorVisualStateIfMissing(BuildingEntity building)
        {
            if (building == null)
            {
                return;
            }

            int id = building.GetInstanceID();
            if (DoorVisualStateByInstanceId.ContainsKey(id))
            {
                return;
            }

            DoorVisualState state = new DoorVisualState();
            SpriteRenderer spriteRenderer = building.GetComponent<SpriteRenderer>() ?? building.GetComponentInChildren<SpriteRenderer>(true);
            if (spriteRenderer != null)
            {
                state.HasSprite = true;
                state.SpriteColor = spriteRenderer.color;
                state.SortingOrder = spriteRenderer.sortingOrder;
            }

            List<Component> colliderLike = GetColliderLikeComponents(building.gameObject);
            for (int i = 0; i < colliderLike.Count; i++)
            {
                bool enabled;
                state.ColliderEnabledStates.Add(TryReadComponentEnabled(colliderLike[i], out enabled) && enabled);
            }

            DoorVisualStateByInstanceId[id] = state;
        }

        /// <summary>
        /// Every sprite under the building becomes gray at sorting order -999, and every
        /// collider-like component is disabled, before Backgroundify is called.
        /// </summary>
        private static void ApplyDoorBackgroundState(BuildingEntity building)
        {
            if (building == null)
            {
                return;
            }

            SpriteRenderer[] spriteRenderers = building.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = spriteRenderers[i];
                if (spriteRenderer == null)
                {
                    continue;
                }

                spriteRenderer.color = Color.gray;
                spriteRenderer.sortingOrder = -999;
            }

            List<Component> colliderLike = GetColliderLikeComponents(building.gameObject);
            for (int i = 0; i < colliderLike.Count; i++)
            {
                TryWriteComponentEnabled(colliderLike[i], false);
            }

            building.Backgroundify();
        }

        /// <summary>
        /// With a snapshot, its single color and sorting order are written to every sprite; without
        /// one, sprites become white at order 0. Collider flags are restored by index, so this
        /// depends on GetColliderLikeComponents returning the same order as at capture; indexes
        /// beyond the snapshot default to enabled.
        /// </summary>
        private static void RestoreDoorVisualState(BuildingEntity building)
        {
            if (building == null)
            {
                return;
            }

            int id = building.GetInstanceID();
            DoorVisualState state;
            if (!DoorVisualStateByInstanceId.TryGetValue(id, out state))
            {
                state = null;
            }

            SpriteRenderer[] spriteRenderers = building.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = spriteRenderers[i];
                if (spriteRenderer == null)
                {
                    continue;
                }

                if (state != null && state.HasSprite)
                {
                    spriteRenderer.color = state.SpriteColor;
                    spriteRenderer.sortingOrder = state.SortingOrder;
                }
                else
                {
                    spriteRenderer.color = Color.white;
                    spriteRenderer.sortingOrder = 0;
                }
            }

            List<Component> colliderLike = GetColliderLikeComponents(building.gameObject);
            for (int i = 0; i < colliderLike.Count; i++)
            {
                bool enabled = state != null && i < state.ColliderEnabledStates.Count ? state.ColliderEnabledStates[i] : true;
                TryWriteComponentEnabled(colliderLike[i], enabled);
            }
        }

        /// <summary>
        /// Collects components under root, including inactive ones, whose type name contains
        /// Collider in any case and whose enabled flag can be read. Collider2D types are
        /// Behaviours, while the 3D Collider exposes enabled as a property.
        /// </summary>
        private static List<Component> GetColliderLikeComponents(GameObject root)
        {
            List<Component> results = new List<Component>();
            if (root == null)
            {
                return results;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    continue;
                }

                if (component.GetType().Name.IndexOf("Collider", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                bool enabled;
                if (TryReadComponentEnabled(component, out enabled))
                {
                    results.Add(component);
                }
            }

            return results;
        }

        /// <summary>
        /// Reads enabled from a Behaviour directly, otherwise from a bool property or field named
        /// enabled, of any visibility and in any case, through reflection. A false return means no
        /// readable flag was found, not that the component is off.
        /// </summary>
        private static bool TryReadComponentEnabled(Component component, out bool enabled)
        {
            enabled = false;
            if (component == null)
            {
                return false;
            }

            Behaviour behaviour = component as Behaviour;
            if (behaviour != null)
            {
                enabled = behaviour.enabled;
                return true;
            }

            Type type = component.GetType();
            PropertyInfo enabledProperty = type.GetProperty("enabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (enabledProperty != null && enabledProperty.CanRead && enabledProperty.PropertyType == typeof(bool))
            {
                object value = enabledProperty.GetValue(component, null);
                if (value is bool)
                {
                    enabled = (bool)value;
                    return true;
                }
            }

            FieldInfo enabledField = type.GetField("enabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (enabledField != null && enabledField.FieldType == typeof(bool))
            {
                object value = enabledField.GetValue(component);
                if (value is bool)
                {
                    enabled = (bool)value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes enabled in the same three ways TryReadComponentEnabled reads it; returns false if
        /// no writable flag exists.
        /// </summary>
        private static bool TryWriteComponentEnabled(Component component, bool enabled)
        {
            if (component == null)
            {
                return false;
            }

            Behaviour behaviour = component as Behaviour;
            if (behaviour != null)
            {
                behaviour.enabled = enabled;
                return true;
            }

            Type type = component.GetType();
            PropertyInfo enabledProperty = type.GetProperty("enabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (enabledProperty != null && enabledProperty.CanWrite && enabledProperty.PropertyType == typeof(bool))
            {
                enabledProperty.SetValue(component, enabled, null);
                return true;
            }

            FieldInfo enabledField = type.GetField("enabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (enabledField != null && enabledField.FieldType == typeof(bool))
            {
                enabledField.SetValue(component, enabled);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invokes a parameterless instance method by name, ignoring case. If componentName names a
        /// component that FindComponent finds, only that component is tried; otherwise the first
        /// component on the object itself with such a method is called. Returns whether a call was
        /// made.
        /// </summary>
        private static bool TryInvokeMethod(GameObject target, string componentName, string methodName)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            Component component = string.IsNullOrWhiteSpace(componentName) ? null : FindComponent(target, componentName);
            if (component != null)
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase, null, Type.EmptyTypes, null);
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(component, null);
                    return true;
                }
                return false;
            }

            Component[] components = target.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                Component candidate = components[i];
                if (candidate == null)
                {
                    continue;
                }

                MethodInfo method = candidate.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase, null, Type.EmptyTypes, null);
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(candidate, null);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the type's simple name, ignoring case. The object itself is searched before its
        /// descendants, inactive ones included, and the first match wins.
        /// </summary>
        private static Component FindComponent(GameObject target, string componentName)
        {
            if (target == null || string.IsNullOrWhiteSpace(componentName))
            {
                return null;
            }

            string normalized = componentName.Trim();
            Component[] selfComponents = target.GetComponents<Component>();
            for (int i = 0; i < selfComponents.Length; i++)
            {
                Component c = selfComponents[i];
                if (c == null)
                {
                    continue;
                }
                if (string.Equals(c.GetType().Name, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }

            Component[] childrenComponents = target.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < childrenComponents.Length; i++)
            {
                Component c = childrenComponents[i];
                if (c == null)
                {
                    continue;
                }
                if (string.Equals(c.GetType().Name, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// A non-blank id is required, and the target must either emit on use or have an inferred
        /// action. For example, a reinforceddoor building with id "Gate" gets id gate and action
        /// toggleDoor. Every property with a non-blank key and value is copied in trimmed.
        /// </summary>
        private static bool TryBuildConfig(Dictionary<string, string> customProperties, GameObject target, out StructureSignalConfig config, string objectId = null)
        {
            config = null;
            if (customProperties == null || customProperties.Count == 0)
            {
                return false;
            }

            // The id is normalized here, so config.Id is already in the lowercase form the
            // listener registry uses.
            string id = NormalizeSignalId(GetFirst(customProperties, "id"));
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            bool emitOnUse = IsBackgroundUseEmitterTarget(target);

            string action = InferDefaultActionForTarget(target, objectId);
            if (!emitOnUse && string.IsNullOrWhiteSpace(action))
            {
                return false;
            }

            // activateOnce is read only for use emitters. The action-side once-only flag comes
            // from the target type and is true only for lifepodshower buildings.
            bool emitActivateOnce = emitOnUse && ReadBool(customProperties, false, "activateOnce");
            bool actionActivateOnce = InferDefaultActionActivateOnceForTarget(target);

            config = new StructureSignalConfig
            {
                Id = id,
                ActionName = action,
                EmitOnUse = emitOnUse,
                EmitActivateOnce = emitActivateOnce,
                ActionActivateOnce = actionActivateOnce
            };

            foreach (KeyValuePair<string, string> pair in customProperties)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                {
                    // Keys that differ only by surrounding spaces collapse into one entry, with
                    // the later one in enumeration order winning.
                    config.RawProperties[pair.Key.Trim()] = pair.Value.Trim();
                }
            }

            return true;
        }

        /// <summary>
        /// A target counts as an emitter when it is a pod button, a bio terminal, or a scrap eater,
        /// searching children and parents. An item (used in hand) and a background binding with a
        /// signal id also qualify.
        /// </summary>
        private static bool IsBackgroundUseEmitterTarget(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            if (target.GetComponent<Item>() != null)
            {
                return true;
            }

            if (target.GetComponent<LifepodButton>() != null || target.GetComponentInParent<LifepodButton>() != null)
            {
                return true;
            }

            // Background structures can be tagged directly, but the interactable component may live on a child or parent object.
            if (target.GetComponentInChildren<BioTerminalScript>(true) != null || target.GetComponentInParent<BioTerminalScript>() != null)
            {
                return true;
            }

            if (target.GetComponentInChildren<ScrapEaterScript>(true) != null || target.GetComponentInParent<ScrapEaterScript>() != null)
            {
                return true;
            }

            BackgroundInteractionBinding bgBinding = target.GetComponent<BackgroundInteractionBinding>()
                ?? target.GetComponentInParent<BackgroundInteractionBinding>();
            // A binding qualifies only when it reports a signal id.
            return bgBinding != null && bgBinding.HasSignalId;
        }

        /// <summary>
        /// For the shuttle and structure light checks, an explicitly passed object id takes
        /// precedence over the background identity, which takes precedence over the building id.
        /// The remaining actions come from the building id alone. For example, authored id
        /// ShuttleDoor gives moves shuttle, and a turret building gives activateTurret. Returns
        /// empty when nothing matches.
        /// </summary>
        private static string InferDefaultActionForTarget(GameObject target, string authoredObjectId = null)
        {
            if (target == null)
            {
                return string.Empty;
            }

            BuildingEntity building = target.GetComponent<BuildingEntity>() ?? target.GetComponentInParent<BuildingEntity>();
            string buildingId = (building?.id ?? string.Empty).Trim().ToLowerInvariant();
            BackgroundObjectIdentity backgroundIdentity = target.GetComponent<BackgroundObjectIdentity>() ?? target.GetComponentInParent<BackgroundObjectIdentity>();
            string backgroundId = (authoredObjectId ?? backgroundIdentity?.Id ?? buildingId).Trim().ToLowerInvariant();

            if (backgroundId == "shuttleelevator" || backgroundId == "shuttledoor")
            {
                return "moves shuttle";
            }
            else if (backgroundId == "structurelight")
            {
                return "toggleStructureLight";
            }

            if (buildingId == "reinforceddoor")
            {
                return "toggleDoor";
            }
            if (buildingId == "lifepodlight")
            {
                return "toggleLight";
            }
            if (buildingId == "lifepodshower")
            {
                return "activateShower";
            }
            if (buildingId == "turret")
            {
                return "activateTurret";
            }
            if (buildingId == "landmine")
            {
                return "activateLandmine";
            }

            return string.Empty;
        }

        private static bool InferDefaultActionActivateOnceForTarget(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            BuildingEntity building = target.GetComponent<BuildingEntity>() ?? target.GetComponentInParent<BuildingEntity>();
            string buildingId = (building?.id ?? string.Empty).Trim().ToLowerInvariant();
            return buildingId == "lifepodshower";
        }

        /// <summary>
        /// A retrigger shuttle flips between home and offset on each signal; any other shuttle is
        /// set to offset and stays there. isOffset reports the new state.
        /// </summary>
        private static bool TryMoveShuttle(StructureSignalNode node, out bool isOffset)
        {
            isOffset = false;
            if (node == null) return false;

            ShuttleMovement shuttle = node.GetComponent<ShuttleMovement>();
            if (shuttle == null) return false;

            shuttle.IsOffset = shuttle.Retrigger ? !shuttle.IsOffset : true;
            isOffset = shuttle.IsOffset;
            return true;
        }

        /// <summary>
        /// Trims and lowercases using the invariant culture, and blank input gives null. For
        /// example, "  Door_A " becomes door_a.
        /// </summary>
        private static string NormalizeSignalId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            return raw.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the value of the first key present, trying keys in the order given, or null if
        /// none is present.
        /// </summary>
        private static string GetFirst(Dictionary<string, string> customProperties, params string[] keys)
        {
            if (customProperties == null || keys == null)
            {
                return null;
            }

            for (int i = 0; i < keys.Length; i++)
            {
                string value;
                if (TryGet(customProperties, keys[i], out value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans for a key that matches ignoring case, so the dictionary's own comparer does not
        /// matter. If several keys match, the first in enumeration order wins, and the value may be
        /// null or blank.
        /// </summary>
        private static bool TryGet(Dictionary<string, string> customProperties, string key, out string value)
        {
            value = null;
            if (customProperties == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            foreach (KeyValuePair<string, string> pair in customProperties)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Blank or unrecognized values give fallback. For example, " Yes" gives true, and "maybe"
        /// gives fallback.
        /// </summary>
        private static bool ReadBool(Dictionary<string, string> customProperties, bool fallback, params string[] keys)
        {
            string raw = GetFirst(customProperties, keys);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            string normalized = raw.Trim().ToLowerInvariant();
            if (normalized == "1" || normalized == "true" || normalized == "yes" || normalized == "on")
            {
                return true;
            }
            if (normalized == "0" || normalized == "false" || normalized == "no" || normalized == "off")
            {
                return false;
            }

            return fallback;
        }
    }
}
