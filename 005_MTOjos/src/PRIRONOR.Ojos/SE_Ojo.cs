using UnityEngine;

namespace PRIRONOR.Ojos;

// Efecto de estado de un ojo: nombre, descripción e icono del objeto; muestra su durabilidad restante.
public class SE_Ojo : StatusEffect
{
  public string Ojo;  // prefab

  public static StatusEffect Crear(string prefab, ItemDrop.ItemData.SharedData s)
  {
    var se = ScriptableObject.CreateInstance<SE_Ojo>();
    se.name = "MT_SE_" + prefab;
    se.Ojo = prefab;
    se.m_name = s.m_name;
    se.m_tooltip = s.m_description;
    se.m_icon = s.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null;
    Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
    return se;
  }

  public override string GetIconText()
  {
    ItemDrop.ItemData it = Desgaste.Item(Ojo);
    // Empty text when the item is not found or has no durability.
    if (it == null || !it.m_shared.m_useDurability) return "";
    // Rounds up; Max(1) keeps zero max durability from dividing. Example: 37.2 of 200 gives 18.6,
    // shown as "19%".
    return Mathf.CeilToInt(100f * it.m_durability / Mathf.Max(1f, it.GetMaxDurability())) + "%";
  }
}
