using System;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Durabilidad de las armas mágicas del mod: cada lanzamiento gasta según el rango del hechizo, y
    // un arma rota no se destruye.
    public static class Desgaste
    {
        /// <summary>
        /// With destroyBroken off, a broken item stays in the inventory and can be repaired.
        /// </summary>
        public static void Configurar(ItemDrop.ItemData.SharedData shared, float max, float porNivel)
        {
            shared.m_useDurability = true;
            shared.m_canBeReparied = true;
            shared.m_destroyBroken = false;
            shared.m_maxDurability = max;
            shared.m_durabilityPerLevel = porNivel;
            shared.m_useDurabilityDrain = 1f;
        }

        // ¿El arma del mod que empuñas está rota (durabilidad 0)?
        public static bool Roto(ItemDrop.ItemData w) =>
            w != null && w.m_shared.m_useDurability && w.m_durability <= 0f
            && w.m_dropPrefab != null && w.m_dropPrefab.name.StartsWith("MT_");

        public static void AlLanzar(Player p, Spell s)
        {
            var w = p.GetCurrentWeapon();
            // Only mod items (drop prefab "MT_") that use durability wear down. MT_CanonMk1 never
            // does.
            if (w == null || w.m_dropPrefab == null || !w.m_dropPrefab.name.StartsWith("MT_") || !w.m_shared.m_useDurability) return;
            if (w.m_dropPrefab.name == "MT_CanonMk1") return;
            // Rank 0 costs 1 × rate and rank 2 costs 2 × rate. The result is floored at 0, which
            // matches Roto's <= 0 test.
            var gasto = (1f + 0.5f * s.Rank) * Game.m_durabilityRate;
            w.m_durability = Mathf.Max(0f, w.m_durability - gasto);
        }
    }
}
