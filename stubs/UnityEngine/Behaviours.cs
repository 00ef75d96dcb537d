// Stand-in for the Unity engine's behaviours, coroutines and frame loop (UnityEngine MonoBehaviour), written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine;

public class Behaviour : Component
{
    bool on = true;
    internal bool awoken, enabledCalled, started;
    internal override void ResetLife() { awoken = enabledCalled = started = false; }
    public bool enabled
    {
        get => on;
        set
        {
            if (on == value) return;
            on = value;
            if (!awoken || !gameObject.activeInHierarchy) return;
            if (value) { enabledCalled = true; Call("OnEnable"); } else if (enabledCalled) { enabledCalled = false; Call("OnDisable"); }
        }
    }
    public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
    internal void Wake()
    {
        if (!awoken) { awoken = true; EngineLoop.Add(this); Call("Awake"); }
        if (on && !enabledCalled && !destroyed && gameObject.activeInHierarchy) { enabledCalled = true; Call("OnEnable"); }
    }
    internal void Sleep()
    {
        if (enabledCalled) { enabledCalled = false; Call("OnDisable"); }
        if (this is MonoBehaviour m) m.StopAllCoroutines();
    }
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();
    internal static MethodInfo Find(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return methods[(type, name)] = m;
    }
    // Runs the engine message `name` if the behaviour's class has it; exceptions are logged like the engine does.
    internal object Call(string name)
    {
        var m = Find(GetType(), name);
        if (m == null) return null;
        try { return m.Invoke(this, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
    }
}

public class MonoBehaviour : Behaviour
{
    internal List<Coroutine> routines = new();
    internal override void ResetLife() { base.ResetLife(); routines = new(); }
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
        var c = new Coroutine(this, routine);
        routines.Add(c);
        c.Step();
        return c;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
    public void StopCoroutine(IEnumerator routine) { foreach (var c in routines.Where(c => c.Started(routine)).ToList()) StopCoroutine(c); }
    public void StopAllCoroutines() { foreach (var c in routines.ToList()) StopCoroutine(c); }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
public sealed class WaitForEndOfFrame : YieldInstruction { }
/// <summary>
/// The deadline is fixed when the object is built, so setting waitTime later changes nothing and
/// Reset does not restart the wait. In Unity, the wait starts at the first keepWaiting check using
/// the current waitTime, and Reset sets it up to start again.
/// </summary>
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    float until;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
    public override bool keepWaiting => Time.realtimeSinceStartup < until;
}
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}
public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
    public event Action<AsyncOperation> completed;
    internal void Finish() { isDone = true; completed?.Invoke(this); }
}

// A running coroutine: a stack of enumerators (nested IEnumerators run inside it) and what it waits for.
public sealed class Coroutine : YieldInstruction
{
    readonly MonoBehaviour owner;
    readonly Stack<IEnumerator> stack = new();
    readonly IEnumerator first;
    internal bool done;
    float waitScaled = -1;
    bool waitEnd;
    Coroutine waitOther;
    AsyncOperation waitOp;
    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; first = routine; stack.Push(routine); }
    internal bool Started(IEnumerator e) => first == e;
    internal bool Ready => waitScaled >= 0 ? Time.time >= waitScaled : waitOther != null ? waitOther.done : waitOp == null || waitOp.isDone;
    // Runs the routine up to its next yield.
    internal void Step()
    {
        waitScaled = -1; waitOther = null; waitOp = null; waitEnd = false;
        while (!done)
        {
            if (!owner || !owner.gameObject.activeInHierarchy) { Finish(); return; }
            var top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Finish(); return; }
            if (!more) { stack.Pop(); if (stack.Count == 0) { Finish(); return; } continue; }
            switch (top.Current)
            {
                case IEnumerator nested: stack.Push(nested); continue;
                case WaitForSeconds w: waitScaled = Time.time + w.seconds; return;
                case WaitForEndOfFrame: waitEnd = true; return;
                case Coroutine c: if (c.done) continue; waitOther = c; return;
                case AsyncOperation op: if (op.isDone) continue; waitOp = op; return;
                default: return;
            }
        }
    }
    void Finish() { done = true; owner?.routines.Remove(this); }
    // endOfFrame: the pass after LateUpdate that resumes the routines waiting for WaitForEndOfFrame.
    internal static void RunAll(List<Behaviour> all, bool endOfFrame)
    {
        foreach (var b in all)
            if (b is MonoBehaviour m && m.routines.Count > 0)
                foreach (var c in m.routines.ToArray()) if (!c.done && c.waitEnd == endOfFrame && c.Ready) c.Step();
    }
}

// Host hook (stand-in only): the frame loop. The host calls EngineLoop.Frame once per frame.
public static class EngineLoop
{
    static readonly List<Behaviour> behaviours = new();
    static readonly List<(Object obj, float at)> doomed = new();
    internal static void Add(Behaviour b) => behaviours.Add(b);
    internal static void QueueDestroy(Object o, float delay) => doomed.Add((o, delay <= 0 ? -1 : Time.time + delay));
    /// <summary>Host hook: runs one frame of deltaSeconds real seconds: Start for new behaviours, FixedUpdate, Update,
    /// coroutines, LateUpdate for active and enabled behaviours, then pending Destroy calls; input set for this frame ends.</summary>
    public static void Frame(float deltaSeconds)
    {
        Time.Advance(deltaSeconds);
        Input.BeginFrame();
        behaviours.RemoveAll(b => b.destroyed);
        var all = behaviours.ToList();
        foreach (var b in all)
            if (!b.started && b.isActiveAndEnabled)
            {
                b.started = true;
                if (b.Call("Start") is IEnumerator e && b is MonoBehaviour m) m.StartCoroutine(e);
            }
        Microphone.Advance(deltaSeconds);
        // FixedUpdate runs exactly once per frame here, and physics steps by the frame's
        // deltaTime. Unity runs FixedUpdate on its fixed timestep instead, which can be zero or
        // several times in one frame.
        Run(all, "FixedUpdate");
        Physics.Frame(Time.deltaTime);
        EventSystems.EventSystem.Process();
        Run(all, "Update");
        Coroutine.RunAll(all, false);
        Run(all, "LateUpdate");
        Coroutine.RunAll(behaviours.ToList(), true);
        SceneManagement.SceneManager.Pump();
        Input.EndFrame();
        var due = doomed.Where(d => d.at < 0 || d.at <= Time.time).ToList();
        doomed.RemoveAll(due.Contains);
        foreach (var d in due) if (d.obj) DestroyNow(d.obj);
        if (Object.Live.Count > 256 && Object.Live.Count(o => o.destroyed) > Object.Live.Count / 4) Object.Live.RemoveAll(o => o.destroyed);
    }
    static void Run(List<Behaviour> all, string message)
    {
        foreach (var b in all)
            if (b.started && b.isActiveAndEnabled && Behaviour.Find(b.GetType(), message) != null) b.Call(message);
    }
    internal static void DestroyNow(Object o)
    {
        if (!o) return;
        switch (o)
        {
            case GameObject g:
                foreach (var k in g.transform.kids.ToArray()) DestroyNow(k.gameObject);
                if (g.activeInHierarchy) g.Deactivate();
                foreach (var c in g.comps.ToArray()) Kill(c);
                g.transform.parentT?.kids.Remove(g.transform);
                break;
            // Destroying a Transform destroys its whole game object here. Unity refuses that call
            // and logs an error saying to destroy the game object instead.
            case Transform: DestroyNow(((Component)o).gameObject); return;
            case Component c:
                if (c is Behaviour b && b.isActiveAndEnabled) b.Sleep();
                Kill(c); c.gameObject.comps.Remove(c);
                break;
        }
        o.destroyed = true;
    }
    static void Kill(Component c)
    {
        if (c is MonoBehaviour m) m.StopAllCoroutines();
        if (c is Behaviour b && b.awoken) b.Call("OnDestroy");
        c.destroyed = true;
    }
    // Scene change: everything whose root was not marked DontDestroyOnLoad goes.
    internal static void DestroySceneObjects()
    {
        foreach (var g in Object.Live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parentT == null && !g.keepOnLoad && !g.asset).ToList())
            DestroyNow(g);
    }
}
