/*
 * Shows the bar's four slots on screen and lets two side mouse buttons trigger slots.
 * BarraArtesHud rebuilds its slot options in Update whenever the commanding provider changes or a
 * 0.2 s timer runs out. It fills the slots from the provider, lets fixed Artes override them,
 * caches the icons of the items in inventory row 0, columns 0-3, and publishes the static Visible
 * flag. OnGUI draws only from that cached state and records the column's rectangle in Ocupa.
 * BarraArtesBotones sends each button through the Packs' mouse mapping to a slot: 0-3 go to
 * BarraArtes.Usar, 4 and above to UsarExtra.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Core.Barra
{
    /// <summary>
    /// Las cuatro casillas de la barra propia en pantalla, en columna a la
    /// derecha; destellan en rojo al fallar y muestran debajo el objeto del
    /// hotbar que comparte la tecla.
    /// </summary>
    public class BarraArtesHud : MonoBehaviour
    {
        /// <summary>
        /// Filled by the provider's Llenar and then overridden by fixed Artes; a null entry is an
        /// empty slot, drawn at 35% alpha.
        /// </summary>
        private readonly RuedaOpcion[] _casillas = new RuedaOpcion[4];
        /// <summary>
        /// Icon of the inventory item at (i, 0), drawn in the corner of the matching slot because
        /// that item shares the slot's number key.
        /// </summary>
        private readonly Sprite[] _objetos = new Sprite[4];
        /// <summary>
        /// Countdown in seconds; when it reaches zero the slots are rebuilt, so Llenar runs about
        /// five times a second at most unless the provider changes.
        /// </summary>
        private float _refresco;
        /// <summary>
        /// Scratch list reused by TieneArtes so the check does not allocate a new list each time.
        /// </summary>
        private static readonly List<RuedaOpcion> Prueba = new List<RuedaOpcion>();
        private static readonly string[] Numeros = { "1", "2", "3", "4" };
        /// <summary>
        /// The provider of the last rebuild, compared by reference so that switching to a different
        /// bar rebuilds at once instead of waiting for the timer.
        /// </summary>
        private BarraProveedor _ultimo;

        /// <summary>Lo que ocupa en pantalla (para no pisar la brújula debajo).</summary>
        public static Rect Ocupa { get; private set; }
        /// <summary>
        /// Set in Update and read by OnGUI; it is false whenever Interfaz.Hud is active or no
        /// provider commands.
        /// </summary>
        public static bool Visible { get; private set; }

        /// <summary>
        /// Requires a living player, a shown game HUD not hidden by the user, and no open
        /// inventory, menu or minimap; otherwise Update treats it as no bar.
        /// </summary>
        private static bool PuedeVerse(Player p)
        {
            return p != null && !p.IsDead() && Hud.instance != null && Hud.instance.IsVisible()
                && !Hud.IsUserHidden() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();
        }

        private void Update()
        {
            // With Interfaz.Hud active this column steps aside completely, and OnGUI checks the
            // same flag.
            if (Interfaz.Hud.Activo) { Visible = false; return; }
            Player p = Player.m_localPlayer;
            BarraProveedor barra = PuedeVerse(p) ? BarraArtes.Para(p) : null;
            // Clearing _ultimo makes the next commanding bar rebuild immediately.
            if (barra == null) { _ultimo = null; Visible = false; return; }

            // Unscaled time keeps refreshing even when game time is paused or slowed.
            _refresco -= Time.unscaledDeltaTime;
            if (!ReferenceEquals(barra, _ultimo) || _refresco <= 0f)
            {
                _ultimo = barra;
                _refresco = 0.2f;
                // Clearing first keeps options from an earlier fill out of slots the provider
                // leaves untouched; after an exception the array is cleared again so a half fill
                // is not shown.
                Array.Clear(_casillas, 0, _casillas.Length);
                try { barra.Llenar(p, _casillas); }
                catch (Exception e)
                { MTCorePlugin.Log.LogWarning($"Barra «{barra.Id}»: {e.Message}"); Array.Clear(_casillas, 0, _casillas.Length); }
                // Las Artes fijadas en una casilla pisan lo que puso la barra.
                for (int i = 0; i < _casillas.Length; i++)
                {   Habilidad h = ArtesUniversales.En(p, BarraArtes.Ambito(p, barra), i);
                    // Ambito is evaluated for each slot and may migrate data saved under the
                    // provider's Id to its declared key.
                    if (h != null) _casillas[i] = h.Opcion(p);
                }
                // El aviso sólo si la barra está vacía y hay Artes con que llenarla.
                if (!Array.Exists(_casillas, o => o != null) && TieneArtes(p)) BarraArtes.AvisoInicial(p);
                // A missing inventory gives null for every item, so no item badges are drawn.
                Inventory inv = p.GetInventory();
                for (int i = 0; i < _objetos.Length; i++)
                { ItemDrop.ItemData item = inv?.GetItemAt(i, 0); _objetos[i] = item?.GetIcon(); }
            }
            // With the wheel open the column stays visible even when empty, so the player can see
            // the slots being assigned.
            Visible = Array.Exists(_casillas, o => o != null) || RuedaHabilidades.Abierta;
        }

        /// <summary>¿Hay Artes con que llenar la barra (y no se avisó aún)?</summary>
        private static bool TieneArtes(Player p)
        {
            // Once the intro has been shown this returns false right away and skips the more
            // expensive checks below.
            if (BarraArtes.YaAvisado(p)) return false;
            if (ArtesUniversales.HayConocidas(p)) return true;
            // Fallback when no Artes are known: any option from the player's wheel counts, and an
            // exception from Llenar counts as none.
            RuedaProveedor r = Ruedas.Para(p);
            if (r == null) return false;
            Prueba.Clear();
            try { r.Llenar(p, Prueba); } catch { return false; }
            return Prueba.Count > 0;
        }

        private void OnGUI()
        {
            // Turning off GUILayout skips the layout pass, since every rectangle is computed by
            // hand.
            useGUILayout = false;
            if (Interfaz.Hud.Activo) return;
            // Drawing happens only on Repaint, so the other IMGUI events for the frame draw
            // nothing.
            if (!Visible || Event.current.type != EventType.Repaint) return;
            float s = MTGui.Scale;
            float tam = 56f * s, sep = 6f * s;
            // At scale 1: tam 56 and sep 6, so alto = 4·56 + 3·6 = 242. On a 1920×1080 screen x =
            // 1920 − 56 − 24 = 1840 and y = (1080 − 242) / 2 = 419.
            float alto = 4f * tam + 3f * sep;
            float x = Screen.width - tam - 24f * s;              // panel derecho; debajo cabe la brújula
            float y = (Screen.height - alto) / 2f;
            // Published so other HUD code can find the column's area.
            Ocupa = new Rect(x, y, tam, alto);
            for (int i = 0; i < 4; i++)
            {
                Rect casilla = new Rect(x, y + i * (tam + sep), tam, tam);
                RuedaOpcion r = _casillas[i];
                Color anterior = GUI.color;
                if (r == null) GUI.color = new Color(1, 1, 1, 0.35f);
                MTGui.Panel(casilla);
                GUI.color = anterior;
                // El fallo destella en rojo sobre la casilla.
                float destello = BarraArtes.Destello(i);
                // Destello goes from 1 right after a failure down to 0 after 0.45 s, and the red
                // overlay's alpha scales with it from 0.55 down to nothing.
                if (destello > 0f)
                {
                    GUI.color = new Color(1f, 0.2f, 0.15f, 0.55f * destello);
                    GUI.DrawTexture(casilla, Texture2D.whiteTexture);
                    GUI.color = anterior;
                }
                Rect icono = new Rect(casilla.x + 3f * s, casilla.y + 3f * s, casilla.width - 6f * s, casilla.height - 6f * s);
                float objeto = 22f * s;
                Rect objetoRect = new Rect(casilla.xMax - objeto - 2f * s, casilla.yMax - objeto - 2f * s, objeto, objeto);
                if (r != null)
                {
                    // An unavailable option is dimmed to 40%; without an icon the option's name is
                    // written in the slot, grey when unavailable.
                    if (r.Icono != null) MTGui.Icon(icono, r.Icono, r.Disponible ? 1f : 0.4f);
                    else MTGui.Label(icono, r.Nombre, 10, r.Disponible ? MTGui.Texto : MTGui.Gris, TextAnchor.MiddleCenter, false);
                    // The cooldown strip fills 1 − Espera, clamped, so an Espera of 0.25 shows a
                    // strip three quarters full; it is drawn only while Espera is above zero.
                    if (r.Espera > 0f)
                        MTGui.Bar(new Rect(casilla.x + 5f * s, casilla.yMax - 8f * s, casilla.width - 10f * s, 4f * s), 1f - Mathf.Clamp01(r.Espera), r.Color);
                    if (r.Resaltada)
                        MTGui.Label(new Rect(casilla.x, casilla.yMax - 20f * s, casilla.width - 4f * s, 18f * s), "◆", 16, MTGui.Oro, TextAnchor.LowerRight, true);
                }
                // The item badge goes on a dark backdrop so it stands out from the Arte icon
                // beneath it.
                if (_objetos[i] != null)
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    GUI.DrawTexture(objetoRect, Texture2D.whiteTexture);
                    GUI.color = anterior;
                    MTGui.Icon(objetoRect, _objetos[i], 1f);
                    // When powers go without Alt, reaching the item needs Alt (ModoObjeto is
                    // AltHeld ≠ PoderesConAlt), so "Alt" is labelled beside the item only if the
                    // slot also holds an Arte.
                    if (r != null && !BarraArtes.PoderesConAlt)
                        MTGui.Label(new Rect(objetoRect.x - 26f * s, objetoRect.y, 26f * s, objetoRect.height),
                            "Alt", 10, MTGui.Texto, TextAnchor.MiddleRight, true);
                }
                // The key hint follows the same rule: "Alt+n" when powers need Alt, otherwise just
                // the number, gold when the slot is filled.
                MTGui.Label(new Rect(casilla.x + 4f * s, casilla.y + 2f * s, casilla.width - 6f * s, 18f * s),
                    BarraArtes.PoderesConAlt ? AltNumeros[i] : Numeros[i],
                    13, r != null ? MTGui.Oro : MTGui.Gris, TextAnchor.UpperLeft, true);
            }
        }

        private static readonly string[] AltNumeros = { "Alt+1", "Alt+2", "Alt+3", "Alt+4" };
    }

    /// <summary>
    /// Los botones laterales del ratón como atajos a casillas de la barra,
    /// según lo que los Packs asignen a cada botón.
    /// </summary>
    public class BarraArtesBotones : MonoBehaviour
    {
        /// <summary>
        /// Returns 0 or 1 for the first configured button pressed, checking button 1 first, or −1
        /// when neither is pressed.
        /// </summary>
        private static int Pulsada()
        {
            if (Pulsa(MTKeys.BotonBarra1)) return 0;
            if (Pulsa(MTKeys.BotonBarra2)) return 1;
            return -1;
        }
        /// <summary>
        /// A null config entry counts as not pressed.
        /// </summary>
        private static bool Pulsa(ConfigEntry<KeyCode> k) { return k != null && RatonLateral.Pulsado(k.Value); }

        private void Update()
        {
            int casilla = Pulsada();
            // With the wheel open the buttons do nothing here.
            if (casilla < 0 || RuedaHabilidades.Abierta) return;
            Player p = Player.m_localPlayer;
            if (!EntradaJuego.Libre(p)) return;
            BarraProveedor b = BarraArtes.Para(p);
            if (b != null)
            {
                BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> boton = casilla == 0 ? MTKeys.BotonBarra1 : MTKeys.BotonBarra2;
                // Raton maps each button to a slot index; negative values, or values at or above
                // Activas (so 4-7 when only four slots are configured), fall through without any
                // action.
                int s = PacksArtes.Raton(p, b)[casilla];
                // Reads the same button again, and is passed as the held-key check that Usar and
                // UsarExtra install for the duration of the use.
                System.Func<bool> mantenida = () => boton != null && RatonLateral.Mantenido(boton.Value);
                if (s < 0 || s >= BarraArtes.Activas) return;
                if (s < BarraArtes.Casillas) BarraArtes.Usar(p, b, s, mantenida);
                else BarraArtes.UsarExtra(p, b, s - BarraArtes.Casillas, mantenida);
            }
        }
    }
}
