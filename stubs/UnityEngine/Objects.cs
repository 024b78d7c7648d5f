// Stand-in for Unity's UnityEngine (objects and hierarchy): a plain replacement so the mod can run off the game; not Unity's code.
// Object (Unity's null rule, Destroy, Instantiate), GameObject, Component, Behaviour, MonoBehaviour, Transform, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

public class Object
{
    internal static readonly List<Object> all = new();
    static int nextId;
    int id;
    internal bool destroyed;
    string objName = "";

    public Object() => Register();
    internal virtual void Register() { id = --nextId; destroyed = false; all.Add(this); }

    public virtual string name { get => objName; set => objName = value ?? ""; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;
    public T TryCast<T>() where T : class => destroyed ? null : this as T;

    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
    public override int GetHashCode() => id;
    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

    internal static List<T> Live<T>() where T : Object => all.OfType<T>().Where(o => !o.destroyed).ToList();

    /// <summary>
    /// Destruction happens at once here, whereas Unity marks the object and removes it only after
    /// the current frame's updates. Code that reads the object later in the same frame therefore
    /// sees it alive in Unity but null here. Destroying a Transform is skipped silently here, where
    /// Unity logs an error.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (o is null || o.destroyed || o is Transform) return;
        if (o is GameObject go)
        {
            var behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (var b in behaviours) if (b.isActiveAndEnabled) b.Call("OnDisable");
            if (go.destroyed) return;
            foreach (var b in behaviours) b.Call("OnDestroy");
            go.transform.parent?.children.Remove(go.transform);
            go.MarkDestroyed();
        }
        else if (o is Component c)
        {
            if (c is MonoBehaviour b) { if (b.isActiveAndEnabled) b.Call("OnDisable"); b.Call("OnDestroy"); }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }
        else o.destroyed = true;
    }

    public static void DontDestroyOnLoad(Object o)
    {
        GameObject go = o as GameObject ?? (o as Component)?.gameObject;
        // A child object is ignored silently here, while Unity also leaves it in its scene but
        // logs a warning.
        if (go != null && go.transform.parent == null) go.ownScene = SceneManager.dontDestroyOnLoad;
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        if (original is Mesh m) return (T)(Object)m.Copy();
        if (original is GameObject go)
        {
            var map = new Dictionary<Object, Object>();
            var copy = go.CloneTree(null, map);
            copy.name = go.name + "(Clone)";
            copy.transform.SetPositionAndRotation(go.transform.position, go.transform.rotation);
            foreach (var c in map.Values.OfType<Component>()) c.Remap(map);
            return (T)(Object)copy;
        }
        // Only meshes and game objects can be copied here, and anything else throws. Unity also
        // instantiates a component, by cloning its whole game object and returning the copied
        // component, as well as other assets.
        throw new NotSupportedException("Instantiate of " + typeof(T).Name);
    }

    internal Object CloneRaw() { var o = (Object)MemberwiseClone(); o.Register(); return o; }
}

public sealed class GameObject : Object
{
    [ThreadStatic] internal static GameObject constructing;
    internal readonly List<Component> components = new();
    internal Scene ownScene = SceneManager.active;
    bool active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public Scene scene => transform.root.gameObject.ownScene;

    /// <summary>
    /// Only OnDisable is sent here, so turning an object on sends no OnEnable or Awake, unlike
    /// Unity.
    /// </summary>
    public void SetActive(bool value)
    {
        if (value == active) return;
        var was = value ? null : GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
        active = value;
        if (was != null) foreach (var b in was) if (!b.isActiveAndEnabled) b.Call("OnDisable");
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    internal Component AddComponent(Type t)
    {
        var ptrCtor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
        if (ptrCtor != null && !Il2CppInterop.Runtime.Injection.ClassInjector.IsRegistered(t))
            throw new InvalidOperationException($"Type {t.FullName} is not registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp)");
        var outer = constructing;
        constructing = this;
        Component c;
        try { c = (Component)(ptrCtor != null ? ptrCtor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t, true)); }
        catch (TargetInvocationException e) { throw e.InnerException; }
        finally { constructing = outer; }
        components.Add(c);
        if (c is TextMesh && GetComponent<MeshRenderer>() == null) AddComponent<MeshRenderer>();
        return c;
    }

    public T GetComponent<T>() where T : Component => (T)components.FirstOrDefault(c => c is T && !c.destroyed);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
    {
        var found = new List<T>();
        void Walk(GameObject g)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (var child in g.transform.children.ToList()) Walk(child.gameObject);
        }
        Walk(this);
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

    public T GetComponentInParent<T>(bool includeInactive = false) where T : Component
    {
        for (var t = transform; t != null; t = t.parent)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is { } c) return c;
        return null;
    }

    /// <summary>
    /// The whole name is compared, so a path such as Parent/Child finds nothing here, while Unity
    /// follows a path given with slashes.
    /// </summary>
    public static GameObject Find(string name) => Live<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        var mesh = Mesh.Primitive(type);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
        go.AddComponent<BoxCollider>().size = mesh.bounds.size;
        return go;
    }

    internal void MarkDestroyed()
    {
        destroyed = true;
        foreach (var c in components) c.destroyed = true;
        foreach (var child in transform.children) child.gameObject.MarkDestroyed();
    }

    internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
    {
        var go = new GameObject(name) { layer = layer, tag = tag, active = active, hideFlags = hideFlags };
        map[this] = go; map[transform] = go.transform;
        go.transform.SetParent(parent, false);
        go.transform.CopyLocal(transform);
        foreach (var c in components)
        {
            if (c is Transform || c.destroyed) continue;
            var copy = (Component)c.CloneRaw();
            copy.gameObject = go;
            if (copy is MonoBehaviour mb) mb.started = false;
            go.components.Add(copy);
            map[c] = copy;
        }
        foreach (var child in transform.children.ToList()) child.gameObject.CloneTree(go.transform, map);
        return go;
    }
}

public class Component : Object
{
    protected Component() => gameObject = GameObject.constructing;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInParent<T>(includeInactive);

    // Like Unity's instantiation, references to objects inside the copied hierarchy point at their copies.
    internal void Remap(Dictionary<Object, Object> map)
    {
        for (var t = GetType(); t != typeof(Object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out var to))
                    f.SetValue(this, to);
    }
}

public class Behaviour : Component
{
    bool isEnabled = true;
    public bool enabled
    {
        get => isEnabled;
        set
        {
            bool was = isActiveAndEnabled;
            isEnabled = value;
            // As with SetActive, enabling a behaviour sends no OnEnable here, unlike Unity.
            if (was && !value && this is MonoBehaviour b) b.Call("OnDisable");
        }
    }
    public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();
    internal bool started;
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) { }

    internal static MethodInfo Find(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return methods[(type, name)] = m;
    }

    // Runs one of Unity's messages by name; as in Unity, an exception is logged and does not stop the caller.
    internal void Call(string message)
    {
        var m = Find(GetType(), message);
        if (m == null) return;
        try { m.Invoke(this, null); }
        catch (TargetInvocationException e) { Console.WriteLine($"{e.InnerException?.GetType().Name}: {e.InnerException?.Message} ({GetType().Name}.{message})\n{e.InnerException?.StackTrace}"); }
    }
}

public sealed class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = new();
    Transform parentT;
    Vector3 localPos, scale = Vector3.one;
    Quaternion localRot = Quaternion.identity;

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root => parentT == null ? this : parentT.root;
    public int childCount => children.Count;
    public Transform GetChild(int i) => children[i];
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        if (p == this || (p != null && p.IsChildOf(this)) || p == parentT) return;
        Vector3 pos = position, lossy = lossyScale; Quaternion rot = rotation;
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
        if (!worldPositionStays) return;
        position = pos; rotation = rot;
        Vector3 ps = p == null ? Vector3.one : p.lossyScale;
        scale = new Vector3(ps.x != 0 ? lossy.x / ps.x : 0, ps.y != 0 ? lossy.y / ps.y : 0, ps.z != 0 ? lossy.z / ps.z : 0);
    }

    internal void CopyLocal(Transform t) { localPos = t.localPos; localRot = t.localRot; scale = t.scale; }

    public Vector3 localPosition { get => localPos; set => localPos = value; }
    public Quaternion localRotation { get => localRot; set => localRot = value; }
    public Vector3 localScale { get => scale; set => scale = value; }
    public Vector3 position
    {
        get => parentT == null ? localPos : parentT.TransformPoint(localPos);
        set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT == null ? localRot : parentT.rotation * localRot;
        set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }
    public Vector3 lossyScale => parentT == null ? scale : Vector3.Scale(parentT.lossyScale, scale);
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPos, localRot, scale);
            return parentT == null ? local : parentT.localToWorldMatrix * local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public bool IsChildOf(Transform t)
    {
        for (var x = this; x != null; x = x.parentT) if (x == t) return true;
        return false;
    }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (var part in path.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }
}

public static class Resources
{
    static readonly Dictionary<string, Object> builtins = new();
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.Live<T>().ToArray());
    public static T GetBuiltinResource<T>(string path) where T : Object
    {
        // Only fonts whose path ends in .ttf exist here, each created once per path until Reset.
        // Any other type or path gives null, while Unity serves other built-in resources too.
        if (typeof(T) != typeof(Font) || !path.EndsWith(".ttf")) return null;
        if (!builtins.TryGetValue(path, out var f) || f == null) builtins[path] = f = new Font { name = path.Substring(0, path.Length - 4) };
        return (T)f;
    }
    internal static void Reset() => builtins.Clear();
}
