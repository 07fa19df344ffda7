/*
 * Creates capsule colliders on standalone GameObjects and places them at fixed offsets from named
 * bones of a fitted skinned mesh. The constructor indexes the mesh's bones by name, builds each
 * collider node inactive, and registers it in the caller's cleanup list. Refresh must be called
 * whenever the bones move, since nodes are not parented to them and only follow through recomputed
 * world poses. SetActive toggles the nodes, and Dispose destroys them and empties all state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanmeVio
{
public sealed class ZalriroWolfCloakClearanceColliders : IDisposable
{
    public const string MeasurementSha256 = "012D8AC9954879DA865C7D3CB3267C7076352FA061623FBBEADA0A1018B3DAEC";
    /// <summary>
    /// These four lists are parallel: index i in each describes the same node, its anchor bone, its
    /// local offset and its collider component.
    /// </summary>
    readonly List<GameObject> nodes = new List<GameObject>();
    readonly List<Transform> anchors = new List<Transform>();
    readonly List<Vector3> offsets = new List<Vector3>();
    readonly List<ColliderComponent> colliders = new List<ColliderComponent>();
    bool disposed;

    public IList<ColliderComponent> Colliders { get { return colliders.AsReadOnly(); } }

    public ZalriroWolfCloakClearanceColliders(SkinnedMeshRenderer fittedBody, List<UnityEngine.Object> owned)
    {
        if (fittedBody == null || fittedBody.bones == null || owned == null) throw new ArgumentException("Owned fitted body and cleanup list are required");
        var named = new Dictionary<string, Transform>(StringComparer.Ordinal);
        // Anchors are resolved by name, so a null bone or a repeated bone name aborts construction
        // instead of silently picking one.
        foreach (Transform t in fittedBody.bones) { if (t == null || named.ContainsKey(t.name)) throw new InvalidOperationException("Missing/ambiguous measured-collider anchor palette"); named.Add(t.name, t); }
        try
        {
            Add(named, owned, "LeftFoot", new Vector3(0.025261050f, -0.122220380f, 0.082792330f), 0.1971141f, 0.7039223f);
            Add(named, owned, "RightArm", new Vector3(0.116305150f, 0.104022440f, -0.073233140f), 0.09120266f, 0.30449402f);
            Refresh();
        }
        catch { Dispose(); throw; }
    }

    void Add(Dictionary<string, Transform> bones, List<UnityEngine.Object> owned, string name, Vector3 offset, float radius, float length)
    {
        Transform anchor; if (!bones.TryGetValue(name, out anchor)) throw new InvalidOperationException("Missing measured anchor " + name);
        // The negated comparisons also reject NaN. The length must cover both end caps: LeftFoot's
        // radius 0.197 needs at least 0.394, and 0.704 passes.
        if (!(radius > 0f) || !(length >= radius * 2f)) throw new InvalidOperationException("Invalid measured capsule bounds");
        var node = new GameObject("ZalriroWolfCloak_Measured_" + name); node.SetActive(false); owned.Add(node); nodes.Add(node); anchors.Add(anchor); offsets.Add(offset);
        node.transform.localScale = Vector3.one;
        var c = node.AddComponent<MagicaCapsuleCollider>(); c.center = Vector3.zero;
        c.direction = MagicaCapsuleCollider.Direction.Y; c.reverseDirection = false;
        c.radiusSeparation = false; c.alignedOnCenter = true;
        c.symmetryMode = ColliderSymmetryMode.None; c.symmetryTarget = null;
        c.SetSize(new Vector3(radius, radius, length)); c.UpdateParameters(); colliders.Add(c);
    }

    public void Refresh()
    {
        if (disposed) throw new ObjectDisposedException("ZalriroWolfCloakClearanceColliders");
        for (int i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i]; var anchor = anchors[i]; var comp = colliders[i];
            if (node == null || anchor == null || comp == null) throw new InvalidOperationException("Owned measured collider identity changed");
            Vector3 p = anchor.position; Quaternion q = anchor.rotation;
            if (!Finite(p.x) || !Finite(p.y) || !Finite(p.z) || !Finite(q.x) || !Finite(q.y) || !Finite(q.z) || !Finite(q.w) || (double)q.x*q.x+(double)q.y*q.y+(double)q.z*q.z+(double)q.w*q.w <= 0.0) throw new InvalidOperationException("Nonfinite measured anchor pose");
            // The offset is rotated into bone axes but ignores bone scale; with an identity
            // rotation the center is simply the bone position plus the offset.
            Vector3 center = p + q * offsets[i]; if (!Finite(center.x) || !Finite(center.y) || !Finite(center.z)) throw new InvalidOperationException("Nonfinite measured collider position");
            // Matching the bone rotation makes the Y-direction capsule follow the bone's local up
            // axis.
            node.transform.SetPositionAndRotation(center, q);
            node.transform.localScale = Vector3.one;
        }
    }

    public void SetActive(bool active)
    {
        // Unlike Refresh, this is a silent no-op after Dispose.
        if (disposed) return;
        foreach (var n in nodes) if (n != null) n.SetActive(active);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Deactivating first stops the colliders at once, because Unity's Destroy only takes
        // effect at the end of the frame.
        foreach (var n in nodes) if (n != null) { n.SetActive(false); UnityEngine.Object.Destroy(n); }
        colliders.Clear(); anchors.Clear(); offsets.Clear(); nodes.Clear();
    }

    static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
}
}
