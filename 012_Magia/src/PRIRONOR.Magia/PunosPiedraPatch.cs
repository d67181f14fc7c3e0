using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

// Puños de piedra: los golpes sin arma del jugador local ganan daño contundente según su habilidad sin armas.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class PunosPiedraPatch
{
    // Higher priority so it runs before other prefixes
    [HarmonyPriority(600)]
    static void Prefix(Character __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        // Only hits that the local player deals to another character count. A missing player or a
        // null hit skips the bonus.
        if (p == null || hit == null || __instance == p || hit.GetAttacker() != p) return;
        if (!PielPiedra.Activa || hit.m_skill != Skills.SkillType.Unarmed || hit.m_ranged) return;
        ItemDrop.ItemData w = p.GetCurrentWeapon();
        // Holding any real weapon skips the bonus. Only having no weapon, or having the unarmed
        // item, counts as bare hands. Example: skill 50 gives 15 + 0.5 × 40 = 35 extra blunt.
        if (w != null && (p.m_unarmedWeapon == null || w != p.m_unarmedWeapon.m_itemData)) return;
        // Añade daño contundente que escala con la habilidad sin armas. El resto del daño del golpe se conserva.
        hit.m_damage.m_blunt += Mathf.Lerp(15f, 55f, p.GetSkillLevel(Skills.SkillType.Unarmed) / 100f);
    }
}
