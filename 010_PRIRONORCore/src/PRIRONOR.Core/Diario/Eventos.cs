using System.Globalization;
using System.Linq;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    // Enganches que anotan hitos en la crónica: el despertar, el nivel del Toki,
    // los hitos y los jefes derrotados.
    public static class EventosCore
    {
        private const string NivelKey = "PRIRONOR.Core.Cronica.NivelToki";

        // El despertar (o el nacimiento) del Toki.
        public static void Despertar(Player p, bool nacimiento)
        {
            Cronica.AnotarUnaVez(p, "awaken", nacimiento ? "cronica_toki_birth" : "cronica_toki_awaken");
        }

        // Cada nivel nuevo del Toki queda escrito.
        public static void NivelToki(Player p, int nivel)
        {
            // Level 1 and below are never recorded, since a missing stored level already counts as
            // 1.
            if (p == null || nivel <= 1) return;
            // A missing or unreadable stored value counts as 1. Only a level above the stored one
            // is written, so repeats or drops add nothing: stored "3" with nivel 3 does nothing,
            // and nivel 4 stores "4" and adds one entry.
            int vieja = p.m_customData.TryGetValue(NivelKey, out string v)
                        && int.TryParse(v, out int n) ? n : 1;
            if (nivel <= vieja) return;
            // The level is stored before the entry is written, so a second call with the same
            // level stops at the check above.
            p.m_customData[NivelKey] = nivel.ToString(CultureInfo.InvariantCulture);
            Cronica.AnotarVariado(p, "cronica_toki_level", 3, nivel.ToString(CultureInfo.InvariantCulture));
        }

        // Un hito del Toki: se anota una vez, con su nombre.
        public static void Hito(Player p, PRIRONOR.Core.Touki.Hito h)
        {
            // The once-key uses the enum name, so each Hito value is recorded at most once. Every
            // value other than Natural and Reflejo is named with core_mastery_2.
            Cronica.AnotarUnaVez(p, "hito." + h, "cronica_milestone",
                "@" + (h == PRIRONOR.Core.Touki.Hito.Natural ? "core_natural_toki"
                    : h == PRIRONOR.Core.Touki.Hito.Reflejo ? "core_reflex" : "core_mastery_2"));
        }

        // Un jefe derrotado: se anota una vez y desbloquea la lámina de los guardianes.
        public static void Jefe(Player p, string key)
        {
            Cronica.AnotarUnaVez(p, "boss." + key, "cronica_boss", NombreJefe(key));
            // This runs on every call, even when the boss entry already exists.
            Laminas.Desbloquear(p, "pagina_guardianes");
        }

        // Nombre del jefe como clave del juego ("defeated_eikthyr" →
        // "$enemy_eikthyr"). Las claves desconocidas se quedan tal cual.
        public static string NombreJefe(string key)
        {
            // The queen's key does not share its suffix with the enemy name, so it cannot be
            // derived by string replacement.
            switch (key)
            {
                case "defeated_eikthyr": return "$enemy_eikthyr";
                case "defeated_gdking":  return "$enemy_gdking";
                case "defeated_bonemass": return "$enemy_bonemass";
                case "defeated_dragon":  return "$enemy_dragon";
                case "defeated_goblinking": return "$enemy_goblinking";
                case "defeated_queen":   return "$enemy_seekerqueen";
                case "defeated_fader":   return "$enemy_fader";
                default: return key;
            }
        }
    }

    // ---------- Guía de inicio ----------

    // Un paso de la guía. Los pasos se enseñan ordenados por Orden.
    public sealed class PasoGuia
    {
        public int Orden;
        public string TituloKey, TextoKey, Receta;
        public System.Func<Player, bool> Hecho, Visible;
    }

    public static class GuiaInicio
    {
        public const string Id = "guia";
        private static readonly System.Collections.Generic.List<PasoGuia> Pasos =
            new System.Collections.Generic.List<PasoGuia>();
        private static readonly System.Collections.Generic.Dictionary<string, string> Recetas =
            new System.Collections.Generic.Dictionary<string, string>();
        private static string _idioma;

        public static void Registrar(PasoGuia paso)
        {
            // TituloKey is the step's identity, so a step without one is ignored.
            if (paso == null || string.IsNullOrEmpty(paso.TituloKey)) return;
            // Mismo paso registrado otra vez: el último manda.
            Pasos.RemoveAll(x => x.TituloKey == paso.TituloKey);
            Pasos.Add(paso);
            // List.Sort is not stable, so steps sharing an Orden have no fixed order between them.
            Pasos.Sort((a, b) => a.Orden.CompareTo(b.Orden));
        }

        // Registra la página y los pasos del núcleo.
        public static void RegistrarPagina()
        {
            Paginas.Registrar(new DiarioPagina
            {
                Id = Id, TituloKey = "diario_tab_guide", Orden = 2, Dibujar = Dibujar
            });
            // Los pasos del núcleo. Lo hecho se enseña tachado; el primero sin
            // hacer es el que te toca.
            Registrar(new PasoGuia { Orden = 0, TituloKey = "guia_path",
                TextoKey = "guia_path_d", Hecho = Ritmo.HaElegido });
            Registrar(new PasoGuia { Orden = 10, TituloKey = "guia_body",
                TextoKey = "guia_body_d",
                Hecho = p => Entrenamiento.StaminaEntrenada(p) > 0f });
            Registrar(new PasoGuia { Orden = 11, TituloKey = "guia_toki",
                TextoKey = "guia_toki_d", Hecho = ToukiState.IsAwakened,
                // Con el Toki apagado, el paso no sale.
                Visible = p => !ToukiRules.Apagado(p) });

            Registrar(new PasoGuia { Orden = 12, TituloKey = "guia_meditate",
                TextoKey = "guia_meditate_d",
                Hecho = p => p.GetSkillLevel(MTSkills.Meditacion) > 0f });
            // Este paso no lleva `Hecho`: se enseña siempre sin tachar.
            Registrar(new PasoGuia { Orden = 90, TituloKey = "guia_keys",
                TextoKey = "guia_keys_d" });
        }

        // ¿Ha fabricado ya esta cosa? Vale lo anotado en la crónica.
        public static bool Fabricado(Player p, string prefab)
        {
            if (p == null) return false;
            // Without ObjectDB or an item prefab of that name, only the chronicle entry counts.
            if (Cronica.Hecho(p, "crafted." + prefab)) return true;
            // Y lo que ya llevas encima cuenta.
            var d = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return d != null && p.GetInventory().HaveItem(d.m_itemData.m_shared.m_name);
        }

        // La receta de una cosa, escrita en llano: dónde, con qué y cuánto. Se
        // guarda en caché mientras no cambie el idioma.
        public static string Receta(string prefab)
        {
            // The whole cache is dropped when the language changes.
            if (_idioma != Tr.Current) { Recetas.Clear(); _idioma = Tr.Current; }
            if (Recetas.TryGetValue(prefab, out string cacheado)) return cacheado;
            Recipe r = ObjectDB.instance?.m_recipes
                .FirstOrDefault(x => x != null && x.m_item != null
                                  && x.m_item.gameObject.name == prefab);
            // A null result is not cached, so a step whose prefab has no recipe repeats the search
            // on every draw.
            if (r == null) return null;   // sin receta: la guía no lo nombra
            string donde = r.m_craftingStation != null
                ? Tr.Localize(r.m_craftingStation.m_name) : Tr.Get("diario_by_hand");
            // The station level only appears when it is above 1.
            if (r.m_minStationLevel > 1)
                donde += " (" + Tr.Get("diario_station_level", r.m_minStationLevel) + ")";
            // Resources with no item or a zero amount at quality 1 are left out. For example, a
            // station with 10 of A and 2 of B gives "Station: 10 A · 2 B". With no resources left,
            // only "Station: " remains.
            string linea = donde + ": "
                + string.Join(" · ", r.m_resources.Where(q => q != null
                                                              && q.m_resItem != null
                                                              && q.GetAmount(1) > 0)
                    .Select(q => q.GetAmount(1) + " " + Tr.Localize(q.m_resItem.m_itemData.m_shared.m_name)));
            return Recetas[prefab] = linea;
        }

        private static void Dibujar(Player p, DiarioEscritor e)
        {
            float s = DiarioEscritor.EscalaActual;
            e.Titulo(Tr.Get("diario_tab_guide"));
            e.Parrafo(Tr.Get("guia_intro"), DiarioEscritor.TintaSuave);
            bool puesto = false;
            int n = 0;
            // Numbering counts only the visible steps, so hidden steps leave no gap.
            foreach (var paso in Pasos)
            {
                if (paso.Visible != null)
                {
                    bool v = true;
                    // A Visible that throws still shows the step. A Hecho that throws counts as
                    // not done.
                    try { v = paso.Visible(p); } catch { v = true; }
                    if (!v) continue;
                }
                n++;
                bool hecho = false;
                if (paso.Hecho != null)
                {
                    try { hecho = paso.Hecho(p); } catch { hecho = false; }
                }
                // Only the first visible step that has a Hecho and is not done gets the red ink
                // and the "now" mark. Later undone steps stay gold.
                bool ahora = !hecho && paso.Hecho != null && !puesto;
                if (ahora) puesto = true;
                UnityEngine.Color c = hecho ? DiarioEscritor.TintaSuave
                    : ahora ? DiarioEscritor.TintaRoja : DiarioEscritor.TintaOro;
                string tit = n + ". " + Tr.Get(paso.TituloKey) + (ahora ? " · " + Tr.Get("guia_now") : "");
                // y is taken before the subtitle advances e.Y, so the strike-through lands on the
                // title just written. It covers 55% of the width.
                float y = e.Y + 16f * s;
                e.Subtitulo(tit, c);
                if (hecho)
                {
                    var lap = DiarioEscritor.TintaSuave;
                    DiarioEscritor.Trazo(new Vector2(e.X, y + 12f * s),
                        new Vector2(e.X + e.Ancho * 0.55f, y + 10f * s), lap, 1.4f * s);
                }
                e.Parrafo(Tr.Get(paso.TextoKey), hecho ? DiarioEscritor.TintaSuave : DiarioEscritor.Tinta);
                if (!string.IsNullOrEmpty(paso.Receta))
                {
                    // Lo que cuesta. Se lee de ObjectDB, así que sólo sale cuando
                    // existe el prefab.
                    string rec = Receta(paso.Receta);
                    if (rec != null)
                        e.Parrafo(rec, DiarioEscritor.TintaAzul, 14, 12f);
                }
                if (hecho) e.Parrafo("✔ " + Tr.Get("guia_done"),
                                     DiarioEscritor.TintaSuave, 13, 12f);
            }
            // This also shows when no visible step has a Hecho.
            if (!puesto)
            {
                e.Espacio(10f);
                e.Parrafo(Tr.Get("guia_all_done"), DiarioEscritor.TintaOro, 16);
            }
        }
    }
}
