// Stand-in for the Unity engine (not a rebuild): GameObject and Component, headless.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        internal bool registered;
        bool selfActive = true;
        RectTransform rect;

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get { return rect; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return selfActive; } }
        public bool active { get { return activeInHierarchy; } set { SetActive(value); } }
        public bool activeInHierarchy
        {
            get { return !destroyed && selfActive && (rect.parent == null || rect.parent.gameObject.activeInHierarchy); }
        }
        public Scene scene { get { return keepOnLoad ? new Scene("DontDestroyOnLoad", -1) : SceneManager.GetActiveScene(); } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (Type t in types) AddComponent(t);
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            // Every GameObject here gets a RectTransform as its transform, while in Unity only UI
            // objects have one and the rest have a plain Transform; so a check such as "transform
            // is RectTransform" is true for every object in this stub.
            rect = new RectTransform();
            rect.Attach(this);
            components.Add(rect);
            if (register) Register();
        }

        internal void Register()
        {
            if (registered) return;
            registered = true;
            EngineHost.Track(this);
            foreach (Transform child in rect.children) child.gameObject.Register();
        }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool before = activeInHierarchy;
            selfActive = value;
            if (registered && before != activeInHierarchy) PropagateActive(activeInHierarchy);
        }

        internal void PropagateActive(bool nowActive)
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.ActiveChanged(nowActive);
            foreach (Transform child in rect.children.ToArray())
                if (child.gameObject.selfActive) child.gameObject.PropagateActive(nowActive);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return rect;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Component.FillEmptySerialized(c);
            components.Add(c);
            if (registered && activeInHierarchy && c is Behaviour b) b.ActiveChanged(true);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed); }
        public Component GetComponent(string type) { return components.FirstOrDefault(c => c.GetType().Name == type && !c.destroyed); }
        public T[] GetComponents<T>() { return components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.rect.children) Collect(child.gameObject, list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = rect; t != null; t = t.parent)
            {
                // This stub also looks at parents whose GameObject is inactive, whereas Unity's
                // GetComponentInParent by default skips inactive GameObjects.
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !c.Equals(null)) return c;
            }
            return default(T);
        }

        public bool CompareTag(string t) { return tag == t; }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver, false); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver, true); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { SendMessage(methodName, value, options, true); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options, false); }

        void SendMessage(string methodName, object value, SendMessageOptions options, bool hasValue)
        {
            bool received = false;
            // The stub delivers the message even when this GameObject is inactive, while Unity
            // sends no messages to inactive objects.
            foreach (Component c in components.ToArray())
            {
                if (!(c is MonoBehaviour)) continue;
                MethodInfo m = FindMethod(c.GetType(), methodName);
                if (m == null) continue;
                received = true;
                object[] args = m.GetParameters().Length == 0 ? new object[0] : new[] { value };
                EngineHost.Guard(() => m.Invoke(c, args));
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
                if (m != null) return m;
            }
            return null;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (GameObject root in EngineHost.AllObjects())
                {
                    if (root.transform.parent != null || root.name != parts[0] || !root.activeInHierarchy) continue;
                    Transform found = root.transform.Find(parts[1]);
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return EngineHost.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        /// <summary>
        /// A tag that is not defined anywhere just gives null in this stub, unlike Unity, which
        /// throws for a tag missing from the Tag Manager.
        /// </summary>
        public static GameObject FindWithTag(string tag) { return EngineHost.AllObjects().FirstOrDefault(g => g.tag == tag && g.activeInHierarchy); }
        public static GameObject FindGameObjectWithTag(string tag) { return FindWithTag(tag); }

        internal static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, false);
            copy.selfActive = source.selfActive;
            copy.layer = source.layer;
            copy.tag = source.tag;
            map[source] = copy;
            map[source.rect] = copy.rect;
            copy.rect.CopyLayout(source.rect);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.Attach(copy);
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.rect.children)
                CopyTree(child.gameObject, map).rect.SetParentRaw(copy.rect);
            return copy;
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) { owner = go; }

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public bool CompareTag(string t) { return owner.CompareTag(t); }
        public void SendMessage(string methodName) { owner.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { owner.SendMessage(methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { owner.SendMessage(methodName, value, options); }

        internal static bool IsSerialized(FieldInfo f)
        {
            return !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)
                && f.GetCustomAttribute<NonSerializedAttribute>() == null;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        /// Like Unity's serializer: serialized arrays, lists, strings and curves start empty, not null.
        internal static void FillEmptySerialized(Component c)
        {
            foreach (FieldInfo f in Fields(c.GetType()))
            {
                if (!IsSerialized(f) || f.GetValue(c) != null) continue;
                Type t = f.FieldType;
                if (t == typeof(string)) f.SetValue(c, "");
                else if (t.IsArray) f.SetValue(c, Array.CreateInstance(t.GetElementType(), 0));
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(t));
                else if (t == typeof(AnimationCurve)) f.SetValue(c, new AnimationCurve());
            }
        }

        /// Instantiate: serialized fields are copied, references into the copied tree point at the copies,
        /// events start with no runtime listeners.
        internal static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                if (!IsSerialized(f)) continue;
                object v = f.GetValue(from);
                if (v is Events.UnityEventBase) continue;
                f.SetValue(to, Remap(v, map));
            }
            // The stand-ins keep their serialized state in properties: copy those too.
            if (!(from is Transform))
                foreach (PropertyInfo p in from.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (p.DeclaringType.Assembly != typeof(Component).Assembly || !p.CanWrite || !p.CanRead || p.GetIndexParameters().Length > 0) continue;
                    if (p.Name == "name" || p.Name == "tag" || p.Name == "enabled" || typeof(Events.UnityEventBase).IsAssignableFrom(p.PropertyType)) continue;
                    p.SetValue(to, Remap(p.GetValue(from), map));
                }
            to.AfterCopy(from);
            FillEmptySerialized(to);
        }

        internal virtual void AfterCopy(Component from) { }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out object mapped)) return mapped;
            if (v is Array a)
            {
                Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return v;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.registered && gameObject.activeInHierarchy) EnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled { get { return isEnabled && gameObject.activeInHierarchy; } }
        internal virtual void ActiveChanged(bool nowActive) { }
        internal virtual void EnabledChanged(bool nowEnabled) { }
        internal override void AfterCopy(Component from) { isEnabled = ((Behaviour)from).isEnabled; }
    }
}
