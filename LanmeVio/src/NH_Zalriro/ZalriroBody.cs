/*
 * Harmony patches on VisEquipment give player equipment a ZalriroAppearance component and stop a
 * model index of 2 from running past a two-entry model array. The Awake postfix adds the
 * component. The UpdateBaseModel prefix reads the index from the networked ZDO, or from the
 * private field when there is no ZDO, and for index 2 grows the array and sets the component's
 * compatibility flag. RestoreLegacyLocalModel later sets the local owner's index back to 0 and
 * clears that flag.
 */
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;

namespace NH_Zalriro
{
    public static class ZalriroBody
    {
        /// <summary>
        /// Returns false unless the ZDO carries the published flag. The local player is accepted
        /// through Plugin.LocalActivationAllowed and other players through
        /// AuthorIdentity.ValidateRemote, and AuthorState.CanRender makes the final decision.
        /// </summary>
        public static bool IsSelected(VisEquipment equipment)
        {
            if (equipment == null || !equipment.m_isPlayer || equipment.GetComponent<Player>() == null) return false;
            ZNetView nv = fNview(equipment);
            if (!Plugin.Ready || nv == null || !nv.IsValid()) return false;
            ZDO zdo = nv.GetZDO();
            bool published = zdo.GetBool("nh_vlcejester_author_avatar_v1", false);
            if (!published) return false;
            bool accepted = equipment.GetComponent<Player>() == Player.m_localPlayer
                ? Plugin.LocalActivationAllowed
                : AuthorIdentity.ValidateRemote(zdo);
            return AuthorState.CanRender(Plugin.Ready, true, true, published, accepted);
        }

        internal static void RestoreLegacyLocalModel(Player player)
        {
            VisEquipment e = player != null ? player.GetComponent<VisEquipment>() : null;
            ZNetView nv = e != null ? fNview(e) : null;
            ZalriroAppearance marker = e != null ? e.GetComponent<ZalriroAppearance>() : null;
            // Acts only when the local player owns a valid view and the index is 2, and either the
            // array still has two entries or the compatibility flag is set.
            if (nv != null && nv.IsValid() && nv.IsOwner() && player == Player.m_localPlayer &&
                e.m_models != null && (e.m_models.Length == 2 || (marker != null && marker.LegacySlotCompatibility)) && player.GetPlayerModel() == 2)
            {
                player.SetPlayerModel(0); if (marker != null) marker.LegacySlotCompatibility = false;
            }
        }
        [HarmonyPatch(typeof(VisEquipment), "Awake")]
        [HarmonyPostfix]
        private static void Awake_Postfix(VisEquipment __instance)
        {
            if (!Plugin.Ready || __instance == null || !__instance.m_isPlayer) return;
            if (__instance.GetComponent<Player>() == null) return;
            if (__instance.GetComponent<ZalriroAppearance>() == null)
                __instance.gameObject.AddComponent<ZalriroAppearance>();
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateBaseModel")]
        [HarmonyPrefix]
        private static void UpdateBaseModel_Prefix(VisEquipment __instance)
        {
            if (__instance == null || !__instance.m_isPlayer) return;
            if (__instance.m_models == null || __instance.m_models.Length != 2) return;
            ZNetView nv = fNview(__instance);
            int modelIndex = nv != null && nv.GetZDO() != null
                ? nv.GetZDO().GetInt(ZDOVars.s_modelIndex, 0)
                : fModel(__instance);
            if (modelIndex == 2)
            {
                // For example, models [A, B] with index 2 become [A, B, A], so index 2 shows A.
                __instance.m_models = new[]
                {
                    __instance.m_models[0], __instance.m_models[1], __instance.m_models[0]
                };
                ZalriroAppearance marker = __instance.GetComponent<ZalriroAppearance>();
                if (marker != null) marker.LegacySlotCompatibility = true;
            }
        }

        /// <summary>
        /// Reflection accessors for VisEquipment's private m_nview and m_modelIndex fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> fNview =
            AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<VisEquipment, int> fModel =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_modelIndex");
    }
}
