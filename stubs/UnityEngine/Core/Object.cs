// Stand-in for Unity's UnityEngine.Object: identity, Unity's null rule (a destroyed object equals null),
// Instantiate (a clone of a GameObject tree with references inside the tree remapped), Destroy and the finders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        internal bool destroyed;

        public HideFlags hideFlags { get; set; }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.destroyed;
            var bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => _id;

        // ── Destroy ──────────────────────────────────────────────────────────

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, whereas Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ── Finders ──────────────────────────────────────────────────────────

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Engine.LiveObjects(typeof(T), includeInactive).Cast<T>().ToArray();

        /// <summary>
        /// sortMode is ignored, so Unity's InstanceID ordering is never applied.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);

        public static Object[] FindObjectsOfType(Type type) => Engine.LiveObjects(type, false).ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Engine.LiveObjects(type, includeInactive).ToArray();

        // ── Instantiate ──────────────────────────────────────────────────────

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            // instantiateInWorldSpace is ignored, because Clone always parents with
            // SetParent(parent, false) and keeps the original's local position. Unity, when it is
            // true, keeps the world position instead.
            var clone = (T)Clone(original, parent);
            return clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = (T)Clone(original, parent, inactiveUntilPlaced: true);
            var go = clone as GameObject ?? (clone as Component)?.gameObject;
            if (go != null)
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
                Engine.Activate(go);
            }
            return clone;
        }

        public static Object Instantiate(Object original) => Clone(original, null);

        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Instantiate<Object>(original, position, rotation, null);

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            copy.destroyed = false;
            return copy;
        }

        private static Object Clone(Object original, Transform parent, bool inactiveUntilPlaced = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // MemberwiseClone makes the copy share reference-type fields, such as lists, with
                // the original, whereas Unity's Instantiate copies serialized data into the new
                // object.
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var cloneGo = CloneTree(sourceGo, map);
            cloneGo.name = sourceGo.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Value is Component c) RemapFields(c, map);

            if (parent != null) cloneGo.transform.SetParent(parent, false);
            if (!inactiveUntilPlaced) Engine.Activate(cloneGo);
            return original is GameObject ? cloneGo : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = (GameObject)source.ShallowCopy();
            go.components = new List<Component>();
            go.dontDestroyOnLoad = false;
            go.isAsset = false;
            Engine.Register(go);
            map[source] = go;
            foreach (var component in source.components)
            {
                var copy = (Component)component.ShallowCopy();
                copy.gameObject = go;
                copy.awoken = false;
                copy.started = false;
                go.components.Add(copy);
                map[component] = copy;
            }
            var t = (Transform)map[source.transform];
            t.parentTransform = null;
            t.children = new List<Transform>();
            foreach (var child in source.transform.children)
            {
                var childGo = CloneTree(child.gameObject, map);
                childGo.transform.parentTransform = t;
                t.children.Add(childGo.transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return FieldCache[type] = list.ToArray();
        }

        private static void RemapFields(Component component, Dictionary<object, object> map)
        {
            // Fields of other reference types, such as instances of serializable classes, stay
            // shared between the original and the clone, while Unity copies serialized data for
            // each clone.
            if (component is Transform) return;
            foreach (var field in FieldsOf(component.GetType()))
            {
                var value = field.GetValue(component);
                if (value == null || value is string) continue;
                if (value is Object o)
                {
                    if (map.TryGetValue(o, out var mapped)) field.SetValue(component, mapped);
                }
                else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                {
                    var copy = (Array)array.Clone();
                    for (var i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                    field.SetValue(component, copy);
                }
                else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var e in list)
                        copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                    field.SetValue(component, copy);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, while Unity's CreateInstance also calls Awake and
        /// OnEnable and needs no public parameterless constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
