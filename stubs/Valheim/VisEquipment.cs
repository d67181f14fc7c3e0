// Stand-in for Valheim's VisEquipment (assembly_valheim): the members the project calls or patches.
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public bool m_isPlayer;
    public bool m_useAllTrails;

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

    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
    }

    public void SetLeftItem(int hash, int variant, int quality)
    {
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
    }

    public void SetRightItem(int hash, int quality) => m_currentRightItemHash = hash;

    public void SetLeftBackItem(int hash, int variant, int quality)
    {
        m_currentLeftBackItemHash = hash;
        m_currentLeftBackItemVariant = variant;
    }

    public void SetRightBackItem(int hash, int quality) => m_currentRightBackItemHash = hash;
}
