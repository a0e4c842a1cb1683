/*
 * Implements structure triggers that react to an input signal: running console commands, toggling
 * buildings between two positions, repeating, delaying or randomly routing a signal, and spawning
 * entities. Each trigger reads its settings from a string property map in Configure and exposes at
 * most one input through InputIds, none when 'input' is unset. Initialize does nothing in every
 * trigger here, and OnInput ignores the signal level. Coroutine-based triggers run on the owning
 * node and send their results back through node.Emit. MoveTrigger.ParseFloat is the shared number
 * parser, which the other triggers and the light code reuse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Custom_Structures
{
    // Runs console commands (separated by ';' or new lines) when its input fires.
    internal sealed class CommandTrigger : IStructureTrigger
    {
        /// <summary>
        /// Resolved once for all command triggers; executeCommandResolved stays true even when the
        /// lookup found nothing, so the reflection search is never repeated and the fallback path
        /// is used from then on.
        /// </summary>
        private static System.Reflection.MethodInfo executeCommandMethod;
        private static bool executeCommandResolved;

        private string input;
        private string command;

        public IEnumerable<string> InputIds { get { if (input != null) { yield return input; } } }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            input = StructureTriggerRuntime.Get(props, "input");
            command = StructureTriggerRuntime.Get(props, "command");
        }

        public void Initialize(StructureTriggerNode node)
        {
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            // Without a command the trigger is inert; the mod option check comes next, so a
            // disabled setting logs each skipped command.
            if (command == null)
            {
                return;
            }
            if (!StructureTriggerRuntime.AllowCommandTriggers)
            {
                Debug.Log("[MoreStructures] Command trigger skipped (disabled in mod options): " + command);
                return;
            }
            ConsoleScript console = ConsoleScript.instance;
            if (console == null)
            {
                return;
            }
            // Splitting on ';' and '\n' and then trimming also strips '\r' and spaces, so "a;
            // b\r\nc" runs "a", "b" and "c" in that order; lines that trim to nothing are skipped.
            foreach (string raw in command.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                RunLine(console, line);
            }
        }

        private static void RunLine(ConsoleScript console, string line)
        {
            if (!executeCommandResolved)
            {
                executeCommandResolved = true;
                executeCommandMethod = typeof(ConsoleScript).GetMethod(
                    "ExecuteCommand",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string) },
                    null);
            }
            // Calls the console's own ExecuteCommand(string), public or not, when it exists;
            // otherwise the line goes to the helper library's console runner.
            if (executeCommandMethod != null)
            {
                executeCommandMethod.Invoke(console, new object[] { line });
            }
            else
            {
                CUCoreLib.Helpers.CUCoreUtils.ConsoleRunCommand(console, line);
            }
        }
    }

    // Toggles a whole group of placed buildings between their origin and an offset
    internal sealed class MoveTrigger : IStructureTrigger
    {
        private string input;
        /// <summary>
        /// Cell indices looked up in the instance's ObjectsByCell map when the trigger fires;
        /// negative or non-numeric entries are dropped during Configure.
        /// </summary>
        private readonly List<int> targetCells = new List<int>();
        private Vector2 offset;
        private float speed;

        public IEnumerable<string> InputIds { get { if (input != null) { yield return input; } } }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            input = StructureTriggerRuntime.Get(props, "input");
            // distance may be negative, which reverses the chosen direction; a missing or unknown
            // direction falls back to up, and speed is held at 0.1 or more.
            float distance = ParseFloat(StructureTriggerRuntime.Get(props, "distance"), 1f);
            speed = Mathf.Max(0.1f, ParseFloat(StructureTriggerRuntime.Get(props, "speed"), 4f));
            switch ((StructureTriggerRuntime.Get(props, "direction") ?? "up").ToLowerInvariant())
            {
                case "down": offset = new Vector2(0f, -distance); break;
                case "left": offset = new Vector2(-distance, 0f); break;
                case "right": offset = new Vector2(distance, 0f); break;
                default: offset = new Vector2(0f, distance); break;
            }
            string targets = StructureTriggerRuntime.Get(props, "targets");
            if (targets == null)
            {
                return;
            }
            foreach (string part in targets.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cell) && cell >= 0)
                {
                    targetCells.Add(cell);
                }
            }
        }

        public void Initialize(StructureTriggerNode node)
        {
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            for (int i = 0; i < targetCells.Count; i++)
            {
                // Cells with no placed object, destroyed objects and anything without a
                // BuildingEntity are skipped, the last with a log line.
                if (!node.Instance.ObjectsByCell.TryGetValue(targetCells[i], out GameObject target))
                {
                    continue;
                }
                if (target == null)
                {
                    continue;
                }
                if (target.GetComponent<BuildingEntity>() == null)
                {
                    Debug.Log("[MoreStructures] Move trigger skipped non-building target '" + target.name + "'.");
                    continue;
                }
                ShuttleMovement movement = target.GetComponent<ShuttleMovement>();
                // Origin is captured only when the movement component is first added, so later
                // triggers keep the first recorded origin while Offset and Speed are overwritten
                // each time.
                if (movement == null)
                {
                    movement = target.AddComponent<ShuttleMovement>();
                    movement.Origin = target.transform.position;
                }
                movement.Offset = offset;
                movement.Speed = speed;
                movement.Retrigger = true;
                // IsOffset flips on every input, so an even number of inputs leaves it at its
                // starting value.
                movement.IsOffset = !movement.IsOffset;
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" is read and "1,5" falls back; null, NaN and
        /// infinities also return fallback.
        /// </summary>
        internal static float ParseFloat(string raw, float fallback)
        {
            if (raw != null && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                && !float.IsNaN(value) && !float.IsInfinity(value))
            {
                return value;
            }
            return fallback;
        }
    }

    // On input, emits output immediately and then after every interval. count <= 0 means endless.
    internal sealed class RepeatTrigger : IStructureTrigger
    {
        private string input;
        private string output;
        private float interval;
        private int count;
        /// <summary>
        /// Non-null while a repeat run is active; OnInput uses it to make a second input cancel the
        /// run instead of starting another.
        /// </summary>
        private Coroutine running;

        public IEnumerable<string> InputIds { get { if (input != null) { yield return input; } } }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            input = StructureTriggerRuntime.Get(props, "input");
            output = StructureTriggerRuntime.Get(props, "output");
            interval = Mathf.Max(0.05f, MoveTrigger.ParseFloat(StructureTriggerRuntime.Get(props, "interval"), 1f));
            // count is rounded and kept at zero or more, so "-2" becomes 0 and repeats without
            // end; interval is held at 0.05 s or more.
            count = Mathf.Max(0, Mathf.RoundToInt(MoveTrigger.ParseFloat(StructureTriggerRuntime.Get(props, "count"), 3f)));
        }

        public void Initialize(StructureTriggerNode node)
        {
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            if (running != null)
            {
                node.StopCoroutine(running);
                running = null;
                return;
            }
            running = node.StartCoroutine(Run(node));
        }

        private IEnumerator Run(StructureTriggerNode node)
        {
            int fired = 0;
            // Emits before each wait, so count 3 with interval 1 emits at 0, 1 and 2 seconds and
            // clears running after the third wait, at about 3 seconds.
            while (count == 0 || fired < count)
            {
                node.Emit(output);
                yield return new WaitForSeconds(interval);
                fired++;
            }
            running = null;
        }
    }

    // Emits output after a delay
    internal sealed class DelayTrigger : IStructureTrigger
    {
        private string input;
        private string output;
        private float delay;

        public IEnumerable<string> InputIds { get { if (input != null) { yield return input; } } }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            input = StructureTriggerRuntime.Get(props, "input");
            output = StructureTriggerRuntime.Get(props, "output");
            delay = Mathf.Max(0f, MoveTrigger.ParseFloat(StructureTriggerRuntime.Get(props, "delay"), 1f));
        }

        public void Initialize(StructureTriggerNode node)
        {
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            // Every input starts its own coroutine and nothing cancels earlier ones, so two inputs
            // 0.3 s apart with delay 1 emit twice, at 1 s and 1.3 s.
            node.StartCoroutine(Run(node));
        }

        private IEnumerator Run(StructureTriggerNode node)
        {
            yield return new WaitForSeconds(delay);
            node.Emit(output);
        }
    }

    // Emits one randomly chosen output per input
    internal sealed class RandomTrigger : IStructureTrigger
    {
        private string input;
        private readonly List<string> outputs = new List<string>();

        public IEnumerable<string> InputIds { get { if (input != null) { yield return input; } } }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            input = StructureTriggerRuntime.Get(props, "input");
            string raw = StructureTriggerRuntime.Get(props, "outputs");
            if (raw == null)
            {
                return;
            }
            // Repeated names stay in the list, so "a,a,b" picks a two times in three.
            foreach (string part in raw.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                outputs.Add(part.Trim());
            }
        }

        public void Initialize(StructureTriggerNode node)
        {
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            if (outputs.Count == 0)
            {
                return;
            }
            // Random.Range with integer bounds excludes the upper bound, so the index always falls
            // inside the list.
            node.Emit(outputs[UnityEngine.Random.Range(0, outputs.Count)]);
        }
    }

    // On input, spawns entities at the block's position (offset). Counts are capped.
    internal sealed class SpawnTrigger : IStructureTrigger
    {
        private const int MaxCount = 50;

        private string input;
        private string entityId;
        private int count;
        private Vector2 offset;

        public IEnumerable<string> InputIds { get { if (input != null) { yield return input; } } }

        public void Configure(StructureTriggerNode node, Dictionary<string, string> props)
        {
            input = StructureTriggerRuntime.Get(props, "input");
            entityId = StructureTriggerRuntime.Get(props, "entity");
            // Rounded, then clamped to 1..MaxCount, so "0" spawns one and "120" spawns 50; offsets
            // default to zero.
            count = Mathf.Clamp(Mathf.RoundToInt(MoveTrigger.ParseFloat(StructureTriggerRuntime.Get(props, "count"), 1f)), 1, MaxCount);
            offset = new Vector2(
                MoveTrigger.ParseFloat(StructureTriggerRuntime.Get(props, "offsetX"), 0f),
                MoveTrigger.ParseFloat(StructureTriggerRuntime.Get(props, "offsetY"), 0f));
        }

        public void Initialize(StructureTriggerNode node)
        {
        }

        public void OnInput(StructureTriggerNode node, string signalId, bool level)
        {
            if (entityId == null)
            {
                return;
            }
            Vector2 position = (Vector2)node.transform.position + offset;
            // All copies spawn at the same point: the node's position plus the configured offset.
            for (int i = 0; i < count; i++)
            {
                StructureHelper.SpawnWorldgenEntity(entityId, position, null);
            }
        }
    }
}
