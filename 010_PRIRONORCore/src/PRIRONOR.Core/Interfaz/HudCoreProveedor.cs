/*
 * Registers core's part of the shared HUD and, on each refresh, writes into the state that
 * Hud.Llenar has just cleared: art slots merged with the hotbar items, the Manto gauge, the
 * health, stamina, mana and Tōki bars, active status effects and active foods. Each step reads the
 * player and the Manto statics and sets fields directly. Because core registers with priority 0,
 * any provider with a higher priority fills afterwards and can overwrite these values.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>
    /// Lo que MT Core pone en el HUD común: la barra de artes con los objetos del
    /// hotbar, el Manto, las barras de vida, estamina, maná y Tōki y los efectos activos.
    /// Llena primero: los demás mods pisan lo suyo después.
    /// </summary>
    public static class HudCoreProveedor
    {
        public const string Id = "core";

        /// <summary>
        /// Holds one option per slot and is reused on every refresh. The Array.Clear at the start
        /// of LlenarBarraArtes keeps the previous call's options from reappearing.
        /// </summary>
        private static readonly RuedaOpcion[] Opciones = new RuedaOpcion[EstadoHud.NumCasillas];

        public static void Registrar()
        {
            // Registrar places a provider after every entry whose priority is less than or equal
            // to its own, so priority 0 comes before any provider with a positive priority.
            Hud.Registrar(new ProveedorHud { Id = Id, Prioridad = 0, Llenar = Llenar });
        }

        private static void Llenar(Player p, EstadoHud e)
        {
            // When the player is dead or absent, core adds nothing and the state stays as
            // Hud.Llenar cleared it.
            if (p == null || p.IsDead()) return;
            LlenarBarraArtes(p, e);
            LlenarManto(p, e);
            LlenarBarras(p, e);
            LlenarEstados(p, e);
            LlenarComidas(p, e);
        }

        /// <summary>Las comidas activas con el tiempo que les queda de lo que duran.</summary>
        private static void LlenarComidas(Player p, EstadoHud e)
        {
            List<Player.Food> comidas = p.GetFoods();
            if (comidas == null) return;
            foreach (Player.Food f in comidas)
                if (f?.m_item != null) e.AnadirComida(f.m_item.GetIcon(), f.m_time, f.m_item.m_shared.m_foodBurnTime);
        }

        private static void LlenarBarraArtes(Player p, EstadoHud e)
        {
            BarraProveedor b = BarraArtes.Para(p);
            e.Libre = PacksArtes.EsLibre(p);
            System.Array.Clear(Opciones, 0, Opciones.Length);
            // This stays null when there is no bar provider or the bar is free, and then the
            // slots' Boton and Raton are left unset.
            int[] raton = null;
            if (b != null && !e.Libre)
            {
                PacksArtes.Llenar(p, b, PacksArtes.Activo(p, b), Opciones);
                raton = PacksArtes.Raton(p, b);
                // Group text is shown only when there is more than one pack. Activo is zero-based,
                // so pack 0 is shown as group 1.
                if (PacksArtes.Tiene(p, b) && PacksArtes.Cantidad(p, b) > 1)
                    e.PackTexto = Tr.Get("core_group_n", PacksArtes.Activo(p, b) + 1);
            }

            Inventory inv = p.GetInventory();
            int activas = BarraArtes.Activas;
            for (int i = 0; i < e.Casillas.Length; i++)
            {
                CasillaHud c = e.Casillas[i];
                // Slots at or beyond BarraArtes.Activas get no art, even if Opciones holds one for
                // them.
                RuedaOpcion o = i < activas ? Opciones[i] : null;
                if (o != null)
                {
                    Habilidad h = o.Dato as Habilidad;
                    c.EsArte = true;
                    c.Icono = o.Icono;
                    c.Disponible = o.Disponible;
                    c.Espera = Mathf.Clamp01(o.Espera);
                    // For a Habilidad, this shows whether it is prepared. For any other data it
                    // falls back to the option's highlight.
                    c.Cargada = h != null ? Preparadas.Contiene(p, h) : o.Resaltada;
                    c.Modo = MarcasModo.Modo(h, p);
                    c.Toki = MarcasModo.Toki(h);
                    e.BarraArtesVisible = true;
                }
                if (raton != null)
                {
                    // raton holds two slot indices. For example, {2, 5} gives slot 2 Boton 1, slot
                    // 5 Boton 2 and every other slot 0.
                    c.Boton = raton[0] == i ? 1 : raton[1] == i ? 2 : 0;
                    c.Raton = c.Boton > 0;
                }
                // Slot i also shows the inventory item at column i of row 0, the hotbar row.
                ItemDrop.ItemData item = inv?.GetItemAt(i, 0);
                if (item == null) continue;
                c.Objeto = item.GetIcon();
                c.TapaObjeto = c.EsArte;
                c.ObjetoEquipado = item == Campos.ManoDerecha(p) || item == Campos.ManoIzquierda(p)
                    || item == Campos.Pecho(p);
                // Only stackable items show a count; items whose max stack is 1 get an empty
                // string.
                c.Cantidad = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString(CultureInfo.InvariantCulture) : "";
            }
        }

        private static void LlenarManto(Player p, EstadoHud e)
        {
            if (ToukiRules.Level(p) <= 0 && !Manto.Active) return;
            float max = Manto.MaxCharge(p);
            e.MantoVisible = true;
            e.MantoActivo = Manto.Active;
            e.MantoEspera = Manto.Espera;
            // With a charge of 30 and a maximum of 120, this gives 0.25. A maximum of 0 gives 0
            // instead of a division.
            e.MantoCarga = max > 0f ? Mathf.Clamp01(Manto.Charge / max) : 0f;
            e.MantoApagando = Manto.Apagando;
        }

        private static void LlenarBarras(Player p, EstadoHud e)
        {
            Poner(e.Barra("vida"), true, p.GetHealth(), p.GetMaxHealth(), false);
            Poner(e.Barra("estamina"), true, p.GetStamina(), p.GetMaxStamina(), false);
            float eitr = p.GetEitr(), maxEitr = p.GetMaxEitr();
            // The bar needs some maximum eitr. It is then shown if the config entry is missing or
            // set, or if eitr is more than half a point below the maximum. For example, 99.6 of
            // 100 stays hidden when the entry is off.
            bool mana = maxEitr > 0f && (CoreConfig.BarraManaSiempre == null || CoreConfig.BarraManaSiempre.Value || eitr < maxEitr - 0.5f);
            Poner(e.Barra("mana"), mana, eitr, maxEitr, Manto.Transferring);
            float maxToki = Manto.MaxCharge(p);
            Poner(e.Barra("toki"), maxToki > 0f && (Manto.Active || Manto.Charge > 0f), Manto.Charge, maxToki, Manto.EnOleada);
        }

        private static void Poner(BarraHud b, bool visible, float valor, float maximo, bool brilla)
        {
            b.Visible = visible;
            b.Valor = valor;
            b.Maximo = maximo;
            b.Brilla = brilla;
            // Both numbers round up, so 12.1 of 50 reads "13 / 50".
            b.Texto = Mathf.CeilToInt(valor).ToString(CultureInfo.InvariantCulture) + " / "
                + Mathf.CeilToInt(maximo).ToString(CultureInfo.InvariantCulture);
        }

        private static void LlenarEstados(Player p, EstadoHud e)
        {
            List<StatusEffect> efectos = p.GetSEMan()?.GetStatusEffects();
            if (efectos == null) return;
            foreach (StatusEffect se in efectos)
            {
                if (se == null || se.m_icon == null) continue;
                // This is the fraction left. A ttl of 60 with 15 elapsed gives 0.75, and effects
                // with no ttl give 0.
                float queda = se.m_ttl > 0f ? Mathf.Clamp01(1f - se.GetDuration() / se.m_ttl) : 0f;
                e.AnadirEstado(se.m_icon, se.GetIconText(), queda, Color.white);
            }
        }
    }
}
