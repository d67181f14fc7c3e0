// Stand-in for Valheim's HotkeyBar (assembly_valheim): the 1-8 item bar. One element (cloned from m_elementPrefab) per slot of
// the inventory's first row, m_elementSpace apart, showing the item's icon, stack, key and whether it is equipped.
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;

    private readonly List<GameObject> m_elements = new List<GameObject>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            foreach (GameObject e in m_elements) Destroy(e);
            m_elements.Clear();
            return;
        }
        UpdateIcons(player);
    }

    private void UpdateIcons(Player player)
    {
        if (m_elementPrefab == null) return;
        while (m_elements.Count < 8)
        {
            int i = m_elements.Count;
            GameObject e = Instantiate(m_elementPrefab, transform);
            e.SetActive(true);
            e.transform.localPosition = new Vector3(i * m_elementSpace, 0f, 0f);
            TMP_Text tecla = e.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (tecla != null) tecla.text = (i + 1).ToString(CultureInfo.InvariantCulture);
            m_elements.Add(e);
        }
        Inventory inv = player.GetInventory();
        for (int i = 0; i < m_elements.Count; i++)
        {
            Transform e = m_elements[i].transform;
            ItemDrop.ItemData item = inv?.GetItemAt(i, 0);
            Image icono = e.Find("icon")?.GetComponent<Image>();
            if (icono != null)
            {
                icono.gameObject.SetActive(item != null);
                icono.sprite = item?.GetIcon();
            }
            TMP_Text cantidad = e.Find("amount")?.GetComponent<TMP_Text>();
            if (cantidad != null)
                cantidad.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString(CultureInfo.InvariantCulture) : "";
            // Only the icon, stack, key and equipped mark are set here. Valheim's element also
            // fills a durability bar, which this stub leaves untouched.
            Transform equipado = e.Find("equiped");
            if (equipado != null) equipado.gameObject.SetActive(item != null && item.m_equipped);
        }
    }
}
