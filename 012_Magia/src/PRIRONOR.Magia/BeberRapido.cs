/*
 * Checks two configurable keys every frame for the local player and drinks the best-fitting potion
 * from the inventory. One key heals; the other refills whichever of stamina, eitr or Manto charge
 * is lowest as a share of its maximum. Potion data comes from Pociones.De by prefab name, and
 * cooldowns come from EsperasConsumibles. A failure plays Tono.Fallo and shows a localized
 * top-left message.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Teclas rápidas: curarse y recargar el recurso más bajo.
    public class BeberRapido : MonoBehaviour
    {
        void Update()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !Caster.CanTakeInput()) return;
            // Healing returns early, so if both keys go down in the same frame, only healing
            // happens.
            if (MTKeys.Curarse.Value != KeyCode.None && MTKeys.Down(MTKeys.Curarse)) { Curarse(p); return; }
            if (MTKeys.Recurso.Value != KeyCode.None && MTKeys.Down(MTKeys.Recurso)) Recurso(p);
        }

        static void Curarse(Player p)
        {
            float falta = p.GetMaxHealth() - p.GetHealth();
            // Less than one missing point counts as full health.
            if (falta < 1f) { Fallar(p, "magia_quick_full"); return; }
            if (!EsperasConsumibles.Listo(p, "vida")) { Tono.Fallo(); return; }
            var inv = p.GetInventory();
            // Beber returns true whenever it finds a healing potion, even if drinking fails. So
            // the scroll fallback runs only when no healing potion is carried.
            if (Beber(p, Mejor(inv, "vida", null, falta))) return;
            // Última opción si no quedan pócimas: un pergamino de curación.
            var pg = Buscar(inv, "MT_PergaminoCuracion");
            // The scroll is removed only when using it succeeds.
            if (pg != null) { if (PergaminosConsumibles.Usar(p, "MT_PergaminoCuracion")) inv.RemoveOneItem(pg); return; }
            Fallar(p, "magia_quick_no_heal");
        }

        // Recarga lo que esté más agotado: estamina y maná (toki incluido con el Manto).
        static void Recurso(Player p)
        {
            var inv = p.GetInventory();
            ItemDrop.ItemData elegido = null;
            // A resource must be below 99% to be considered, and each accepted candidate lowers
            // this threshold to its own ratio.
            float peor = 0.99f;
            Probar(inv, "estamina", null, p.GetStamina(), p.GetMaxStamina(), ref peor, ref elegido);
            // Eitr draws on mana potions with no type, while Manto charge draws on mana potions of
            // type toki, so the two use separate stock.
            if (p.GetMaxEitr() > 0f) Probar(inv, "mana", null, p.GetEitr(), p.GetMaxEitr(), ref peor, ref elegido);
            float toki = PRIRONOR.Core.Touki.Manto.MaxCharge(p);
            if (PRIRONOR.Core.Touki.Manto.Active && toki > 0f) Probar(inv, "mana", "toki", PRIRONOR.Core.Touki.Manto.Charge, toki, ref peor, ref elegido);
            if (elegido == null) { Fallar(p, "magia_quick_no_resource"); return; }
            Beber(p, elegido);
        }

        static void Probar(Inventory inv, string cat, string tipo, float actual, float max, ref float peor, ref ItemDrop.ItemData elegido)
        {
            if (max <= 0f) return;
            float r = actual / max;
            // Skips any resource not lower than the current best and any category still on
            // cooldown. Example: stamina 30/100 (0.30) is checked first; eitr 50/80 (0.625) then
            // fails this check, so the stamina potion stays chosen.
            if (r >= peor || EsperasConsumibles.Falta(Player.m_localPlayer, cat) > 0f) return;
            var it = Mejor(inv, cat, tipo, max - actual);
            if (it == null) return;
            peor = r; elegido = it;
        }

        // La más corta que cubra lo que falta; si no, la más grande.
        static ItemDrop.ItemData Mejor(Inventory inv, string cat, string tipo, float falta)
        {
            ItemDrop.ItemData corta = null, larga = null;
            float cCorta = float.MaxValue, cLarga = -1f;
            foreach (var it in inv.GetAllItems())
            {
                var d = Pociones.De(it?.m_dropPrefab?.name);
                if (d == null || d.Categoria != cat || d.Tipo != tipo || d.Cantidad <= 0f) continue;
                // Example: with 40 missing and potions of 25, 50 and 75, this picks 50; with 100
                // missing it falls back to the largest, 75.
                if (d.Cantidad >= falta && d.Cantidad < cCorta) { corta = it; cCorta = d.Cantidad; }
                if (d.Cantidad > cLarga) { larga = it; cLarga = d.Cantidad; }
            }
            return corta ?? larga;
        }

        static bool Beber(Player p, ItemDrop.ItemData it)
        {
            var d = it != null ? Pociones.De(it.m_dropPrefab?.name) : null;
            if (d == null) return false;
            // The potion is removed only if Pociones.Beber succeeds, but the method still returns
            // true.
            if (Pociones.Beber(p, d)) p.GetInventory().RemoveOneItem(it);
            return true;
        }

        static ItemDrop.ItemData Buscar(Inventory inv, string prefab)
        {
            foreach (var it in inv.GetAllItems())
                if (it?.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it;
            return null;
        }

        static void Fallar(Player p, string clave)
        {
            Tono.Fallo();
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get(clave));
        }
    }
}
