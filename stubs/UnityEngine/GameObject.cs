// Stand-in for the Unity engine (UnityEngine): game objects, components, activation and lookup.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;
        /// <summary>Prefab assets (bundle contents, the game's prefabs) are not in the scene: no
        /// Awake, Update or other messages run on them.</summary>
        internal bool IsAsset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, false) { }
        public GameObject(string name, params Type[] components) : this(name, false, components) { }
        private GameObject(string name, bool asset, Type[] components) : this(name, asset, components.Any(c => typeof(RectTransform).IsAssignableFrom(c)))
        {
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }
        internal GameObject(string name, bool asset, bool rect)
        {
            this.name = name;
            IsAsset = asset;
            _transform = rect ? new RectTransform() : new Transform();
            _transform.Bind(this);
            ComponentList.Add(_transform);
        }

        /// <summary>Stand-in helper: a prefab asset, outside the scene, as an asset bundle or the
        /// game's own prefab tables hold it.</summary>
        public static GameObject CreateAsset(string name, params Type[] components) => new GameObject(name, true, components);

        public Transform transform => _transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any number is accepted here, whereas Unity allows only layers 0 to 31 and reports an
        /// error for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set as a tag in this stub, whereas Unity throws when the tag is not
        /// defined in the project's tags.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        /// <summary>In the scene (not under a prefab asset) and active: messages run.</summary>
        internal bool Running => activeInHierarchy && !_transform.root.gameObject.IsAsset;
        internal bool InScene => !_transform.root.gameObject.IsAsset;
        public bool isStatic { get; set; }

        internal void SetActiveSelfSilently(bool value) => _activeSelf = value;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = Running;
            _activeSelf = value;
            bool now = Running;
            if (!was && now) ActivateTree();
            else if (was && !now) DeactivateTree();
        }

        /// <summary>Runs Awake (once) and OnEnable on every component that has become active.</summary>
        internal void ActivateTree()
        {
            if (!Running) return;
            foreach (Component c in ComponentList.ToArray()) c.OnBecameActive();
            foreach (Transform child in _transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.ActivateTree();
        }

        internal void DeactivateTree()
        {
            foreach (Transform child in _transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.DeactivateTree();
            foreach (Component c in ComponentList.ToArray()) c.OnBecameInactive();
        }

        internal void DestroyGameObject()
        {
            if (destroyed) return;
            if (Running) DeactivateTree();
            foreach (Transform child in _transform.Children.ToArray()) child.gameObject.DestroyGameObject();
            foreach (Component c in ComponentList.ToArray())
            {
                if (c is MonoBehaviour mb && mb.Awoken) mb.SendMessageToSelf("OnDestroy");
                c.MarkDestroyed();
            }
            _transform.DetachFromParent();
            MarkDestroyed();
        }

        // ---- components -----------------------------------------------------------------------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(_transform is RectTransform))
            {
                // Unity swaps the Transform for a RectTransform.
                var rect = new RectTransform();
                rect.Bind(this);
                rect.CopyLocalFrom(_transform);
                _transform.HandOverTo(rect);
                ComponentList[ComponentList.IndexOf(_transform)] = rect;
                _transform.MarkDestroyed();
                _transform = rect;
                return rect;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return _transform;
            // The component is created, bound and activated with no check of its RequireComponent
            // attributes, so unlike Unity, no required components are added alongside it.
            return AttachNewComponent(type, true);
        }

        internal Component AttachNewComponent(Type type, bool activate)
        {
            Component c = (Component)CloneCopier.CreateInstance(type);
            c.Bind(this);
            ComponentList.Add(c);
            if (activate && Running) c.OnBecameActive();
            return c;
        }

        internal void RemoveComponent(Component c) => ComponentList.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => ComponentList.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => ComponentList.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            CollectInChildren(type, includeInactive, result);
            return result.ToArray();
        }
        private void CollectInChildren(Type type, bool includeInactive, List<Component> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            result.AddRange(ComponentList.Where(c => type.IsInstanceOfType(c) && !c.destroyed));
            foreach (Transform child in _transform.Children) child.gameObject.CollectInChildren(type, includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (Transform t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }

        public static GameObject Find(string name)
        {
            return Live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.Running &&
                (g.name == name || g.transform.GetPath().EndsWith("/" + name.TrimStart('/'), StringComparison.Ordinal)));
        }
    }

    public partial class Component : Object
    {
        private GameObject _gameObject;
        internal void Bind(GameObject go) => _gameObject = go;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get { return _gameObject != null ? _gameObject.name : base.name; } set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get { return _gameObject.tag; } set { _gameObject.tag = value; } }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        internal virtual void OnBecameActive() { }
        internal virtual void OnBecameInactive() { }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.Enabled && gameObject.Running) OnBecameInactive();
            if (this is MonoBehaviour mb && mb.Awoken) mb.SendMessageToSelf("OnDestroy");
            _gameObject.RemoveComponent(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Enabled => _enabled;
        internal void SetEnabledSilently(bool value) => _enabled = value;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject == null || !gameObject.Running) return;
                if (value) OnBehaviourEnabled(); else OnBehaviourDisabled();
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.Running;
        internal virtual void OnBehaviourEnabled() { }
        internal virtual void OnBehaviourDisabled() { }
    }
}
