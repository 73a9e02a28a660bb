// Stand-in for the Unity engine (UnityEngine): objects, their lifetime, Instantiate as a deep copy,
// Destroy at frame end, and the rule that a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public partial class Object
    {
        private static int _nextId = 1;
        /// <summary>Every live object, scene objects and assets alike (Resources.FindObjectsOfTypeAll).</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id;
        private string _name = string.Empty;
        internal bool destroyed;

        public Object()
        {
            _id = _nextId++;
            Live.Add(this);
        }

        public virtual string name { get { return _name; } set { _name = value ?? string.Empty; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && destroyed);
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        internal virtual void OnObjectDestroyed() { }

        // ---- Destroy --------------------------------------------------------------------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            Engine.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so assets are destroyed like any
        /// other object; Unity refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            DestroyNow(obj);
        }
        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is Component c && !(obj is Transform))
            {
                c.DestroyComponent();
                return;
            }
            if (obj is Transform t) obj = t.gameObject;
            if (obj is GameObject go)
            {
                go.DestroyGameObject();
                return;
            }
            obj.destroyed = true;
            Live.Remove(obj);
            obj.OnObjectDestroyed();
        }
        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>
        /// In this stub the body is empty and nothing is marked, whereas Unity keeps the target's
        /// root GameObject alive through later scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Find -----------------------------------------------------------------------------
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return Live.OfType<T>().Where(o => !o.destroyed && IsSceneObject(o, includeInactive)).ToArray();
        }
        private static bool IsSceneObject(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return false;
            if (!go.InScene) return false;
            return includeInactive || go.activeInHierarchy;
        }

        // ---- Instantiate ----------------------------------------------------------------------
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original) => Instantiate(original, null, false);

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (original is Material material) return new Material(material) { name = material.name + "(Clone)" };
            if (sourceGo == null)
            {
                Object copy = (Object)CloneCopier.CreateInstance(original.GetType());
                CloneCopier.CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneCopier.CloneHierarchy(sourceGo, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component)
                    CloneCopier.CopyFields(pair.Key, pair.Value, map);
            clone.name = sourceGo.name + "(Clone)";
            Transform src = sourceGo.transform;
            if (parent != null)
            {
                clone.transform.SetParent(parent, false);
                // Only world position and rotation are carried over here; scale stays the source's
                // local scale, whereas Unity keeps the full world transform, scale included, when
                // instantiating in world space.
                if (worldPositionStays)
                {
                    clone.transform.position = src.position;
                    clone.transform.rotation = src.rotation;
                }
            }
            clone.ActivateTree();
            return original is GameObject ? clone : map[original];
        }
    }

    /// <summary>Unity's serialization copy, as Instantiate makes it: public and [SerializeField]
    /// fields are copied, references into the copied hierarchy point into the copy, runtime state
    /// (private fields, dictionaries, delegates, event listeners) starts fresh.</summary>
    internal static class CloneCopier
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static object CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, false, source.transform is RectTransform);
            clone.SetActiveSelfSilently(source.activeSelf);
            clone.layer = source.layer;
            clone.tag = source.tag;
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.CopyLocalFrom(source.transform);
            foreach (Component c in source.ComponentList)
            {
                if (c is Transform) continue;
                Component copy = clone.AttachNewComponent(c.GetType(), false);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.AttachTo(clone.transform);
            }
            return clone;
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (FieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializable(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            FieldCache[type] = fields;
            return fields;
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // UnityEvent fields are skipped here, so a copy keeps whatever its own constructor or
            // field initializers give it; Unity serializes a UnityEvent's persistent listeners and
            // carries them into the copy.
            if (typeof(Events.UnityEventBase).IsAssignableFrom(t)) return false;
            // An element type that is itself an array or a List passes this check, so jagged
            // arrays and lists of lists are copied here; Unity does not serialize such nested
            // collections.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType) return false;
            if (t.IsInterface || t.IsAbstract) return false;
            // Any struct passes here; Unity serializes a custom struct only when it is marked
            // [Serializable].
            return t.IsValueType || t.IsSerializable;
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            // A null field stays null in the copy here; Unity's serializer writes a default
            // instance for a null field of a custom serializable class and an empty array or list
            // for a null collection.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (t.IsValueType && t.Namespace == "UnityEngine") return value;
            object inner = CreateInstance(t);
            CopyFields(value, inner, map);
            return inner;
        }
    }
}
