// Stand-in for the Unity engine's object model (UnityEngine Object/GameObject/Component/Transform), written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine;

/// <summary>
/// Imitates Unity's object model with an in-memory list of live objects. Destroy, activation and
/// the object and component searches work on that list and on each GameObject's own component and
/// child lists. Instantiate copies a tree by memberwise cloning each component, then points any
/// field that refers into the original tree at its copy.
/// </summary>
[Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }


public class Object
{
    internal static readonly List<Object> Live = new();
    static int nextId;
    int id = ++nextId;
    string objName = "";
    internal bool destroyed, keepOnLoad, asset;
    public Object() { Live.Add(this); }
    public virtual string name { get => objName; set => objName = value ?? ""; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
    public override string ToString() => $"{name} ({GetType().FullName})";
    static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);

    public static void Destroy(Object obj, float t = 0f) { if (!Dead(obj)) EngineLoop.QueueDestroy(obj, t); }
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        // A child GameObject or its component marks its whole root here as kept; Unity only
        // accepts root GameObjects (or components on them) and logs a warning for others instead.
        if (go != null) go.transform.root.gameObject.keepOnLoad = true; else if (target) target.keepOnLoad = true;
    }
    // Live objects of a type; components on inactive GameObjects are left out unless includeInactive.
    public static Object[] FindObjectsOfType(Type type, bool includeInactive = false) =>
        Live.Where(o => !o.destroyed && type.IsInstanceOfType(o) && !IsAsset(o) && (includeInactive || Active(o))).ToArray();
    internal static bool IsAsset(Object o) => o.asset || o is GameObject g && g.transform.root.gameObject.asset || o is Component c && c.gameObject != null && IsAsset(c.gameObject);
    static bool Active(Object o) => o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy;
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
    public static Object FindObjectOfType(Type type, bool includeInactive = false) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
    public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
    public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
        var copy = Instantiate(original, parent, false);
        var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
        if (t != null) { t.position = position; t.rotation = rotation; }
        return copy;
    }
    public static Object Instantiate(Object original) => Cloner.Clone(original, null, false);

    // Copy of an object: GameObjects are copied with their children and components; fields of copied
    // components that point inside the original tree are pointed to the copies.
    static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool stays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null) { var c = (Object)original.MemberwiseClone(); c.Register(); return c; }
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(root, map);
            copy.name = root.name + "(Clone)";
            copy.active = false;
            if (parent != null) copy.transform.SetParent(parent, stays);
            foreach (var v in map.Values.ToList()) if (v is Component comp) Remap(comp, map);
            copy.active = root.activeSelf;
            if (copy.activeInHierarchy) copy.Activate();
            return map[original];
        }
        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, false) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            map[src] = g;
            g.active = src.active;
            foreach (var c in src.comps)
            {
                var cc = (Component)c.MemberwiseClone();
                cc.Register(); cc.go = g; cc.ResetLife();
                if (cc is Transform t) { t.kids = new List<Transform>(); t.parentT = null; g.tr = t; }
                g.comps.Add(cc); map[c] = cc;
            }
            foreach (var child in src.transform.kids)
            {
                var k = CopyTree(child.gameObject, map);
                var kt = k.transform; kt.parentT = g.transform; g.transform.kids.Add(kt);
            }
            return g;
        }
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.IsInitOnly && f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                    else if (v is Array a && a.GetType().GetElementType().IsSubclassOf(typeof(Object)))
                    {
                        var b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++) if (b.GetValue(i) is Object e && map.TryGetValue(e, out var m)) b.SetValue(m, i);
                        f.SetValue(c, b);
                    }
                    else if (v is IList l && !(v is Array) && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                        f.SetValue(c, nl);
                    }
                }
        }
    }
    internal void Register() { id = ++nextId; destroyed = keepOnLoad = asset = false; Live.Add(this); }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal Transform tr;
    internal bool active = true;
    public string tag { get; set; } = "Untagged";
    public int layer { get; set; }
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components) : this(name, true)
    {
        var rect = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t));
        tr = (Transform)Attach(rect ?? typeof(Transform));
        foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }
    internal GameObject(string name, bool _) { this.name = name; }
    public Transform transform => tr;
    public GameObject gameObject => this;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (tr?.parentT == null ? !asset : tr.parentT.gameObject.activeInHierarchy);
    public bool CompareTag(string t) => tag == t;
    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (!was && activeInHierarchy) Activate();
        else if (was && !activeInHierarchy) Deactivate();
    }
    // Awake/OnEnable for everything in this tree that just became active in the hierarchy.
    internal void Activate()
    {
        foreach (var c in comps.ToArray()) if (c is Behaviour b && !b.destroyed) b.Wake();
        foreach (var k in tr.kids.ToArray()) if (k.gameObject.active) k.gameObject.Activate();
    }
    internal void Deactivate()
    {
        foreach (var k in tr.kids.ToArray()) if (k.gameObject.active) k.gameObject.Deactivate();
        foreach (var c in comps.ToArray()) if (c is Behaviour b && !b.destroyed) b.Sleep();
    }
    Component Attach(Type t)
    {
        var c = (Component)Activator.CreateInstance(t, true);
        c.go = this; comps.Add(c);
        return c;
    }
    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type)) throw new InvalidOperationException("A GameObject has one Transform.");
        var c = Attach(type);
        if (c is Behaviour b && activeInHierarchy) b.Wake();
        return c;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component GetComponent(Type type) => comps.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public Component[] GetComponents(Type type) => comps.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
    public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
    internal IEnumerable<Component> Down(bool inactive)
    {
        if (!inactive && !activeInHierarchy) yield break;
        foreach (var c in comps) if (!c.destroyed) yield return c;
        foreach (var k in tr.kids.ToArray()) foreach (var c in k.gameObject.Down(inactive)) yield return c;
    }
    internal IEnumerable<Component> Up(bool inactive)
    {
        for (var t = tr; t != null; t = t.parentT)
            if (inactive || t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.comps) if (!c.destroyed) yield return c;
    }
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => Down(includeInactive).FirstOrDefault(type.IsInstanceOfType);
    public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Down(includeInactive).OfType<T>().ToArray();
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Down(includeInactive).Where(type.IsInstanceOfType).ToArray();
    public Component GetComponentInParent(Type type, bool includeInactive = false) => Up(includeInactive).FirstOrDefault(type.IsInstanceOfType);
    public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => Up(includeInactive).OfType<T>().ToArray();
    /// <summary>
    /// Only an exact match on the name of an active GameObject is found here; Unity also reads a
    /// name containing slashes as a path through the hierarchy, which this stub does not.
    /// </summary>
    public static GameObject Find(string name) => FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);
}

public class Component : Object
{
    internal GameObject go;
    internal virtual void ResetLife() { }
    public GameObject gameObject => go;
    public Transform transform => go?.tr;
    public override string name { get => go?.name; set { if (go != null) go.name = value; } }
    public string tag { get => go.tag; set => go.tag = value; }
    public bool CompareTag(string t) => go.tag == t;
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T GetComponent<T>() => go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public Component[] GetComponents(Type type) => go.GetComponents(type);
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    public Component GetComponentInParent(Type type, bool includeInactive = false) => go.GetComponentInParent(type, includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
}

