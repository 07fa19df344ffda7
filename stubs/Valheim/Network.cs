// Stand-in for Valheim's network objects (assembly_valheim): ZNetView, ZDO, ZDOID, ZDOMan, ZDOVars and ZNet with
// its player list. No networking: a ZDO keeps its values locally, keyed by the stable hash of their names as the game
// does. Host side: new ZDOMan(sessionID) is this peer's session (ZDOMan.instance until disposed); new ZDO(uid, owner)
// is owned by this peer when owner equals that session id; ZNetView.SetZDO gives a view its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public ZDO GetZDO() { return m_zdo; }

    /// <summary>Host side: the ZDO this view shows (null for none).</summary>
    public void SetZDO(ZDO zdo) { m_zdo = zdo; }
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public long GetOwner() { return m_owner; }
    /// <summary>Owned by this peer: the owner is set (not 0) and is the session id of ZDOMan.instance.</summary>
    public bool IsOwner() { return m_owner != 0L && m_owner == ZDOMan.GetSessionID(); }

    public void Set(int hash, int value) { m_ints[hash] = value; }
    /// <summary>Booleans are kept as 1/0 under the name's stable hash.</summary>
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value ? 1 : 0); }
    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int value) ? value : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return GetInt(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
}

/// <summary>This peer's ZDO manager; the stand-in only holds the session id.</summary>
public class ZDOMan : IDisposable
{
    public static ZDOMan instance { get; private set; }
    private readonly long m_sessionID;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    /// <summary>This peer's session id, 0 while there is no ZDOMan.</summary>
    public static long GetSessionID() { return instance != null ? instance.m_sessionID : 0L; }

    public void Dispose()
    {
        if (instance == this) instance = null;
    }
}

public static class ZDOVars
{
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
    }

    private static ZNet m_instance;
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public static ZNet instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
    }

    public List<PlayerInfo> GetPlayerList() { return m_players; }
}

/// <summary>A player's platform identity as the network passes it on.</summary>
public struct CrossNetworkUserInfo
{
    public Splatform.PlatformUserID m_id;
}
