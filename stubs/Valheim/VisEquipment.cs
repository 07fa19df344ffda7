// Stand-in for Valheim's VisEquipment and PlayerClothWindShelter (assembly_valheim): the fields the plug-ins read,
// most of them private as in the game (read by reflection), and the Awake/UpdateBaseModel methods that NH_Zalriro
// patches. Host side: SetRightItemInstance, SetItemHashes and SetModel. Awake takes the ZNetView beside it, as the
// game does, so a test adds the ZNetView first (or builds the object inactive and activates it once complete).
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    [System.Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public bool m_isPlayer;
    public bool m_isArmorStand;
    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public List<MagicaCloth2.ColliderComponent> m_clothColliders = new List<MagicaCloth2.ColliderComponent>();

    // Attachment sockets.
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;

    // Stable hashes of the equipped items' prefab names (0 for none).
    private int m_currentHelmetItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentShoulderItemHash;
    private int m_modelIndex;

    // Attached item instances.
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightBackItemInstance;
    private GameObject m_leftBackItemInstance;
    private GameObject m_helmetItemInstance;
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;
    private List<GameObject> m_trinketItemInstances;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        UpdateBaseModel();
    }

    /// <summary>
    /// Puts the selected model's mesh (and base material, when it has one) on the body; the index is the ZDO's when
    /// there is one, else the local field. An index outside m_models leaves the body as it is.
    /// </summary>
    private void UpdateBaseModel()
    {
        if (m_models == null || m_models.Length == 0 || !m_bodyModel) return;
        int index = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_modelIndex, 0) : m_modelIndex;
        if (index < 0 || index >= m_models.Length || m_models[index] == null) return;
        if (m_models[index].m_mesh && m_bodyModel.sharedMesh != m_models[index].m_mesh) m_bodyModel.sharedMesh = m_models[index].m_mesh;
        if (m_models[index].m_baseMaterial && m_bodyModel.sharedMaterial != m_models[index].m_baseMaterial) m_bodyModel.sharedMaterial = m_models[index].m_baseMaterial;
    }

    /// <summary>Stores the model index and publishes it in the ZDO when there is one.</summary>
    public void SetModel(int index)
    {
        m_modelIndex = index;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_modelIndex, index);
    }

    /// <summary>Host side: the object attached in the right hand (null for none).</summary>
    public void SetRightItemInstance(GameObject instance) { m_rightItemInstance = instance; }

    /// <summary>Host side: the equipped items' hashes, each the stable hash of the item's prefab name or 0.</summary>
    public void SetItemHashes(int helmet, int chest, int legs, int shoulder)
    {
        m_currentHelmetItemHash = helmet;
        m_currentChestItemHash = chest;
        m_currentLegItemHash = legs;
        m_currentShoulderItemHash = shoulder;
    }
}

/// <summary>Valheim's wind shelter for a player's cloth; the stand-in only keeps the player it is given.</summary>
public class PlayerClothWindShelter : MonoBehaviour
{
    private Player m_player;

    public void SetPlayer(Player player) { m_player = player; }
}
