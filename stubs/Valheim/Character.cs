// Stand-in for Valheim's Character, Humanoid, Player and Inventory (assembly_valheim): the members the plug-ins call
// or read by reflection. Host side: Humanoid.SetRightItem, Player.m_localPlayer. Character.Awake takes the first
// Animator below it, as the game does, so a test adds the Animator child before the Character (or builds the object
// inactive and activates it once complete).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>Read by reflection (Character.m_animator); found in Awake.</summary>
    private Animator m_animator;
    /// <summary>The stand-in keeps the current health here.</summary>
    public float m_health = 25f;

    protected virtual void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public float GetHealth() { return m_health; }
    public virtual bool InAttack() { return false; }
}

public class Humanoid : Character
{
    /// <summary>Read by reflection (Humanoid.m_inventory).</summary>
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    private bool m_attacking;

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public override bool InAttack() { return m_attacking; }

    /// <summary>Host side: the item in the right hand (null for none).</summary>
    public void SetRightItem(ItemDrop.ItemData item) { m_rightItem = item; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private int m_modelIndex;

    public int GetPlayerModel() { return m_modelIndex; }

    /// <summary>Stores the index and hands it on to the VisEquipment beside it, which publishes it in the ZDO.</summary>
    public void SetPlayerModel(int index)
    {
        if (m_modelIndex == index) return;
        m_modelIndex = index;
        VisEquipment equipment = GetComponent<VisEquipment>();
        if (equipment) equipment.SetModel(index);
    }
}

public class Inventory
{
    /// <summary>Read by reflection (Inventory.m_inventory).</summary>
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
}
