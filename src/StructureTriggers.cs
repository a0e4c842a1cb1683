/*
 * Turns named signals into reactions from logic triggers placed inside spawned structures. Each
 * placement gets an instance that stores one on/off level per signal id, and the trigger nodes
 * spawned for it are attached to that instance. BeginPlacement must come first, then RecordSpawned
 * and SpawnTrigger, then EndPlacement, which initializes the nodes or drops an instance that has
 * none. OnSignalDispatched flips a signal's stored level on each matched instance and passes the
 * new level to every node listing that signal as an input. Nodes emit their outputs through
 * StructureSignalRuntime, and remote multiplayer clients skip both spawning and dispatch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Custom_Structures
{
    /// <summary>
    /// Registry of ID trigger behaviours, keyed by trigger type.
    /// </summary>
    internal static class StructureTriggerRegistry
    {
        /// <summary>
        /// Keys match case-insensitively, but Create passes the factory a trimmed, lower-cased key.
        /// For example, " AND " is found under "AND", and the factory receives "and", which
        /// EvaluateGate's lower-case switch then matches.
        /// </summary>
        private static readonly Dictionary<string, Func<string, IStructureTrigger>> Factories =
            new Dictionary<string, Func<string, IStructureTrigger>>(StringComparer.OrdinalIgnoreCase);

        static StructureTriggerRegistry()
        {
            // The five gates share one factory shape, and the type string handed to GateTrigger
            // selects which logic it runs.
            foreach (string gate in new[] { "and", "or", "nand", "xor", "not" })
            {
                Register(gate, type => new GateTrigger(type));
            }
            Register("toggle", _ => new ToggleTrigger());
            Register("command", _ => new CommandTrigger());
            Register("move", _ => new MoveTrigger());
            Register("repeat", _ => new RepeatTrigger());
            Register("delay", _ => new DelayTrigger());
            Register("random", _ => new RandomTrigger());
            Register("spawn", _ => new SpawnTrigger());
        }

        public static void Register(string typeId, Func<string, IStructureTrigger> factory)
        {
            // A blank id or a null factory is ignored without any error. Registering a key again,
            // in any letter case, replaces the earlier factory.
            if (string.IsNullOrWhiteSpace(typeId) || factory == null)
            {
                return;
            }
            Factories[typeId.Trim()] = factory;
        }

        /// <summary>
        /// Instantiates the behaviour for a trigger type key; null (never a default behaviour) when the key is not registered.
        /// </summary>
        public static IStructureTrigger Create(string typeId)
        {
            if (string.IsNullOrWhiteSpace(typeId))
            {
                return null;
            }
            string key = typeId.Trim();
            Func<string, IStructureTrigger> factory;
            return Factories.TryGetValue(key, out factory) ? factory(key.ToLowerInvariant()) : null;
        }
    }

    /// <summary>
    /// Identifies the spawned placement root object of a structure so ID triggers can reference their own placement.
    /// </summary>
    internal sealed class StructurePlacementTag : MonoBehaviour
    {
        /// <summary>
        /// Set by RecordSpawned, which looks this tag up through GetComponentInParent when
        /// resolving a signal source.
        /// </summary>
        public int InstanceId;
        /// <summary>
        /// -1 means the object has no valid grid cell in its placement.
        /// </summary>
        public int CellIndex = -1;
    }

    /// <summary>
    /// Component on the holder object of one trigger that links its behaviour to its placement
    /// instance. Inputs holds normalized signal ids and is the filter dispatch uses to pick which
    /// nodes to call.
    /// </summary>
    internal sealed class StructureTriggerNode : MonoBehaviour
    {
        public StructureTriggerRuntime.PlacementInstance Instance;
        public string TypeId;
        public IStructureTrigger Trigger;
        public int CellIndex = -1;
        public readonly HashSet<string> Inputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool GetLevel(string signalId)
        {
            // Reads false when the node has no instance or the level was never set.
            return Instance != null && Instance.GetLevel(signalId);
        }

        public void Emit(string signalId)
        {
            // A null output, such as an unconfigured gate, makes emitting a no-op.
            if (string.IsNullOrWhiteSpace(signalId) || Instance == null)
            {
                return;
            }
            StructureSignalRuntime.EmitTriggerOutput(signalId, Instance.Id, transform.position, Instance.Width, Instance.Height);
        }

        private void OnDestroy()
        {
            // Unity runs this when the holder is destroyed, so dispatch stops reaching the node
            // and a finished instance can be freed.
            StructureTriggerRuntime.RemoveNode(this);
        }
    }

    internal static class StructureTriggerRuntime
    {
        public const string TriggerObjectId = "idtrigger";
        public const string TypeKey = "triggerType";

        internal sealed class PlacementInstance
        {
            public int Id;
            public Vector2 WorldBase;
            public int Width;
            public int Height;
            public bool Finished;
            public readonly Dictionary<int, GameObject> ObjectsByCell = new Dictionary<int, GameObject>();
            /// <summary>
            /// Keyed by normalized ids, so every read and write goes through Normalize.
            /// </summary>
            public readonly Dictionary<string, bool> Levels = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            public readonly List<StructureTriggerNode> Nodes = new List<StructureTriggerNode>();

            public bool GetLevel(string signalId)
            {
                // A signal that was never set reads as false.
                return !string.IsNullOrWhiteSpace(signalId) && Levels.TryGetValue(Normalize(signalId), out bool v) && v;
            }

            public void SetLevel(string signalId, bool level)
            {
                if (string.IsNullOrWhiteSpace(signalId))
                {
                    return;
                }
                Levels[Normalize(signalId)] = level;
            }

            public bool Contains(Vector2 worldPos)
            {
                // Bounds are padded by half a unit on each side. For example, WorldBase (10,5)
                // with width 3 and height 2 accepts x from 9.5 to 13.5 and y from 4.5 to 7.5.
                return worldPos.x >= WorldBase.x - 0.5f && worldPos.x <= WorldBase.x + Width + 0.5f
                       && worldPos.y >= WorldBase.y - 0.5f && worldPos.y <= WorldBase.y + Height + 0.5f;
            }
        }

        private static readonly Dictionary<int, PlacementInstance> Instances = new Dictionary<int, PlacementInstance>();
        /// <summary>
        /// Pre-incremented, so the first id is 1, and ResolveTargetInstances treats any id above 0
        /// as a real placement id.
        /// </summary>
        private static int nextInstanceId;
        /// <summary>
        /// Read from PlayerPrefs once, when the class is first initialized; a stored 1 means true.
        /// </summary>
        public static bool AllowCommandTriggers = PlayerPrefs.GetInt("MoreStructures_AllowCommandTriggers", 0) == 1;

        internal static string Normalize(string signalId)
        {
            // Null becomes an empty string, which callers reject as blank.
            return (signalId ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Registers a new placement; ID triggers spawned for it attach to this instance. EndPlacement drops the entry
        /// when the placement had no triggers.
        /// </summary>
        public static int BeginPlacement(Vector2 worldBase, int width, int height)
        {
            int id = ++nextInstanceId;
            Instances[id] = new PlacementInstance
            {
                Id = id,
                WorldBase = worldBase,
                Width = Math.Max(1, width),
                Height = Math.Max(1, height)
            };
            return id;
        }

        public static void EndPlacement(int instanceId)
        {
            if (!Instances.TryGetValue(instanceId, out PlacementInstance instance))
            {
                return;
            }

            // Set before initializing so that any node spawned after this point is initialized at
            // once by SpawnTrigger.
            instance.Finished = true;
            if (instance.Nodes.Count == 0)
            {
                Instances.Remove(instanceId);
                return;
            }

            // Loops over a copy so nodes can leave the list during the loop without breaking
            // enumeration.
            foreach (StructureTriggerNode node in instance.Nodes.ToArray())
            {
                if (node == null || node.Trigger == null)
                {
                    continue;
                }
                // One trigger that throws is logged, and the remaining nodes still initialize.
                try
                {
                    node.Trigger.Initialize(node);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[MoreStructures] ID trigger '" + node.TypeId + "' failed to initialize: " + ex.Message);
                }
            }
        }

        public static void RecordSpawned(int instanceId, StructureEntityDef def, GameObject obj)
        {
            if (obj == null || def == null || !Instances.TryGetValue(instanceId, out PlacementInstance instance))
            {
                return;
            }

            int cellIndex = CellIndexFor(instance, def);
            // An existing tag is reused and overwritten, so respawning onto the same object
            // retargets it to this placement.
            StructurePlacementTag tag = obj.GetComponent<StructurePlacementTag>();
            if (tag == null)
            {
                tag = obj.AddComponent<StructurePlacementTag>();
            }
            tag.InstanceId = instanceId;
            tag.CellIndex = cellIndex;
            // Objects outside the grid are still tagged, but they are not indexed by cell.
            if (cellIndex >= 0)
            {
                instance.ObjectsByCell[cellIndex] = obj;
            }
        }

        public static bool IsTriggerEntity(string itemId)
        {
            return string.Equals(itemId?.Trim(), TriggerObjectId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates and configures one trigger node from its structure-entry properties, then initializes it when its
        /// placement has already finished spawning.
        /// </summary>
        public static void SpawnTrigger(int instanceId, StructureEntityDef def, Vector2 pos)
        {
            if (MoreStructuresMpCompat.IsRemoteClient)
            {
                return;
            }
            if (def == null || !Instances.TryGetValue(instanceId, out PlacementInstance instance))
            {
                return;
            }

            var props = def.CustomProperties ?? new Dictionary<string, string>();
            // A missing key leaves typeKey null, so Create returns null and the warning path runs.
            props.TryGetValue(TypeKey, out string typeKey);
            IStructureTrigger trigger = StructureTriggerRegistry.Create(typeKey);
            if (trigger == null)
            {
                UnityEngine.Debug.LogWarning("[MoreStructures] Unknown ID trigger type '" + typeKey + "'.");
                return;
            }

            GameObject go = new GameObject("MoreStructures_IdTrigger_" + typeKey);
            go.transform.position = pos;
            // Parent the holder under the world grid and mark it as local to this client.
            if (WorldGeneration.world != null && WorldGeneration.world.worldGrid != null)
            {
                go.transform.SetParent(WorldGeneration.world.worldGrid.transform, true);
            }
            MoreStructuresMpCompat.MarkLocalObject(go);

            StructureTriggerNode node = go.AddComponent<StructureTriggerNode>();
            node.Instance = instance;
            node.CellIndex = CellIndexFor(instance, def);
            node.TypeId = typeKey.Trim().ToLowerInvariant();
            node.Trigger = trigger;
            // Configure must run before InputIds is read, because the input ids come from the
            // properties it parses.
            trigger.Configure(node, props);
            foreach (string inputId in trigger.InputIds)
            {
                if (!string.IsNullOrWhiteSpace(inputId))
                {
                    node.Inputs.Add(Normalize(inputId));
                }
            }
            instance.Nodes.Add(node);
            // Nodes spawned while placement is still running wait for EndPlacement to initialize
            // them.
            if (instance.Finished)
            {
                trigger.Initialize(node);
            }
        }

        internal static void RemoveNode(StructureTriggerNode node)
        {
            PlacementInstance instance = node != null ? node.Instance : null;
            if (instance == null)
            {
                return;
            }
            instance.Nodes.Remove(node);
            // Only finished instances are dropped, so a placement that is still spawning keeps its
            // entry even while it has no nodes.
            if (instance.Finished && instance.Nodes.Count == 0)
            {
                Instances.Remove(instance.Id);
            }
        }

        public static void OnSignalDispatched(string signalId, StructureSignalContext context)
        {
            // With nothing registered there is no work to do; remote clients leave trigger logic
            // to the host.
            if (Instances.Count == 0 || MoreStructuresMpCompat.IsRemoteClient)
            {
                return;
            }
            string id = Normalize(signalId);
            if (id.Length == 0)
            {
                return;
            }

            List<PlacementInstance> targets = ResolveTargetInstances(context);
            foreach (PlacementInstance instance in targets)
            {
                // Toggle from the current level.
                bool newLevel = !instance.GetLevel(id);
                instance.SetLevel(id, newLevel);
                foreach (StructureTriggerNode node in instance.Nodes.ToArray())
                {
                    if (node == null || node.Trigger == null || !node.Inputs.Contains(id))
                    {
                        continue;
                    }
                    try
                    {
                        // Called only after SetLevel, so a trigger that reads stored levels sees
                        // the updated value.
                        node.Trigger.OnInput(node, id, newLevel);
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogWarning("[MoreStructures] ID trigger '" + node.TypeId + "' failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the exact placement id, then the source object's placement tag, then bounds matching on the source position.
        /// </summary>
        private static List<PlacementInstance> ResolveTargetInstances(StructureSignalContext context)
        {
            var result = new List<PlacementInstance>();
            // An explicit id is final: if that instance is gone the result is empty, with no
            // fallback to the tag or bounds.
            if (context != null && context.PlacementInstanceId > 0)
            {
                if (Instances.TryGetValue(context.PlacementInstanceId, out PlacementInstance byId))
                {
                    result.Add(byId);
                }
                return result;
            }

            StructurePlacementTag tag = context?.SourceObject != null
                ? context.SourceObject.GetComponentInParent<StructurePlacementTag>()
                : null;
            if (tag != null)
            {
                // A tagged source object likewise resolves only to its own placement.
                if (Instances.TryGetValue(tag.InstanceId, out PlacementInstance byTag))
                {
                    result.Add(byTag);
                }
                return result;
            }

            foreach (PlacementInstance instance in Instances.Values)
            {
                // Without a context or a source position, every instance is targeted; otherwise
                // only those whose padded bounds contain the position.
                if (context == null || !context.SourcePosition.HasValue || instance.Contains(context.SourcePosition.Value))
                {
                    result.Add(instance);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a structure-local grid position to a flat cell index: (height - 1 - grid.y) * width + grid.x.
        /// </summary>
        private static int CellIndexFor(PlacementInstance instance, StructureEntityDef def)
        {
            if (def.GridX < 0 || def.GridY < 0)
            {
                return -1;
            }
            // Rows are counted from the top. For example, with width 4 and height 3, GridY 0 and
            // GridX 2 give row 2 and index 10, and GridY 2 gives row 0 and index 2. A GridY of 3
            // or more gives a negative row and -1.
            int row = instance.Height - 1 - def.GridY;
            return row >= 0 ? row * instance.Width + def.GridX : -1;
        }

        public static bool TryGetInstanceSize(int instanceId, out int width, out int height)
        {
            // Callers get a 1 by 1 size when the instance is unknown.
            width = height = 1;
            if (!Instances.TryGetValue(instanceId, out PlacementInstance instance))
            {
                return false;
            }
            width = instance.Width;
            height = instance.Height;
            return true;
        }

        internal static string Get(Dictionary<string, string> props, string key)
        {
            // Blank values count as missing and come back as null; any other value is trimmed.
            return props != null && props.TryGetValue(key, out string v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        }
    }

    /// <summary>
    /// Initialize writes the starting result as the output level without emitting. After that,
    /// OnInput emits the output only when the result changes, not on every input.
    /// </summary>
    internal sealed class GateTrigger : IStructureTrigger
    {
        private readonly string type;
        private string inputA;
        private string inputB;
        private string output;
        private bool lastResult;
        public GateTrigger(string type)
        {
            this.type = type;
        }

        public IEnumerable<string> InputIds
        {
            get
            {
                if (inputA != null) yield return inputA;
                // A "not" gate ignores inputB even when it is configured.
                if (inputB != null && type != "not") yield return inputB;
            }
        }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            inputA = StructureTriggerRuntime.Get(props, "inputA");
            inputB = StructureTriggerRuntime.Get(props, "inputB");
            output = StructureTriggerRuntime.Get(props, "output");
        }

        public void Initialize(StructureTriggerNode node)
        {
            lastResult = Evaluate(node);
            if (output != null)
            {
                node.Instance.SetLevel(output, lastResult);
            }
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            // The result comes from stored levels, not from the signalId and level arguments.
            bool result = Evaluate(node);
            if (result == lastResult)
            {
                return;
            }
            lastResult = result;
            // Emits the same signal id whether the result rose or fell.
            node.Emit(output);
        }

        private bool Evaluate(StructureTriggerNode node)
        {
            return EvaluateGate(type, node.GetLevel(inputA), node.GetLevel(inputB));
        }

        public static bool EvaluateGate(string type, bool a, bool b)
        {
            switch (type)
            {
                case "and": return a && b;
                case "or": return a || b;
                case "nand": return !(a && b);
                case "xor": return a ^ b;
                case "not": return !a;
                // An unknown type always evaluates to false.
                default: return false;
            }
        }
    }

    /// <summary>
    /// Reads its single input from the "inputA" key. Because dispatch flips the level, only every
    /// other dispatch of the input emits: the first arrives as true and emits, and the second
    /// arrives as false and does nothing.
    /// </summary>
    internal sealed class ToggleTrigger : IStructureTrigger
    {
        private string input;
        private string output;

        public IEnumerable<string> InputIds
        {
            get { if (input != null) yield return input; }
        }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            input = StructureTriggerRuntime.Get(props, "inputA");
            output = StructureTriggerRuntime.Get(props, "output");
        }

        /// <summary>
        /// Has no starting state and never writes the output's level.
        /// </summary>
        public void Initialize(StructureTriggerNode node)
        {
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            if (level)
            {
                node.Emit(output);
            }
        }
    }
}
