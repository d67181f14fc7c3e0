/*
 * Makes an NPC hold a fitting weapon, trying in order the one already in hand, a match in its
 * inventory, and finally an item added to the inventory from the object database. Empunar matches
 * by skill type or by an exact prefab name list, EmpunarMelee prefers daggers and can add a
 * stage-appropriate dagger, and EmpunarRango only equips ranged weapons already carried and never
 * adds one. All three stop with false for a null or dead humanoid, or when a valid network view
 * belongs to another client, so only the owning side changes the equipment. EsArmaRango,
 * EsArmaMelee and EsDaga classify weapons for these searches.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Empuñar el arma que toca a cada NPC: la que ya lleva, una de la mochila o una nueva.
    /// </summary>
    public static class ArmaNpc
    {
        /// <summary>Empuña un arma del grupo: la guardada —de skill pedido o de la lista exacta—, o una nueva de la lista.</summary>
        public static bool Empunar(Humanoid h, Skills.SkillType habilidad, params string[] prefabs)
        {
            if (h == null || h.IsDead()) return false;
            var mando = h.GetComponent<ZNetView>();
            // Without a ZNetView, or with one that is not valid, the check is skipped and the code
            // goes on.
            if (mando != null && mando.IsValid() && !mando.IsOwner()) return false;
            var actual = h.GetCurrentWeapon();
            // The unarmed weapon's item counts as holding nothing, so bare hands never satisfy the
            // request.
            if (actual != null && actual != h.m_unarmedWeapon?.m_itemData
                && (actual.m_shared.m_skillType == habilidad || EsDeLista(actual, prefabs))) return true;
            var inv = h.GetInventory();
            if (inv == null) return false;
            ItemDrop.ItemData guardada = null;
            // The first matching weapon in inventory order wins.
            foreach (var it in inv.GetAllItems())
                if (it.IsWeapon() && (it.m_shared.m_skillType == habilidad || EsDeLista(it, prefabs))) { guardada = it; break; }
            if (guardada == null && prefabs != null && ObjectDB.instance != null)
            {
                // Si no lleva ninguna, se le da la primera de la lista que exista.
                foreach (var pre in prefabs)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(pre);
                    // An unknown prefab name, or an AddItem that returns false, moves on to the
                    // next name in the list.
                    if (prefab == null || !inv.AddItem(prefab, 1)) continue;
                    // The new item is found again by comparing its drop prefab with the one just
                    // added.
                    foreach (var it in inv.GetAllItems()) if (it.m_dropPrefab == prefab) { guardada = it; break; }
                    if (guardada != null) break;
                }
            }
            // True only when a weapon was found and the equip call itself succeeds.
            return guardada != null && h.EquipItem(guardada, true);
        }

        /// <summary>¿El prefab del arma está en la lista?</summary>
        private static bool EsDeLista(ItemDrop.ItemData it, string[] prefabs)
        {
            // Items without a drop prefab can never match by name.
            if (prefabs == null || it.m_dropPrefab == null) return false;
            for (int i = 0; i < prefabs.Length; i++)
                if (it.m_dropPrefab.name == prefabs[i]) return true;
            return false;
        }

        public static bool EsArmaRango(ItemDrop.ItemData it)
        {
            if (it == null || !it.IsWeapon()) return false;
            // Either the bow item type or the bow or crossbow skill is enough to count as ranged.
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || it.m_shared.m_skillType == Skills.SkillType.Bows
                || it.m_shared.m_skillType == Skills.SkillType.Crossbows;
        }

        public static bool EsArmaMelee(ItemDrop.ItemData it)
        {
            if (it == null || !it.IsWeapon()) return false;
            // Any weapon that is not ranged and does not use elemental or blood magic counts as
            // melee.
            return !EsArmaRango(it)
                && it.m_shared.m_skillType != Skills.SkillType.ElementalMagic
                && it.m_shared.m_skillType != Skills.SkillType.BloodMagic;
        }

        public static bool EsDaga(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            // A dagger is recognised either by the knives skill or by a prefab name starting with
            // "Knife".
            return it.m_shared.m_skillType == Skills.SkillType.Knives
                || (it.m_dropPrefab != null && it.m_dropPrefab.name.StartsWith("Knife"));
        }

        /// <summary>Cuerpo a cuerpo: una daga de la mochila, otra arma de melee, o la daga de su etapa si no lleva nada.</summary>
        public static bool EmpunarMelee(Humanoid h)
        {
            if (h == null || h.IsDead()) return false;
            var mando = h.GetComponent<ZNetView>();
            if (mando != null && mando.IsValid() && !mando.IsOwner()) return false;
            var actual = h.GetCurrentWeapon();
            if (actual != null && actual != h.m_unarmedWeapon?.m_itemData && EsArmaMelee(actual)) return true;
            var inv = h.GetInventory();
            if (inv == null) return false;
            ItemDrop.ItemData guardada = null;
            // Two passes make a dagger win over any other melee weapon, even one that comes
            // earlier in the inventory.
            foreach (var it in inv.GetAllItems()) if (it.IsWeapon() && EsDaga(it)) { guardada = it; break; }
            if (guardada == null)
                foreach (var it in inv.GetAllItems()) if (it.IsWeapon() && EsArmaMelee(it)) { guardada = it; break; }
            if (guardada == null && ObjectDB.instance != null)
            {
                var nucleo = h.GetComponent<MochilaNpc>();
                // The stage comes from the NPC's MochilaNpc when it has one, otherwise from
                // Companeros.TierMundo().
                string plomo = MochilaRules.DagaDeEtapa(nucleo != null ? nucleo.TierEquipo : Companeros.TierMundo());
                // KnifeFlint is the fallback when the stage's dagger prefab is not in the
                // database.
                var prefab = ObjectDB.instance.GetItemPrefab(plomo) ?? ObjectDB.instance.GetItemPrefab("KnifeFlint");
                if (prefab != null && inv.AddItem(prefab, 1))
                    foreach (var it in inv.GetAllItems()) if (it.m_dropPrefab == prefab) { guardada = it; break; }
            }
            return guardada != null && h.EquipItem(guardada, true);
        }

        public static bool EmpunarRango(Humanoid h)
        {
            if (h == null || h.IsDead()) return false;
            var mando = h.GetComponent<ZNetView>();
            if (mando != null && mando.IsValid() && !mando.IsOwner()) return false;
            var actual = h.GetCurrentWeapon();
            if (actual != null && actual != h.m_unarmedWeapon?.m_itemData && EsArmaRango(actual)) return true;
            var inv = h.GetInventory();
            if (inv == null) return false;
            ItemDrop.ItemData guardada = null;
            // Unlike the other two methods, a missing ranged weapon is never created here.
            foreach (var it in inv.GetAllItems()) if (it.IsWeapon() && EsArmaRango(it)) { guardada = it; break; }
            return guardada != null && h.EquipItem(guardada, true);
        }
    }
}
