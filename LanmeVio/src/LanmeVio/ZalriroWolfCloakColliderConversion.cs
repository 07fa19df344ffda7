using System;
using MagicaCloth2;
using UnityEngine;

namespace LanmeVio
{
/// <summary>
/// Copies one native player cloth collider onto an owned clone that follows the fitted bone of
/// the same name, so the cloak's cloth collides with the fitted body instead of the native one.
/// </summary>
public sealed class ZalriroWolfCloakColliderConversion
{
    readonly ColliderComponent native;
    readonly Transform source, target;
    readonly GameObject clone;

    public ColliderComponent Collider { get; private set; }

    public ZalriroWolfCloakColliderConversion(ColliderComponent collider, Transform source, Transform target, GameObject clone)
    {
        if (collider == null || source == null || target == null || clone == null) throw new ArgumentException("Native collider, both bones and the owned clone are required");
        // A player's cloth colliders are spheres and capsules; any other kind has no shape mapping
        // here and is refused.
        if (collider is MagicaSphereCollider) Collider = clone.AddComponent<MagicaSphereCollider>();
        else if (collider is MagicaCapsuleCollider nativeCapsule)
        {
            var c = clone.AddComponent<MagicaCapsuleCollider>();
            c.direction = nativeCapsule.direction; c.reverseDirection = nativeCapsule.reverseDirection;
            c.radiusSeparation = nativeCapsule.radiusSeparation; c.alignedOnCenter = nativeCapsule.alignedOnCenter;
            Collider = c;
        }
        else throw new InvalidOperationException("Unsupported native cloth collider kind " + collider.GetType().Name);
        Collider.center = collider.center; Collider.SetSize(collider.GetSize());
        // The clone stands alone on the fitted bone, so no symmetry partner is carried over.
        Collider.symmetryMode = ColliderSymmetryMode.None; Collider.symmetryTarget = null;
        Collider.UpdateParameters();
        native = collider; this.source = source; this.target = target; this.clone = clone;
        Refresh();
    }

    public void Refresh()
    {
        // Unity's overloaded equality also catches objects destroyed elsewhere.
        if (native == null || source == null || target == null || clone == null || Collider == null) throw new InvalidOperationException("Converted cloth collider identity changed");
        // The native collider's current pose is read each time, since it follows the native
        // animation; its offset and turn in the native bone's frame are put on the fitted bone.
        Quaternion inverse = Quaternion.Inverse(source.rotation);
        Vector3 offset = inverse * (native.transform.position - source.position);
        Quaternion q = target.rotation * (inverse * native.transform.rotation);
        Vector3 p = target.position + target.rotation * offset;
        // A zero quaternion is rejected together with NaN or infinite components.
        if (!Finite(p.x) || !Finite(p.y) || !Finite(p.z) || !Finite(q.x) || !Finite(q.y) || !Finite(q.z) || !Finite(q.w) || (double)q.x*q.x+(double)q.y*q.y+(double)q.z*q.z+(double)q.w*q.w <= 0.0) throw new InvalidOperationException("Nonfinite converted collider pose");
        clone.transform.SetPositionAndRotation(p, q);
        clone.transform.localScale = Vector3.one;
    }

    static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
}
}
