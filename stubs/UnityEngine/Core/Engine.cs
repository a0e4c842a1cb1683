// The stand-in engine's frame loop (not a Unity type): it keeps the live objects, runs the lifecycle messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy), steps coroutines and destroys queued objects.
// The start calls Step() once a frame; the clock advances by a fixed step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        public const float FrameStep = 1f / 60f;

        internal static bool CreatingAssets;

        private static readonly List<GameObject> Objects = new();
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly List<(Object obj, float at)> DestroyQueue = new();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new();

        public static void Reset()
        {
            foreach (var go in Objects.ToList()) DestroyNow(go);
            Objects.Clear();
            Coroutines.Clear();
            DestroyQueue.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Input.StandInReset();
        }

        // ── Registry ─────────────────────────────────────────────────────────

        internal static void Register(GameObject go) => Objects.Add(go);

        public static IEnumerable<GameObject> AllGameObjects() =>
            Objects.Where(g => !g.destroyed && !g.StandInIsAsset).ToList();

        public static IEnumerable<GameObject> Roots() => AllGameObjects().Where(g => g.transform.parent == null);

        internal static int RootIndex(GameObject go) => Roots().ToList().IndexOf(go);

        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return AllGameObjects().Where(g => includeInactive || g.activeInHierarchy);
            return AllGameObjects()
                .Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components)
                .Where(c => type.IsInstanceOfType(c) && !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled));
        }

        /// <summary>Destroys every scene object not kept by DontDestroyOnLoad (a scene change).</summary>
        public static void UnloadScene()
        {
            foreach (var go in Roots().Where(g => !g.dontDestroyOnLoad)) DestroyNow(go);
        }

        // ── Messages ─────────────────────────────────────────────────────────

        private static MethodInfo FindMessage(Type type, string name)
        {
            if (MessageCache.TryGetValue((type, name), out var cached)) return cached;
            MethodInfo found = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition);
            return MessageCache[(type, name)] = found;
        }

        internal static void Call(Component c, string name)
        {
            if (c is not MonoBehaviour) return;
            var method = FindMessage(c.GetType(), name);
            if (method == null) return;
            try
            {
                var result = method.Invoke(c, null);
                if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void SendMessage(GameObject go, string methodName, object value, MonoBehaviour only = null)
        {
            foreach (var c in go.components.ToList())
            {
                if (c.destroyed || (only != null && c != only)) continue;
                for (var t = c.GetType(); t != null && t != typeof(object); t = t.BaseType)
                {
                    var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == (value == null ? 0 : 1));
                    if (m == null) continue;
                    try { m.Invoke(c, value == null ? null : new[] { value }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    break;
                }
            }
        }

        // ── Lifecycle ────────────────────────────────────────────────────────

        internal static void ComponentAdded(Component c)
        {
            if (c.gameObject.StandInIsAsset || !c.gameObject.activeInHierarchy) return;
            Awaken(c);
        }

        private static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Call(c, "Awake");
            if (!c.destroyed && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Call(c, "OnEnable");
        }

        /// <summary>Runs Awake and OnEnable on a newly placed tree that is active.</summary>
        public static void Activate(GameObject go)
        {
            if (go.StandInIsAsset || !go.activeInHierarchy) return;
            foreach (var g in go.Descendants(false).ToList())
            foreach (var c in g.components.ToList())
                Awaken(c);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (go.StandInIsAsset) return;
            foreach (var g in go.Descendants(true).ToList())
            {
                if (g != go && !g.activeSelf) continue;
                foreach (var c in g.components.ToList())
                {
                    if (active)
                    {
                        if (!c.awoken) Awaken(c);
                        else if (c is Behaviour b && b.enabled) Call(c, "OnEnable");
                    }
                    else
                    {
                        if (c.awoken && c is Behaviour b && b.enabled) Call(c, "OnDisable");
                        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    }
                }
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (b.gameObject == null || b.gameObject.StandInIsAsset || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken) { Awaken(b); return; }
            Call(b, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void QueueDestroy(Object obj, float delay) => DestroyQueue.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToList()) DestroyComponent(c, go.activeInHierarchy);
                    go.transform.parentTransform?.children.Remove(go.transform);
                    go.destroyed = true;
                    Objects.Remove(go);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject != null && c.gameObject.activeInHierarchy);
                    c.gameObject?.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                if (c.awoken && !c.gameObject.StandInIsAsset)
                {
                    if (active && mb.enabled) Call(c, "OnDisable");
                    Call(c, "OnDestroy");
                }
            }
            c.destroyed = true;
        }

        // ── Coroutines ───────────────────────────────────────────────────────

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.isActiveAndEnabled && !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            Coroutines.Remove(co);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in Coroutines.Where(c => c.owner == (object)owner && c.root == routine).ToList()) StopCoroutine(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in Coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList()) StopCoroutine(co);
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waitingOn)
            {
                case null: return !endOfFrame;
                case WaitForEndOfFrame: return endOfFrame;
                case WaitForSeconds: return !endOfFrame && Time.time >= co.resumeTime;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                // Any other yielded value resumes on the next frame here. This includes
                // WaitForFixedUpdate, which Unity resumes only after the next FixedUpdate.
                default: return !endOfFrame;
            }
        }

        private static void Advance(Coroutine co)
        {
            co.waitingOn = null;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    StopCoroutine(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitingOn = current;
                if (current is WaitForSeconds w) co.resumeTime = Time.time + w.seconds;
                return;
            }
            co.done = true;
            Coroutines.Remove(co);
        }

        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in Coroutines.ToList())
            {
                if (co.done || !Coroutines.Contains(co)) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                if (Ready(co, endOfFrame)) Advance(co);
            }
        }

        // ── The frame ────────────────────────────────────────────────────────

        private static List<MonoBehaviour> Running() =>
            AllGameObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .OfType<MonoBehaviour>().Where(b => b.enabled && !b.destroyed).ToList();

        /// <summary>Runs one frame on the simulated clock.</summary>
        public static void Step()
        {
            // The clock always moves by FrameStep, however much real time passed. In Unity,
            // deltaTime is the measured frame time. This loop also never calls FixedUpdate or
            // steps physics, which Unity does at a fixed rate.
            Time.unscaledDeltaTime = FrameStep;
            Time.unscaledTime += FrameStep;
            Time.deltaTime = FrameStep * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            var running = Running();
            foreach (var b in running)
            {
                if (b.started || b.destroyed || !b.isActiveAndEnabled) continue;
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in running)
                if (b.isActiveAndEnabled && b.started) Call(b, "Update");

            StepCoroutines(false);

            foreach (var b in Running())
                if (b.isActiveAndEnabled && b.started) Call(b, "LateUpdate");

            // Coroutines waiting on WaitForEndOfFrame resume here, before OnGUI runs. In Unity
            // they resume after rendering and OnGUI.
            StepCoroutines(true);

            // OnGUI redraws the immediate-mode GUI each frame.
            GUI.StandInDrawn.Clear();
            foreach (var b in Running())
                if (b.isActiveAndEnabled && b.started) Call(b, "OnGUI");

            // Queued destruction happens only at this point, after OnGUI. Unity carries out
            // Destroy after the Update loop and before rendering.
            foreach (var entry in DestroyQueue.Where(e => e.at <= Time.time).ToList())
            {
                DestroyQueue.Remove(entry);
                DestroyNow(entry.obj);
            }
            Input.StandInEndFrame();
        }
    }
}
