// Stand-in for the Unity engine's asset lookup (UnityEngine.Resources), written from the plug-in's and stand-ins' calls.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine;

// Assets are what the game stand-in registers under a path ("Items/Item Gun"); Load finds one, LoadAll a folder.
public static class Resources
{
    static readonly List<(string path, Object asset)> assets = new();
    /// <summary>Stand-in hook: registers an asset (a prefab GameObject, a ScriptableObject...) under a path. A registered
    /// GameObject becomes a prefab: out of the scene (never active in the hierarchy, not found, kept across loads);
    /// Instantiate makes live copies. Register a prefab before adding its behaviours so that they never wake.</summary>
    public static T Register<T>(string path, T asset) where T : Object
    {
        if (asset is GameObject g) { bool was = g.activeInHierarchy; g.asset = true; if (was) g.Deactivate(); }
        else asset.asset = true;
        assets.RemoveAll(a => a.path == path && a.asset.GetType() == asset.GetType());
        assets.Add((path, asset));
        return asset;
    }
    static string Norm(string p) => (p ?? "").Replace('\\', '/').Trim('/');
    public static Object Load(string path, Type type) => assets.FirstOrDefault(a => a.asset && Norm(a.path) == Norm(path) && type.IsInstanceOfType(a.asset)).asset;
    public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
    public static Object[] LoadAll(string folder, Type type)
    {
        var f = Norm(folder);
        return assets.Where(a => a.asset && type.IsInstanceOfType(a.asset) && (f == "" || Norm(a.path).StartsWith(f + "/") || Norm(a.path) == f)).Select(a => a.asset).ToArray();
    }
    public static T[] LoadAll<T>(string folder) where T : Object => LoadAll(folder, typeof(T)).Cast<T>().ToArray();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var o = (ScriptableObject)Activator.CreateInstance(type, true);
        Behaviour.Find(type, "Awake")?.Invoke(o, null);
        return o;
    }
}
