using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LanmeVio
{
    // Fits the vanilla Crystal battleaxe visual to the fitted hands. ObtaTec's ZalriroBridge reads
    // player, equipment, native and fitted by name and type and postfixes Tick, Restore and Clear,
    // so those names, types and signatures stay exactly as they are.
    public sealed class ZalriroV5GripAdapter
    {
        static readonly FieldInfo RightInstance = typeof(VisEquipment).GetField("m_rightItemInstance",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly string[] Tips = { "Thumb2", "Index2", "Middle2", "Ring2", "Pinky2" };
        private readonly Player player;
        private readonly VisEquipment equipment;
        private readonly Dictionary<string, Transform> native, fitted;
        private readonly Action<string> log;
        private readonly HashSet<string> logged = new HashSet<string>();
        private GameObject root;
        private CrystalWeaponVisualLease lease;

        public ZalriroV5GripAdapter(Player player, VisEquipment equipment, Transform[] targets,
                                    Transform[] fittedBones, Action<string> log)
        {
            if (!player || !equipment || targets == null || fittedBones == null)
                throw new ArgumentException("Player, equipment and both bone palettes are required");
            if (RightInstance == null || RightInstance.FieldType != typeof(GameObject))
                throw new InvalidOperationException("VisEquipment right item instance field unavailable");
            this.player = player;
            this.equipment = equipment;
            this.log = log;
            native = ByName(targets);
            fitted = ByName(fittedBones);
        }

        /// <summary>
        /// One entry per Native53 name, so both maps hold exactly 53 bones; a missing name throws.
        /// </summary>
        static Dictionary<string, Transform> ByName(Transform[] bones)
        {
            var result = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (string name in ZalriroV5MotionData.Names)
            {
                Transform bone = Array.Find(bones, b => b && b.name == name);
                if (!bone) throw new InvalidOperationException("Grip bone unavailable " + name);
                result.Add(name, bone);
            }
            return result;
        }

        /// <summary>
        /// Mean of the five finger tips of one hand, measured from the weapon root as ObtaTec's
        /// bridge measures it.
        /// </summary>
        static Vector3 Center(Dictionary<string, Transform> bones, string side, Vector3 origin)
        {
            Vector3 sum = Vector3.zero;
            foreach (string tip in Tips)
            {
                Transform bone = bones[side + "Hand" + tip];
                // A destroyed finger aborts the fit instead of averaging fewer points.
                if (!bone) throw new InvalidOperationException("Grip finger destroyed " + side + "Hand" + tip);
                sum += bone.position - origin;
            }
            return sum / 5f;
        }

        public void Tick()
        {
            try
            {
                // Last tick's fit is undone first, so the correction is rebuilt from the current
                // pose and never stacks.
                Restore();
                ItemDrop.ItemData item = player ? player.GetRightItem() : null;
                GameObject instance = equipment ? RightInstance.GetValue(equipment) as GameObject : null;
                // Only the vanilla Crystal battleaxe is fitted; any other item, or none, gets the
                // weapon back untouched.
                if (item == null || !item.m_dropPrefab || item.m_dropPrefab.name != "BattleaxeCrystal" ||
                    !instance || !instance.activeInHierarchy)
                {
                    Release();
                    return;
                }
                // A new attachment object gets a new lease; the old one is cleared first so its
                // copy does not linger.
                if (instance != root || lease == null)
                {
                    Release();
                    root = instance;
                    lease = new CrystalWeaponVisualLease(instance);
                }
                Vector3 origin = instance.transform.position;
                Vector3 nativeRight = Center(native, "Right", origin), fittedRight = Center(fitted, "Right", origin);
                Vector3 nativeLeft = Center(native, "Left", origin), fittedLeft = Center(fitted, "Left", origin);
                float weight, tilt;
                Quaternion rotation = ZalriroCrystalGripMath.Calculate(instance.transform.localToWorldMatrix,
                    nativeRight, fittedRight, nativeLeft, fittedLeft, out weight, out tilt);
                lease.Apply(origin, nativeRight, fittedRight, rotation);
            }
            catch (Exception exception)
            {
                // The fit is optional: the weapon is restored and the avatar carries on. Each
                // distinct message is logged once, since a fault may repeat every frame.
                Restore();
                if (logged.Add(exception.Message) && log != null)
                    log("ZALRIRO_V5_GRIP_UNAVAILABLE originalWeaponRetained=True error=" + exception.Message);
            }
        }

        public void Restore()
        {
            if (lease != null) lease.Restore();
        }

        // Tick lets go of its own lease through Release, not the public Clear that ObtaTec's bridge
        // follows, so a held Chaos Battleaxe keeps the bridge's fit.
        public void Clear()
        {
            Release();
        }

        void Release()
        {
            if (lease != null) lease.Clear();
            lease = null;
            root = null;
        }
    }
}
