using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Core.Barra
{
    /// <summary>
    /// La barra de Artes del héroe activo: los proveedores registrados declaran
    /// si mandan y qué hay en cada casilla; el primero que casa (por prioridad)
    /// manda. Si no casa ninguno, el hotbar del juego sigue como siempre.
    /// </summary>
    public static class BarraArtes
    {
        /// <summary>Casillas propias de la barra (1-4); las 5-8 son las extra de los Packs.</summary>
        public const int Casillas = 4;
        /// <summary>
        /// Stored in the player's custom data: once set, the intro hint is never shown again for
        /// this character. Assigning a slot also sets it.
        /// </summary>
        private const string KeyAviso = "PRIRONOR.Core.BarraAviso";
        /// <summary>
        /// The flash fades linearly over this many seconds. For example, 0.225 s after a failure,
        /// Destello returns 0.5.
        /// </summary>
        private const float DuracionDestello = 0.45f;

        /// <summary>Cuántas casillas atiende la barra: cuatro si así se configuró, si no ocho.</summary>
        public static int Activas =>
            CoreConfig.CasillasHabilidades != null && CoreConfig.CasillasHabilidades.Value == 4 ? 4 : 8;

        /// <summary>Registra (o sustituye, por Id) un proveedor y reordena por prioridad.</summary>
        public static void Registrar(BarraProveedor p)
        {
            // Incomplete providers are dropped silently, because Activo, Llenar and Usar are later
            // called without null checks.
            if (p == null || string.IsNullOrEmpty(p.Id) || p.Activo == null || p.Llenar == null || p.Usar == null) return;
            // Removing by Id first makes re-registering replace the provider instead of adding a
            // duplicate.
            Lista.RemoveAll(x => x.Id == p.Id);
            Lista.Add(p);
            // Ascending order, so the lowest Prioridad is asked first in Para. List.Sort is not
            // stable, so providers with equal priority have no guaranteed order.
            Lista.Sort((a, b) => a.Prioridad.CompareTo(b.Prioridad));
        }

        /// <summary>La barra que manda ahora, o null si no manda ninguna.</summary>
        public static BarraProveedor Para(Player p)
        {
            // A dead player or the feature turned off yields null, which hands every key back to
            // the game's hotbar.
            if (p == null || p.IsDead() || !CoreConfig.BarraArtes.Value) return null;
            // The first provider whose Activo returns true wins. One that throws is logged and
            // skipped, so a later provider can still take over.
            foreach (BarraProveedor b in Lista)
                try { if (b.Activo(p)) return b; }
                catch (Exception e) { MTCorePlugin.Log.LogWarning($"Barra «{b.Id}»: {e.Message}"); }
            return null;
        }

        /// <summary>El ámbito con el que se guardan las Artes de la barra: su clave si la
        /// declara (migrando lo guardado bajo el Id), si no su Id.</summary>
        public static string Ambito(Player p, BarraProveedor b)
        {
            // Clave is optional. A null delegate or an empty key falls back to the Id.
            string clave = b.Clave?.Invoke(p);
            if (string.IsNullOrEmpty(clave)) return b.Id;
            // This runs on every call that resolves a keyed scope, including each slot use and
            // each HUD refresh.
            ArtesUniversales.Migrar(p, b.Id, clave);
            return clave;
        }

        public static BarraProveedor PorId(string id)
        {
            return Lista.Find(x => x.Id == id);
        }

        /// <summary>Las barras que se pueden editar: las que tienen clave y, si sólo
        /// valen equipadas, las que mandan ahora.</summary>
        public static List<BarraProveedor> Editables(Player p)
        {
            List<BarraProveedor> editables = new List<BarraProveedor>();
            foreach (BarraProveedor b in Lista)
                try
                {
                    // Bars without a key are not editable, since assignments are saved under the
                    // key.
                    if (b.Clave == null || string.IsNullOrEmpty(b.Clave(p))) continue;
                    // SoloEquipado bars are editable only while their Activo holds for this
                    // player.
                    if (b.SoloEquipado && !b.Activo(p)) continue;
                    editables.Add(b);
                }
                catch (Exception e) { MTCorePlugin.Log.LogWarning($"Barra «{b.Id}»: {e.Message}"); }
            return editables;
        }

        public static bool AltHeld()
        {
            return ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
        }

        /// <summary>¿Los poderes van con Alt (y los objetos sin él)? Siempre sin el módulo de HUD.</summary>
        public static bool PoderesConAlt =>
            !HudInstalado || (CoreConfig.PoderesConAlt != null && CoreConfig.PoderesConAlt.Value);

        public static bool HudInstalado => Modulos.Instalado(Modulo.Hud);

        /// <summary>¿La tecla pulsada ahora va al objeto del hotbar original?</summary>
        public static bool ModoObjeto()
        {
            // True means the item. If PoderesConAlt is set, a plain key goes to the item and
            // Alt+key to the power. If it is not set, the reverse applies.
            return AltHeld() != PoderesConAlt;
        }

        /// <summary>Pone (o quita, si ya estaba) una opción de la rueda en una casilla de la barra.</summary>
        public static void Asignar(Player p, string proveedorId, int casilla, RuedaOpcion o)
        {
            // Only slots 0-3 can be assigned here. The extra slots 5-8 belong to the Packs.
            if (p == null || o == null || casilla < 0 || casilla >= Casillas) return;
            BarraProveedor b = Lista.Find(x => x.Id == proveedorId);
            int resultado = BarraRules.NoVale;
            // Arts with a universal id are stored by ArtesUniversales. Any other data goes to the
            // provider's own Asignar, if it has one.
            string id = ArtesUniversales.IdDe(o.Dato as Habilidad);
            if (b != null && id != null)
                resultado = ArtesUniversales.Asignar(p, Ambito(p, b), casilla, id);
            else if (b != null && b.Asignar != null)
            {
                try { resultado = b.Asignar(p, casilla, o.Dato); }
                catch (Exception e) { MTCorePlugin.Log.LogWarning($"Barra «{b.Id}»: {e.Message}"); }
                // A provider-stored entry clears any universal Art in that slot, because Usar
                // checks the universal Art first and would hide it.
                if (resultado == BarraRules.Puesto) ArtesUniversales.Vaciar(p, Ambito(p, b), casilla);
            }
            // Positive means set, zero means removed, negative means refused. The slot is shown
            // 1-based.
            string texto = resultado > 0 ? Tr.Get("core_bar_assigned", new object[] { o.Nombre, casilla + 1 })
                : resultado == 0 ? Tr.Get("core_bar_removed", new object[] { o.Nombre, casilla + 1 })
                : Tr.Get("core_bar_cant_assign", new object[] { o.Nombre });
            p.Message(MessageHud.MessageType.TopLeft, texto, 0, null, false);
            p.m_customData[KeyAviso] = "1";
            if (resultado == BarraRules.Puesto) AvisarConflicto(p, casilla, o.Nombre);
        }

        /// <summary>Avisa si la casilla recién fijada tapa un objeto del hotbar original.</summary>
        private static void AvisarConflicto(Player p, int casilla, string arte)
        {
            // When powers use Alt, the plain key still reaches the item, so nothing is hidden.
            if (PoderesConAlt) return;
            ItemDrop.ItemData item = p.GetInventory()?.GetItemAt(casilla, 0);
            if (item?.m_shared == null) return;
            p.Message(MessageHud.MessageType.Center,
                Tr.Get("core_bar_conflict", new object[] { Tr.Localize(item.m_shared.m_name), casilla + 1, arte }), 0, null, false);
        }

        /// <summary>¿Hay un objeto del hotbar en esa casilla?</summary>
        public static bool Tapa(Player p, int casilla)
        {
            return p?.GetInventory()?.GetItemAt(casilla, 0) != null;
        }

        /// <summary>Usa una casilla 1-4: primero el Arte fijada en ella; si no, el proveedor.</summary>
        internal static bool Usar(Player p, BarraProveedor b, int casilla, Func<bool> tecla = null)
        {
            // The hold check is visible only during this call. The finally block resets it, so no
            // later use sees a stale key.
            Habilidad.TeclaMantenida = tecla;
            try
            {
                Habilidad h = ArtesUniversales.En(p, Ambito(p, b), casilla);
                if (h != null)
                {
                    // A failed cast still consumes the key (returns true) and flashes the slot,
                    // instead of falling through to the item.
                    if (!ArtesUniversales.Lanzar(p, h)) Fallo(casilla);
                    return true;
                }
                // The provider's result decides whether the game's hotbar also runs.
                return b.Usar(p, casilla);
            }
            catch (Exception e)
            {
                MTCorePlugin.Log.LogWarning($"Barra «{b.Id}»: {e.Message}");
                return false;
            }
            finally { Habilidad.TeclaMantenida = null; }
        }

        /// <summary>Usa una casilla extra (5-8) de los Packs.</summary>
        internal static bool UsarExtra(Player p, BarraProveedor b, int i, Func<bool> tecla = null)
        {
            // i is the 0-based extra index (0-3). Its flash index is Casillas + i, which is 4-7.
            RuedaOpcion o = PacksArtes.Extra(p, b, i);
            if (o == null || o.Dato == null) return false;
            // An unavailable option still consumes the key, so the failure flashes instead of
            // using an item.
            if (!o.Disponible)
            {
                Fallo(Casillas + i);
                return true;
            }
            Habilidad.TeclaMantenida = tecla;
            try
            {
                Habilidad h = o.Dato as Habilidad;
                if (h != null && ArtesUniversales.IdDe(h) != null)
                {
                    if (!ArtesUniversales.Lanzar(p, h)) Fallo(Casillas + i);
                    return true;
                }
                if (h != null)
                {
                    if (!h.Usar(p)) Fallo(Casillas + i);
                    return true;
                }
                // Data that is not a Habilidad goes to the wheel with the same Id. If there is no
                // such wheel, the key is not consumed.
                RuedaProveedor rueda = Ruedas.PorId(b.Id);
                if (rueda == null) return false;
                rueda.Elegir(p, o);
                return true;
            }
            catch (Exception e)
            {
                MTCorePlugin.Log.LogWarning($"Barra «{b.Id}» 5–8: {e.Message}");
                return false;
            }
            finally { Habilidad.TeclaMantenida = null; }
        }

        /// <summary>La comprobación de «tecla mantenida» de una casilla del hotbar.</summary>
        internal static Func<bool> TeclaHotbar(int casilla)
        {
            if (casilla < 0 || casilla >= TeclasHotbar.Length) return null;
            // In Alt mode the hold check also accepts the raw digit key, not only the bound hotbar
            // button.
            return PoderesConAlt ? TeclasHotbarAlt[casilla] : TeclasHotbar[casilla];
        }

        /// <summary>Marca el fallo de una casilla (destello rojo) y suena.</summary>
        public static void Fallo(int casilla)
        {
            // Indices outside 0-7 still play the sound but never flash.
            if (casilla >= 0 && casilla < FalloEn.Length) FalloEn[casilla] = Time.unscaledTime;
            Tono.Fallo();
        }

        /// <summary>1 recién fallada, decreciendo hasta 0.</summary>
        public static float Destello(int casilla)
        {
            if (casilla < 0 || casilla >= FalloEn.Length) return 0f;
            // For example, 0.09 s after the failure: 1 - 0.09/0.45 = 0.8.
            return 1f - Mathf.Clamp01((Time.unscaledTime - FalloEn[casilla]) / DuracionDestello);
        }

        internal static bool YaAvisado(Player p)
        {
            return p.m_customData.ContainsKey(KeyAviso);
        }

        /// <summary>El aviso de cómo llenar la barra, una sola vez por personaje.</summary>
        internal static void AvisoInicial(Player p)
        {
            if (YaAvisado(p)) return;
            p.m_customData[KeyAviso] = "1";
            p.Message(MessageHud.MessageType.Center,
                Tr.Get("core_bar_intro", new object[] { MTKeys.Rueda.Value, MTKeys.Packs.Value }), 0, null, false);
        }

        /// <summary>
        /// Registrar keeps this list sorted by Prioridad.
        /// </summary>
        private static readonly List<BarraProveedor> Lista = new List<BarraProveedor>();

        private static readonly Func<bool>[] TeclasHotbar =
        {
            () => ZInput.GetButton("Hotbar1"), () => ZInput.GetButton("Hotbar2"),
            () => ZInput.GetButton("Hotbar3"), () => ZInput.GetButton("Hotbar4"),
            () => ZInput.GetButton("Hotbar5"), () => ZInput.GetButton("Hotbar6"),
            () => ZInput.GetButton("Hotbar7"), () => ZInput.GetButton("Hotbar8"),
        };

        private static readonly Func<bool>[] TeclasHotbarAlt =
        {
            () => ZInput.GetButton("Hotbar1") || Input.GetKey(KeyCode.Alpha1),
            () => ZInput.GetButton("Hotbar2") || Input.GetKey(KeyCode.Alpha2),
            () => ZInput.GetButton("Hotbar3") || Input.GetKey(KeyCode.Alpha3),
            () => ZInput.GetButton("Hotbar4") || Input.GetKey(KeyCode.Alpha4),
            () => ZInput.GetButton("Hotbar5") || Input.GetKey(KeyCode.Alpha5),
            () => ZInput.GetButton("Hotbar6") || Input.GetKey(KeyCode.Alpha6),
            () => ZInput.GetButton("Hotbar7") || Input.GetKey(KeyCode.Alpha7),
            () => ZInput.GetButton("Hotbar8") || Input.GetKey(KeyCode.Alpha8),
        };

        /// <summary>
        /// Starting at -99 keeps the flash at 0 when the game starts, since the elapsed time is far
        /// beyond DuracionDestello.
        /// </summary>
        private static readonly float[] FalloEn = { -99f, -99f, -99f, -99f, -99f, -99f, -99f, -99f };
    }
}
