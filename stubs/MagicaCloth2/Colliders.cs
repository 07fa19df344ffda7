// Stand-in for MagicaCloth2's collider components (MagicaCloth2 runtime): ColliderComponent, MagicaSphereCollider and
// MagicaCapsuleCollider with their shape settings. They hold their shape; nothing collides, as nothing is simulated.
using UnityEngine;

namespace MagicaCloth2
{
    public enum ColliderSymmetryMode
    {
        None,
        AutomaticHumanBody,
        AutomaticTarget,
        X_Symmetry,
        Y_Symmetry,
        Z_Symmetry,
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        /// <summary>Shape centre in the collider transform's local space.</summary>
        public Vector3 center;
        public ColliderSymmetryMode symmetryMode = ColliderSymmetryMode.None;
        public Transform symmetryTarget;

        [SerializeField] protected Vector3 size;

        /// <summary>The shape size; what each component means depends on the kind of collider.</summary>
        public Vector3 GetSize()
        {
            return size;
        }

        public virtual void SetSize(Vector3 size)
        {
            this.size = size;
        }

        /// <summary>
        /// Hands changed settings on to the running simulation. The stand-in runs none, and the settings are read
        /// straight from the fields, so there is nothing to hand on.
        /// </summary>
        public void UpdateParameters()
        {
        }
    }

    /// <summary>A sphere: size x is its radius.</summary>
    public class MagicaSphereCollider : ColliderComponent
    {
        public override void SetSize(Vector3 size)
        {
            base.SetSize(new Vector3(size.x, 0f, 0f));
        }
    }

    /// <summary>
    /// A capsule along <see cref="direction"/>: size x is its start radius, y its end radius (used when
    /// <see cref="radiusSeparation"/> is set), z its length.
    /// </summary>
    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction
        {
            X = 0,
            Y = 1,
            Z = 2,
        }

        public Direction direction = Direction.X;
        public bool reverseDirection;
        public bool radiusSeparation;
        public bool alignedOnCenter = true;
    }
}
