// Stand-in for Valheim's ItemDrop with its ItemData/SharedData, Attack and HitData (assembly_valheim): the fields the
// plug-ins read and write. The data classes are [Serializable], so Object.Instantiate gives a clone its own copy of
// them, as Unity does with a prefab's serialized item data.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        /// <summary>The prefab this item drops as; not serialized, as in the game.</summary>
        [NonSerialized] public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public float m_weight;
            public float m_scaleWeightByQuality;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_heatResistanceModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus;
            public int m_toolTier;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}

/// <summary>A weapon's attack settings; the plug-ins only need it to be its own object per item.</summary>
[Serializable]
public class Attack
{
}

public class HitData
{
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_slash;
        public float m_chop;
    }
}
