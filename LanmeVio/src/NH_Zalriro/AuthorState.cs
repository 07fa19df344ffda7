/*
 * Decides whether a player's platform ID hashes to one fixed SHA-256 fingerprint, and combines
 * boolean flags into the checks for activating and rendering. ValidateLocal gets the signed-in
 * local user's ID, and ValidateRemote finds a remote player by matching the character ZDO. Both
 * turn that ID into a string and pass it to ValidateCanonical. Any exception along either path
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace NH_Zalriro
{
    internal static class AuthorIdentity
    {
        private const string AuthorizedFingerprint =
            "3C3E8BE06502C6BF0D6E3FA150F8C99D27CA12545C34C5168ABC570F6741F39F";

        internal static bool ValidateCanonical(string canonical)
        {
            // Only "Steam_" followed by a nonzero decimal number with no sign, spaces or
            // separators gets past this check. For example, "Steam_0" and "Steam_+5" both return
            // false here, before any hashing.
            if (canonical == null ||
                !canonical.StartsWith("Steam_", System.StringComparison.Ordinal) ||
                !ulong.TryParse(canonical.Substring(6),
                                System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out ulong steamID) ||
                steamID == 0UL)
            {
                return false;
            }
            string actual;
            using (SHA256 sha = SHA256.Create())
            {
                // This builds 64 uppercase hex characters with the dashes removed, which matches
                // the form of the stored fingerprint.
                actual = System.BitConverter.ToString(
                    sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical))).Replace("-", "");
            }
            // The length mismatch seeds the result, and every character difference is ORed in
            // without exiting early. The result is zero only when the lengths and all characters
            // match.
            int diff = actual.Length ^ AuthorizedFingerprint.Length;
            for (int i = 0; i < Math.Min(actual.Length, AuthorizedFingerprint.Length); i++)
            {
                diff |= actual[i] ^ AuthorizedFingerprint[i];
            }
            return diff == 0;
        }

        internal static bool ValidateLocal()
        {
            try
            {
                Splatform.ILocalUser user =
                    Splatform.PlatformManager.DistributionPlatform?.LocalUser;
                return user != null && user.IsSignedIn && user.PlatformUserID.IsValid
                    && ValidateCanonical(user.PlatformUserID.ToString());
            }
            catch { return false; }
        }

        internal static bool ValidateRemote(ZDO state)
        {
            try
            {
                if (state == null || ZNet.instance == null) return false;
                List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
                if (players == null) return false;
                foreach (ZNet.PlayerInfo info in players)
                {
                    // Players are matched by character ID against the ZDO's uid, and the first
                    // match decides the result. If no entry matches, the loop ends and the method
                    // falls through to false.
                    if (info.m_characterID != state.m_uid) continue;
                    return info.m_userInfo.m_id.IsValid
                        && ValidateCanonical(info.m_userInfo.m_id.ToString());
                }
            }
            catch { }
            return false;
        }
    }

    internal static class AuthorState
    {
        internal const string Key = "nh_vlcejester_author_avatar_v1";

        /// <summary>
        /// Both checks need every argument to be true, so any single false flag blocks the result.
        /// </summary>
        internal static bool CanActivate(
            bool configured,
            bool identity,
            bool local,
            bool owner,
            bool ready)
        {
            return configured && identity && local && owner && ready;
        }

        internal static bool CanRender(
            bool ready,
            bool livePlayer,
            bool validView,
            bool replicatedOn,
            bool validatedIdentity)
        {
            return ready && livePlayer && validView && replicatedOn && validatedIdentity;
        }
    }
}
