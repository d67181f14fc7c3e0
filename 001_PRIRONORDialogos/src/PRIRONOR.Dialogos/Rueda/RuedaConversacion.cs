using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Core.UI;
using UnityEngine;

namespace PRIRONOR.Dialogos.Rueda
{
    /// <summary>
    /// Hablar con un NPC al interactuar con él. Al abrir, el NPC se queda quieto mirando al jugador;
    /// la conversación se cierra al alejarse, al moverse, con los botones derecho o central o con Escape.
    /// Los grupos abren sus opciones en el mismo panel.
    /// </summary>
    public class RuedaConversacion : MonoBehaviour
    {
        /// <summary>
        /// Shared between openings; Llenar clears and refills it each time.
        /// </summary>
        private static readonly List<RuedaOpcion> Opciones = new List<RuedaOpcion>(10);

        private const float DistanciaMax = 6f;

        private static readonly string[] Moverse = { "Forward", "Backward", "Left", "Right", "Jump" };

        public static bool Abierta { get; private set; }
        /// <summary>
        /// While a group is open, «_marcada» keeps the top-level row so Volver can return to it.
        /// </summary>
        private static int _inicio, _marcada = -1;

        /// <summary>
        /// With a group open, the marked row is the inner list's row.
        /// </summary>
        private static int Marcada => _lista != null ? _filaMarcada : _marcada;

        // la última posición del ratón: solo se marca bajo el cursor cuando se mueve
        private static Vector2 _ultimoRaton;

        private static Character _npc;
        private static float _abiertaEn;

        public static bool Abrir(Character npc, Player p)
        {
            if (npc == null || p == null || Abierta) return false;

            ConversacionNpc.Llenar(npc, p, Opciones);
            // Returning false here lets the interaction patch run the game's normal interaction.
            if (Opciones.Count == 0) return false;

            _npc = npc;
            _marcada = 0;
            // The inner level from the last conversation is dropped before the panel is prepared.
            _lista = null;
            _filaMarcada = -1;
            _abiertaEn = Time.unscaledTime;
            _inicio = 0;
            _ultimoRaton = Raton();

            PanelConversacion.Preparar(npc, Opciones);

            Abierta = true;
            MediadorFocoUI.SolicitarFoco(nameof(RuedaConversacion), true, Cerrar);
            BloqueoClic.VaciarCola(p);

            RetratoNpc.Empezar(npc);
            Detener(npc);
            return true;
        }

        private static List<RuedaOpcion> _lista;
        private static int _filaMarcada = -1;
        private static string _titulo;

        /// <summary>
        /// Abrir con una lista del que llama en lugar de los temas; «Volver» lleva a los temas.
        /// </summary>
        public static void AbrirLista(Character npc, Player p, List<RuedaOpcion> lista)
        {
            if (lista == null || lista.Count == 0) return;
            // The caller's list is shown only if the NPC has topics of its own; otherwise Abrir
            // fails and nothing opens.
            if (!Abrir(npc, p)) return;

            _lista = lista;
            _filaMarcada = 0;
            _titulo = null;
            PanelConversacion.Guardar(lista);
        }

        private static Character _quieto;
        private static MonsterAI _iaPausada;

        /// <summary>
        /// Plantarse, solo si este cliente lo controla; si tiene IA de criatura, se le pausa mientras
        /// dura la conversación.
        /// </summary>
        private static void Detener(Character npc)
        {
            // Releases any NPC held before, so a paused AI is re-enabled before another is taken.
            Soltar();

            ZNetView nview = npc.GetComponent<ZNetView>();
            // On a client that does not own the NPC, «_quieto» stays null and Mirarte does
            // nothing.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            _quieto = npc;

            MonsterAI ia = npc.GetComponent<MonsterAI>();
            // Only an AI that was enabled is recorded, so Soltar never turns on one that was
            // already off.
            if (ia != null && ia.enabled)
            {
                ia.enabled = false;
                _iaPausada = ia;
            }

            npc.SetMoveDir(Vector3.zero);
        }

        /// <summary>Devolver la IA pausada y dejar de retener al NPC.</summary>
        private static void Soltar()
        {
            if (_iaPausada != null) _iaPausada.enabled = true;
            _iaPausada = null;
            _quieto = null;
        }

        /// <summary>Girar al NPC quieto hacia el jugador.</summary>
        private static void Mirarte(Player p)
        {
            // Turns only the NPC held for this conversation.
            if (_quieto == null || _quieto != _npc) return;

            _quieto.SetMoveDir(Vector3.zero);

            Vector3 a = p.transform.position - _quieto.transform.position;
            a.y = 0f;
            // Under 0.1 m of horizontal distance the direction is too short to normalize reliably.
            if (a.sqrMagnitude < 0.01f) return;

            _quieto.SetLookDir(a.normalized, 0f);
            // At 60 fps the factor is 6/60 = 0.1, so each frame closes about a tenth of the
            // remaining turn.
            _quieto.transform.rotation = Quaternion.Slerp(_quieto.transform.rotation,
                Quaternion.LookRotation(a.normalized), Time.deltaTime * 6f);
        }

        public static void Cerrar()
        {
            if (!Abierta) return;
            Soltar();
            // Blocks clicks for half a second so the click that closed the panel does not act on
            // the world.
            BloqueoClic.Bloquear(0.5f);
            BloqueoClic.VaciarCola(Player.m_localPlayer);
            // «Abierta» is false before focus is released, so any re-entry into Cerrar stops at
            // the first check.
            Abierta = false;
            MediadorFocoUI.LiberarFoco(nameof(RuedaConversacion));
            _npc = null;
            _marcada = -1;
            _lista = null;
            _filaMarcada = -1;

            // la cara se quita con quien la daba
            RetratoNpc.Parar();
        }

        private void OnDisable() { if (Abierta) Cerrar(); }

        private void Update()
        {
            if (!Abierta) return;

            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || _npc == null || _npc.IsDead() || InventoryGui.IsVisible() ||
                Menu.IsVisible() ||
                Vector3.Distance(p.transform.position, _npc.transform.position) > DistanciaMax)
            {
                Cerrar();
                return;
            }

            BloqueoClic.VaciarCola(p);
            // Turning starts on the first frame, before the grace period below.
            Mirarte(p);

            // tras abrir, dar un instante antes de que el botón que cierra valga
            if (Time.unscaledTime - _abiertaEn < 0.15f) return;

            // los botones derecho y central cierran
            if (Input.GetMouseButtonDown(1) ||
                Input.GetMouseButtonDown(2)) { Cerrar(); return; }

            // …y moverse también
            foreach (string b in Moverse)
                if (ZInput.GetButtonDown(b)) { Cerrar(); return; }

            // Apuntar runs before Marcar(Marcada), so a mouse move wins over the kept mark; Marcar
            // also re-clamps «_inicio» every frame.
            Apuntar();

            Marcar(Marcada);

            if (ZInput.GetButtonDown("Use")) Elegir(p);
        }

        /// <summary>La posición del ratón en coordenadas de la GUI.</summary>
        private static Vector2 Raton()
        {
            // Input counts y from the bottom and the GUI from the top.
            return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }

        private static List<RuedaOpcion> ListaVisible()
        {
            return _lista ?? Opciones;
        }

        /// <summary>Marcar la fila bajo el ratón cuando este se mueve.</summary>
        private static void Apuntar()
        {
            Vector2 r = Raton();
            // Moves under 1 px are ignored so a still cursor does not undo a keyboard selection.
            if ((r - _ultimoRaton).sqrMagnitude < 1f) return;
            _ultimoRaton = r;

            List<RuedaOpcion> lista = ListaVisible();
            int encima = PanelConversacion.BajoCursor(PanelConversacion.Caja(lista.Count), r, _inicio, lista.Count);
            if (encima >= 0) Marcar(encima);
        }

        private static void Marcar(int indice)
        {
            if (_lista != null) _filaMarcada = indice;
            else _marcada = indice;

            int capacidad = PanelConversacion.Capacidad(PanelConversacion.Caja(ListaVisible().Count));
            // Scroll window: with 8 rows and capacity 5, marking row 6 gives «_inicio» 2, and the
            // clamp keeps it between 0 and 3.
            if (indice < _inicio) _inicio = indice;
            else if (indice >= _inicio + capacidad) _inicio = indice - capacidad + 1;
            _inicio = Mathf.Clamp(_inicio, 0, Mathf.Max(0, ListaVisible().Count - capacidad));
        }

        private static void MoverSeleccion(int paso)
        {
            int n = ListaVisible().Count;
            // Wraps around: with 4 rows, going up from row 0 gives (0 − 1 + 4) % 4 = 3.
            if (n > 0) Marcar((Marcada + paso + n) % n);
        }

        /// <summary>Volver del nivel de dentro al principal: lo mismo que el botón de atrás</summary>
        private static void Volver()
        {
            _lista = null;
            _filaMarcada = -1;
            _titulo = null;
            _inicio = 0;
            // Max guards against «_marcada» being −1.
            Marcar(Mathf.Max(0, _marcada));
        }

        private static void Elegir(Player p)
        {
            RuedaOpcion o;
            // A marked row past the end of the list chooses nothing.
            if (_lista != null && _filaMarcada >= 0)
                o = _filaMarcada < _lista.Count ? _lista[_filaMarcada] : null;
            else
                o = _marcada >= 0 && _marcada < Opciones.Count ? Opciones[_marcada] : null;

            // Unavailable options, groups included, do nothing when chosen.
            if (o == null || !o.Disponible) return;

            // un grupo abre sus hijos en el mismo panel
            if (o.Hijos != null && o.Hijos.Count > 0)
            {
                // A group inside a group replaces the list; Volver goes back to the top level, not
                // to the parent.
                _lista = o.Hijos;
                _titulo = o.Nombre;
                _filaMarcada = 0;
                _inicio = 0;
                return;
            }

            // Closed before the action runs, so the action can open a new conversation; Abrir
            // refuses while «Abierta» is true.
            Cerrar();
            if (!(o.Dato is System.Action<Player> accion)) return;

            try { accion(p); }
            catch (System.Exception e) { MTDialogosPlugin.Log.LogWarning("Conversación: " + e.Message); }
        }

        private void OnGUI()
        {
            // Skips Unity's layout pass, since the panel is drawn from fixed rects.
            useGUILayout = false;

            if (!Abierta || _npc == null) return;

            Event e = Event.current;

            // la rueda del ratón mueve la selección
            if (e.type == EventType.ScrollWheel)
            {
                MoverSeleccion(e.delta.y > 0f ? 1 : -1);
                e.Use();
                return;
            }

            switch (e.type)
            {
                case EventType.MouseDown:
                    {
                        // The click is consumed even during the grace period, so it never reaches
                        // the game.
                        e.Use();
                        // justo después de abrir, ningún clic vale
                        if (Time.unscaledTime - _abiertaEn < 0.15f) break;
                        // Any button other than the left one closes.
                        if (e.button != 0) { Cerrar(); break; }

                        List<RuedaOpcion> lista = ListaVisible();
                        Rect caja = PanelConversacion.Caja(lista.Count);
                        Vector2 raton = Raton();

                        // «Volver» del nivel de dentro a la lista
                        if (_lista != null && PanelConversacion.Volver(caja).Contains(raton)) { Volver(); break; }

                        // lo pulsado bajo el cursor: lo mismo que si se hubiera marcado y elegido
                        int bajo = PanelConversacion.BajoCursor(caja, raton, _inicio, lista.Count);
                        if (bajo >= 0) { Marcar(bajo); Elegir(Player.m_localPlayer); break; }

                        // lo de fuera del panel, también cierra
                        if (!caja.Contains(raton)) Cerrar();
                        break;
                    }
                case EventType.KeyDown:
                    if (e.keyCode == KeyCode.Escape)
                    {
                        e.Use();
                        // Tells the Escape handler the key was already used, so it is not handled
                        // a second time.
                        VentanasEsc.EscUsado();
                        Cerrar();
                    }
                    else if (e.keyCode == KeyCode.UpArrow || e.keyCode == KeyCode.DownArrow)
                    {
                        MoverSeleccion(e.keyCode == KeyCode.DownArrow ? 1 : -1);
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.LeftArrow)
                    {
                        if (_lista != null) Volver();
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                    {
                        // Enter keeps the same 0.15 s grace as clicks.
                        if (Time.unscaledTime - _abiertaEn >= 0.15f) Elegir(Player.m_localPlayer);
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    PanelConversacion.Dibujar(ListaVisible(), Marcada, _inicio, _lista != null, _titulo,
                        _abiertaEn);
                    break;
            }
        }
    }

    /// <summary>Con la conversación abierta, el cursor queda libre y visible.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class RuedaConversacionCursorPatch
    {
        private static void Postfix()
        {
            if (!RuedaConversacion.Abierta) return;
            // Runs after the game sets the capture, so it overrides the lock every frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Interactuar con un NPC abre la conversación en lugar de lo de siempre, si hay algo que decirle.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    public static class RuedaConversacionInteractPatch
    {
        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            // Held or alternate interactions, an empty target, and players other than the local
            // one fall through to the game.
            if (hold || alt || go == null || __instance != Player.m_localPlayer) return true;

            // While a wheel is open, interaction is swallowed; Update handles «Use» as a choice.
            if (RuedaConversacion.Abierta || RuedaHabilidades.Abierta) return false;

            Character npc = go.GetComponentInParent<Character>();
            // Players and dead characters keep the normal interaction.
            if (npc == null || npc is Player || npc.IsDead()) return true;

            // The original method is skipped only when the conversation actually opened.
            return !RuedaConversacion.Abrir(npc, __instance);
        }
    }
}
