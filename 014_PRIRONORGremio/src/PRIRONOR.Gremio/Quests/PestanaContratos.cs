/*
 * Shows the contracts tab: a scrollable two-column stack of tilted papers on the left and a
 * `HojaContrato` sheet for the chosen one on the right. `Rellenar` builds the list, with the
 * player's active contracts first and then the contracts for their rank that are available in the
 * board's zone. `Abrir` refills the list and keeps the previous choice if it is still listed. When
 * the sheet's `Dibujar` returns true, `Abrir` runs again, so the list and selection are rebuilt
 * after that action.
 */
using System.Collections.Generic;
using PRIRONOR.Comercio;
using PRIRONOR.Core;
using I18n = PRIRONOR.Core.I18n;
using PRIRONOR.Gremio.Correo;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// CONTRATOS: los papeles del tablón y su hoja de al lado. Cada papel
    /// lleva el título, el icono de contrato, el rango y la recompensa.
    /// </summary>
    internal sealed class PestanaContratos : IPestanaTablon
    {
        const float AnchoPapeles = 200f, AltoPapel = 62f, Hueco = 6f;

        readonly List<GuildQuestDef> _contratos = new List<GuildQuestDef>();
        /// <summary>
        /// A single sheet drawer reused for whichever contract is chosen.
        /// </summary>
        readonly HojaContrato _hoja = new HojaContrato();

        GuildQuestDef _elegido;
        Vector2 _papeles;

        public string Etiqueta { get { return I18n.Tr.Get("gremio_ui_contracts"); } }
        public string Titulo { get { return I18n.Tr.Get("gremio_tablon_name"); } }
        public string Icono { get { return "UI/ventana_tablon.png"; } }

        public string Subtitulo(Player p)
        {
            return I18n.Tr.Get("gremio_rank_points", GuildQuestManager.GetPlayerRank(p), GuildQuestManager.GetPlayerPoints(p));
        }

        public void Abrir(Player p)
        {
            // The previous choice survives a refill only if the same definition is still in the
            // list; otherwise the first paper is chosen, or none.
            GuildQuestDef antes = _elegido;
            Rellenar(_contratos, p);
            _elegido = antes != null && _contratos.Contains(antes)
                ? antes
                : (_contratos.Count > 0 ? _contratos[0] : null);
            _papeles = Vector2.zero;
        }

        /// <summary>Primero los activos del jugador y luego los de su rango disponibles en la zona.</summary>
        public static void Rellenar(List<GuildQuestDef> lista, Player p)
        {
            // Zone contracts are prepared around the board's location, falling back to the
            // player's position, then the origin.
            Vector3? zona = VentanaTablon.Ubicacion;
            ContratosZona.Preparar(zona ?? (p != null ? p.transform.position : Vector3.zero));

            lista.Clear();
            // Active contracts go first; ids with no known definition are skipped.
            foreach (ContratosRules.Activo a in Contratos.Activos(p))
            {
                GuildQuestDef def = GuildQuestManager.GetQuestById(a.Id);
                if (def != null) lista.Add(def);
            }

            List<GuildQuestDef> del_dia = GuildQuestManager.GetQuestsForRank(GuildQuestManager.GetPlayerRank(p));
            // The rank's list is walked from the end, so its contracts appear in reverse order,
            // skipping ones already added as active and ones the zone does not offer.
            for (int i = del_dia.Count - 1; i >= 0; i--)
                if (!lista.Contains(del_dia[i]) && ContratosZona.Disponible(del_dia[i]))
                    lista.Add(del_dia[i]);
        }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            if (_contratos.Count == 0)
            {
                EstadoListaVacia.Dibujar(zona, I18n.Tr.Get("core_ui_list_empty"), s, null, IconosListaVacia.Contratos);
                return;
            }

            Rect pila = new Rect(zona.x, zona.y + UiPergamino.Px(4f, s),
                UiPergamino.Px(AnchoPapeles, s), zona.height - UiPergamino.Px(4f, s));
            Papeles(p, pila, s);

            Rect hoja = new Rect(pila.xMax + UiPergamino.Px(10f, s), zona.y,
                zona.xMax - pila.xMax - UiPergamino.Px(10f, s), zona.height);
            // A true result means the sheet changed something, so `Abrir` rebuilds the list,
            // revalidates the choice and resets the scroll.
            if (_elegido != null && _hoja.Dibujar(p, _elegido, hoja, acciones, s, false)) Abrir(p);
        }

        void Papeles(Player p, Rect zona, float s)
        {
            float hueco = UiPergamino.Px(Hueco, s);
            float alto = UiPergamino.Px(AltoPapel, s);
            // Alto del icono bajo el título.
            float icono = UiPergamino.Px(15f, s);
            // `(Count + 1) / 2` is the row count rounded up; e.g. 5 contracts at scale 1 give 3 ×
            // (62 + 6) = 204 px, trailing gap included.
            float futuro = (_contratos.Count + 1) / 2 * (alto + hueco);
            bool racha = futuro > zona.height;
            // Half of the width left after the scrollbar allowance and the middle gap.
            float ancho = ((racha ? zona.width - UiPergamino.Px(14f, s) : zona.width) - hueco) / 2f;

            _papeles = GUI.BeginScrollView(zona, _papeles,
                new Rect(0f, 0f, zona.width - (racha ? UiPergamino.Px(14f, s) : 0f),
                    Mathf.Max(zona.height, futuro)));

            for (int i = 0; i < _contratos.Count; i++)
            {
                GuildQuestDef c = _contratos[i];
                // Paper `i` takes column `i % 2` and row `i / 2`, inset 2 px and narrowed by 4 px.
                Rect r = new Rect(
                    UiPergamino.Px(2f, s) + (i % 2) * (ancho + hueco),
                    UiPergamino.Px(2f, s) + (i / 2) * (alto + hueco),
                    ancho - UiPergamino.Px(4f, s), alto);

                // The tilt matrix set here must be undone by `Enderezar` at the end of each
                // iteration, or every later paper and the rest of the GUI would stay rotated.
                Matrix4x4 antes = UiPergamino.Inclinar(r, i);
                Rect pa = UiPergamino.Papel(r, s, c == _elegido);

                // Contracts the player has already taken are marked with a leading bullet.
                bool asumido = Contratos.Activo(p, c.QuestId) != null;
                string titulo = (asumido ? "• " : "") + I18n.Tr.Get(c.TitleKey);
                // El icono y el rango van bajo el título, no encima de él.
                UiPergamino.EscribirCorto(new Rect(pa.x, pa.y, pa.width, pa.height - icono),
                    titulo, Letra.HojaPeque, s, TextAnchor.UpperLeft);
                MTGui.Icon(new Rect(pa.x, pa.yMax - icono, icono, icono), IconosComunicacion.Contrato, 1f);
                UiPergamino.Escribir(new Rect(pa.x + icono + UiPergamino.Px(2f, s), pa.yMax - icono,
                        pa.width - icono - UiPergamino.Px(2f, s), icono),
                    c.RequiredRank + " · " + c.RewardGold,
                    Letra.Suave, s, TextAnchor.MiddleLeft, false);

                // An invisible button over the whole paper selects it, hit-tested under the same
                // tilt it was drawn with.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) _elegido = c;
                UiPergamino.Enderezar(antes);
            }
            GUI.EndScrollView();
        }
    }
}
