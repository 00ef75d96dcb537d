// Stand-in for the Unity engine's Transform hierarchy (UnityEngine.Transform), written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform parentT;
    internal List<Transform> kids = new();
    internal Vector3 localPos;
    Quaternion localRot = Quaternion.identity;
    Vector3 scale = Vector3.one;
    public Transform parent { get => parentT; set => SetParent(value, true); }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == parentT) return;
        for (var t = p; t != null; t = t.parentT) if (t == this) return;
        Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
        bool was = gameObject.activeInHierarchy;
        parentT?.kids.Remove(this);
        parentT = p;
        p?.kids.Add(this);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
        }
        bool now = gameObject.activeInHierarchy;
        if (!was && now) gameObject.Activate(); else if (was && !now) gameObject.Deactivate();
        OnParentChanged();
    }
    internal virtual void OnParentChanged() { }
    public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
    public Quaternion localRotation { get => localRot; set => localRot = value; }
    public Vector3 localScale { get => scale; set => scale = value; }
    public Vector3 position
    {
        get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT == null ? localRot : parentT.rotation * localRot;
        set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentT == null ? scale : Vector3.Scale(parentT.lossyScale, scale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 TransformPoint(Vector3 p)
    {
        var v = localPosition + localRot * Vector3.Scale(scale, p);
        return parentT == null ? v : parentT.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var v = parentT == null ? p : parentT.InverseTransformPoint(p);
        v = Quaternion.Inverse(localRot) * (v - localPosition);
        return new Vector3(scale.x == 0 ? 0 : v.x / scale.x, scale.y == 0 ? 0 : v.y / scale.y, scale.z == 0 ? 0 : v.z / scale.z);
    }
    public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
    public void LookAt(Transform target) => LookAt(target.position);
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
    public int childCount => kids.Count;
    /// <summary>
    /// An index out of range throws the list's ArgumentOutOfRangeException in this stub, while
    /// Unity throws a UnityException.
    /// </summary>
    public Transform GetChild(int index) => kids[index];
    public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
    /// <summary>
    /// A root Transform always gives 0 in this stub, while Unity returns the root's position among
    /// the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => parentT == null ? 0 : parentT.kids.IndexOf(this);
    /// <summary>
    /// On a root Transform this stub does nothing, while Unity moves the root to that position
    /// among the scene's root objects.
    /// </summary>
    public void SetSiblingIndex(int i) { if (parentT == null) return; var k = parentT.kids; k.Remove(this); k.Insert(Mathf.Clamp(i, 0, k.Count), this); }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    // Path of child names separated by '/'.
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            Transform next = null;
            foreach (var k in t.kids) if (k.name == part) { next = k; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }
}
