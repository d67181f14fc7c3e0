// Stand-in for Valheim's VisEquipment (assembly_valheim): the members the project calls or patches.
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public bool m_isPlayer;

    private List<ColliderComponent> m_clothColliders = new List<ColliderComponent>();

    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_hairItem;
    private int m_beardItem;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentShoulderItemVariant;
    private int m_currentUtilityItemHash;
    private int m_currentLeftItemHash;
    private int m_currentLeftItemVariant;
    private int m_currentRightItemHash;
    private int m_currentLeftBackItemHash;
    private int m_currentLeftBackItemVariant;
    private int m_currentRightBackItemHash;

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;

    /// <summary>
    /// Model index, colours, hair, beard, chest, legs, helmet and utility only store their value in
    /// this stub; the game's VisEquipment also builds or recolours the matching body models.
    /// </summary>
    public void SetModel(int index) => m_modelIndex = index;
    public int GetModelIndex() => m_modelIndex;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetChestItem(int hash) => m_currentChestItemHash = hash;
    public void SetLegItem(int hash) => m_currentLegItemHash = hash;
    public void SetHelmetItem(int hash) => m_currentHelmetItemHash = hash;
    public void SetUtilityItem(int hash) => m_currentUtilityItemHash = hash;

    private string m_trinketItem = "";
    public void SetTrinketItem(string name) => m_trinketItem = name ?? "";

    /// <summary>
    /// The shoulder item only records its hash and variant here and builds no model, unlike the
    /// game; quality is ignored in every setter of this stub.
    /// </summary>
    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
    }

    public void SetLeftItem(int hash, int variant, int quality)
    {
        if (hash != m_currentLeftItemHash || variant != m_currentLeftItemVariant)
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_leftItemInstance = hash != 0 ? AttachItem(hash, variant, m_leftHand != null ? m_leftHand : transform) : null;
        }
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
    }

    public void SetRightItem(int hash, int quality)
    {
        if (hash != m_currentRightItemHash)
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_rightItemInstance = hash != 0 ? AttachItem(hash, 0, m_rightHand != null ? m_rightHand : transform) : null;
        }
        m_currentRightItemHash = hash;
    }

    public void SetLeftBackItem(int hash, int variant, int quality)
    {
        if (hash != m_currentLeftBackItemHash || variant != m_currentLeftBackItemVariant) CambiarEspalda(ref m_leftBackItemInstance, hash, variant, false);
        m_currentLeftBackItemHash = hash;
        m_currentLeftBackItemVariant = variant;
    }

    public void SetRightBackItem(int hash, int quality)
    {
        if (hash != m_currentRightBackItemHash) CambiarEspalda(ref m_rightBackItemInstance, hash, 0, true);
        m_currentRightBackItemHash = hash;
    }

    private GameObject m_leftBackItemInstance;
    private GameObject m_rightBackItemInstance;

    private void CambiarEspalda(ref GameObject instancia, int hash, int variant, bool rightHand)
    {
        if (instancia != null) Destroy(instancia);
        instancia = hash != 0 ? AttachBackItem(hash, variant, rightHand) : null;
    }

    // The sheathed item hangs on the back: a copy of the item's "attach" model at the back point for its kind.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private GameObject AttachBackItem(int hash, int variant, bool rightHand)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) return null;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        Transform punto = m_backMelee;
        if (drop != null)
        {
            switch (drop.m_itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: punto = m_backShield; break;
                case ItemDrop.ItemData.ItemType.Bow: punto = m_backBow; break;
                case ItemDrop.ItemData.ItemType.Tool: punto = m_backTool; break;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon: punto = m_backTwohandedMelee; break;
            }
        }
        if (punto == null) punto = transform;
        Transform modelo = prefab.transform.Find("attach_back") ?? prefab.transform.Find("attach");
        if (modelo == null) return null;
        GameObject copia = Instantiate(modelo.gameObject, punto, false);
        copia.name = prefab.name;
        return copia;
    }

    // The held item: a copy of the item's "attach" model in the hand (null when the item has none).
    private GameObject AttachItem(int itemHash, int variant, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform modelo = prefab != null ? prefab.transform.Find("attach") : null;
        if (modelo == null) return null;
        GameObject copia = Instantiate(modelo.gameObject, joint, false);
        copia.name = prefab.name;
        return copia;
    }

    // The places on a body (or an armour stand's mannequin) where an item shows.
    public enum VisSlot { HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility, Beard, Hair }
}
