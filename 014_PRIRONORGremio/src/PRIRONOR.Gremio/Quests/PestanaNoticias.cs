/*
 * Powers the news tab of the guild board. Opening the tab rebuilds a list of at most 24 notes,
 * made from recorded news plus simulated world events for up to the last seven days, sorted newest
 * first, and selects the first note. Drawing shows a scrolling two-column grid of tilted paper
 * notes on the left and the selected note's full text on a sheet to the right, with a map button
 * when the note has a place. Recorded news text is resolved at open time in the active language.
 * Simulated notes take their place and adventurer name from a seed, so a given world and day
 * produce the same notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Registro;
using PRIRONOR.Gremio.Correo;
using PRIRONOR.Gremio.Guardias;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// Noticias del mundo colgadas en el tablón.
    internal sealed class PestanaNoticias : IPestanaTablon
    {
        /// <summary>
        /// One displayed note. Lugar is meaningful only when HayLugar is true.
        /// </summary>
        private sealed class Vista
        {
            public int Dia;
            public string Texto;
            public bool HayLugar;
            public Vector3 Lugar;
            public Sprite Icono;
        }

        private const float AnchoPapeles = 250f;
        private const float AltoPapel = 72f;
        private const float Hueco = 8f;
        // Cuántos días de atrás se cuentan en las noticias simuladas.
        private const int DiasSimulados = 7;
        /// <summary>
        /// Applied after sorting, so the oldest notes beyond 24 are dropped.
        /// </summary>
        private const int Maximo = 24;
        private readonly List<Vista> _lista = new List<Vista>(Maximo);
        /// <summary>
        /// Must point at an element of _lista; notes are compared by reference to highlight the
        /// selected one.
        /// </summary>
        private Vista _elegida;
        private Vector2 _papeles;
        private Vector2 _hojaScroll;

        public string Etiqueta { get { return Tr.Get("gremio_noticias_tab"); } }
        public string Titulo { get { return Tr.Get("gremio_noticias_titulo"); } }
        public string Icono { get { return "UI/ventana_tablon.png"; } }
        public string Subtitulo(Player p) { return Tr.Get("gremio_noticias_sub"); }

        /// <summary>
        /// Must run before Dibujar: it refills the list, selects the newest note and resets both
        /// scroll positions.
        /// </summary>
        public void Abrir(Player p)
        {
            Rellenar();
            _elegida = _lista.Count > 0 ? _lista[0] : null;
            _papeles = _hojaScroll = Vector2.zero;
        }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            // An empty list draws only the empty-state message, with no papers, sheet or button.
            if (_lista.Count == 0)
            {
                EstadoListaVacia.Dibujar(zona, Tr.Get("gremio_noticias_nada"), s, Letra.Suave, IconosListaVacia.Noticias);
                return;
            }
            Rect papeles = new Rect(zona.x, zona.y, UiPergamino.Px(AnchoPapeles, s), zona.height);
            Papeles(papeles, s);
            // The sheet takes the remaining width to the right of the papers, after a scaled 10 px
            // gap.
            Rect hoja = UiPergamino.Hoja(new Rect(papeles.xMax + UiPergamino.Px(10f, s), zona.y,
                zona.xMax - papeles.xMax - UiPergamino.Px(10f, s), zona.height), s);
            if (_elegida == null) { return; }
            float y = hoja.y;
            UiPergamino.Encabezado(ref y, hoja, Tr.Get("gremio_correo_dia", _elegida.Dia), s);
            UiPergamino.TextoDesplazable(new Rect(hoja.x, y, hoja.width, hoja.yMax - y), ref _hojaScroll,
                _elegida.Texto, Letra.Hoja, s, TextAnchor.UpperLeft);
            // The map button appears only for notes that have a place.
            if (!_elegida.HayLugar) { return; }
            float bx = acciones.xMax;
            if (UiPergamino.BotonDerecha(ref bx, acciones.y, Tr.Get("gremio_noticias_mapa"), s))
            {
                // Reads the position, closes both the board and the mail windows, then opens the
                // world map at that point.
                Vector3 lugar = _elegida.Lugar;
                VentanaTablon.Cerrar();
                VentanaCorreo.Cerrar();
                PRIRONOR.Core.Mapa.MapaMundo.Mostrar(lugar);
            }
        }

        private void Papeles(Rect zona, float s)
        {
            float hueco = UiPergamino.Px(Hueco, s);
            float alto = UiPergamino.Px(AltoPapel, s);
            float margen = UiPergamino.Px(4f, s);
            // Integer division gives the row count, so 5 notes give (5+1)/2 = 3 rows, plus one
            // margin.
            float filas = (_lista.Count + 1) / 2 * (alto + hueco) + margen;
            // When the rows are taller than the area, 14 scaled pixels are kept free for the
            // vertical scrollbar.
            float ancho = filas > zona.height ? zona.width - UiPergamino.Px(14f, s) : zona.width;
            // Two columns share the width left after both margins and one gap.
            float anchoP = (ancho - 2f * margen - hueco) / 2f;
            _papeles = GUI.BeginScrollView(zona, _papeles, new Rect(0f, 0f, ancho, Mathf.Max(zona.height, filas)));
            for (int i = 0; i < _lista.Count; i++)
            {
                Vista v = _lista[i];
                // i%2 picks the column and i/2 the row; for example, i=3 is the right column of
                // the second row.
                Rect r = new Rect(margen + (i % 2) * (anchoP + hueco), margen + (i / 2) * (alto + hueco),
                    anchoP, alto);
                // Inclinar tilts each note by its index and returns the previous matrix. Enderezar
                // at the end of the loop body restores it, so each note starts from an untilted
                // GUI.
                Matrix4x4 prev = UiPergamino.Inclinar(r, i);
                Rect pergamino = UiPergamino.Papel(r, s, v == _elegida);
                float icono = UiPergamino.Px(18f, s);
                MTGui.Icon(new Rect(pergamino.x, pergamino.y, icono, icono), v.Icono);
                if (v.HayLugar)
                {
                    MTGui.Icon(new Rect(pergamino.xMax - icono, pergamino.y, icono, icono), IconosComunicacion.Ubicacion);
                }
                // The date label narrows by one icon width when the location icon takes the right
                // corner.
                UiPergamino.Escribir(new Rect(pergamino.x + icono + UiPergamino.Px(3f, s), pergamino.y,
                    pergamino.width - icono - UiPergamino.Px(3f, s) - (v.HayLugar ? icono : 0f), icono),
                    Tr.Get("gremio_correo_dia", v.Dia), Letra.Suave, s, TextAnchor.MiddleLeft);
                UiPergamino.EscribirCorto(new Rect(pergamino.x, pergamino.y + icono, pergamino.width, pergamino.height - icono),
                    v.Texto, Letra.HojaPeque, s, TextAnchor.UpperLeft);
                // An invisible button over the whole note selects it and returns the sheet to its
                // top.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    _elegida = v;
                    _hojaScroll = Vector2.zero;
                }
                UiPergamino.Enderezar(prev);
            }
            GUI.EndScrollView();
        }

        private void Rellenar()
        {
            _lista.Clear();
            foreach (Noticias.Noticia n in Noticias.Lista())
            {
                Vista v = new Vista { Dia = n.Dia, Texto = Texto(n), Icono = IconosComunicacion.Noticia(n.Tipo) };
                // Only circle news carry coordinates, which are stored in field B.
                if (n.Tipo == "circulo") { v.HayLugar = Posicion(n.B, out v.Lugar); }
                _lista.Add(v);
            }
            long hoy = Contratos.Hoy;
            // A hash of the world UID seeds the simulated news. It is 0 when there is no network
            // instance.
            int mundo = ZNet.instance != null ? ZNet.instance.GetWorldUID().GetHashCode() : 0;
            // Counts back from today over at most seven days and never reaches day 0; for example,
            // today = 3 gives days 3, 2 and 1.
            for (long d = hoy; d > hoy - DiasSimulados && d > 0; d--)
            {
                for (int i = 0; i < NoticiasMundoRules.Cuantos(mundo, d); i++)
                {
                    _lista.Add(Simulada((int)d, NoticiasMundoRules.De(mundo, d, i)));
                }
            }
            // Sorts by day in descending order. List.Sort is not stable, so the order of notes on
            // the same day is not fixed.
            _lista.Sort((a, b) => b.Dia.CompareTo(a.Dia));
            if (_lista.Count > Maximo) { _lista.RemoveRange(Maximo, _lista.Count - Maximo); }
        }

        /// <summary>
        /// Builds a simulated note. The place is chosen from the location types listed for its
        /// event type. The biome name is used when a place was found and the world generator
        /// exists; otherwise the text says "far away". The text key combines type and variant,
        /// filled with the seeded adventurer name and the biome.
        /// </summary>
        private static Vista Simulada(int dia, NoticiasMundoRules.Suceso x)
        {
            Vista v = new Vista { Dia = dia, Icono = IconosComunicacion.Suceso(x.Tipo == 3) };
            v.HayLugar = Lugar(NoticiasMundoRules.Lugares[x.Tipo], x.Semilla, out v.Lugar);
            string bioma = v.HayLugar && WorldGenerator.instance != null
                ? NombreBioma(WorldGenerator.instance.GetBiome(v.Lugar))
                : Tr.Get("gremio_sim_lejos");
            v.Texto = Tr.Get("gremio_sim_" + x.Tipo + "_" + x.Variante, AventureroNombres.Nombre(x.Semilla), bioma);
            return v;
        }

        /// <summary>
        /// Scratch list reused by every Lugar call; it is cleared at the start of each call.
        /// </summary>
        private static readonly List<Vector3> _sitios = new List<Vector3>(64);

        // Elige igual en cada mundo y se conoce sin cargar la zona.
        private static bool Lugar(string[] tipos, int semilla, out Vector3 lugar)
        {
            lugar = Vector3.zero;
            if (tipos.Length == 0 || ZoneSystem.instance == null) { return false; }
            _sitios.Clear();
            // Collects the position of every registered location whose prefab name contains any of
            // the given substrings. The break adds each location only once.
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (loc.m_location == null) { continue; }
                string prefab = loc.m_location.m_prefabName;
                for (int i = 0; i < tipos.Length; i++)
                {
                    if (prefab != null && prefab.Contains(tipos[i])) { _sitios.Add(loc.m_position); break; }
                }
            }
            if (_sitios.Count == 0) { return false; }
            // Sorting by x, then z, makes the choice independent of dictionary order. The uint
            // cast keeps negative seeds valid: seed -1 with 10 sites gives 4294967295 % 10 = 5.
            _sitios.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));
            lugar = _sitios[(int)((uint)semilla % (uint)_sitios.Count)];
            return true;
        }

        /// <summary>
        /// Turns the enum name into a lowercase "$biome_" token and localizes it.
        /// </summary>
        private static string NombreBioma(Heightmap.Biome b) { return Tr.Localize("$biome_" + b.ToString().ToLowerInvariant()); }

        // Las cifras llegan como "x:z:nombre".
        private static bool Posicion(string b, out Vector3 p)
        {
            // Needs at least two parts that parse with the invariant culture. For example,
            // "120.5:-40:abc" gives (120.5, 0, -40). Null input is treated as empty and fails.
            p = Vector3.zero;
            string[] t = (b ?? "").Split(':');
            float x, z;
            if (t.Length < 2 || !float.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            p = new Vector3(x, 0f, z);
            return true;
        }

        // Cada punto lleva el rol en su primer carácter y se lee con el nombre del rol.
        private static string Recluta(string b)
        {
            // Tokens shorter than two characters are skipped. A leading '-' gives role -1; any
            // other first character is read as a digit. For example, "3abc" becomes the role name
            // for 3 followed by "(abc)". If no token qualified, the raw string is returned.
            string[] puntos = b.Split(' ');
            StringBuilder m = new StringBuilder();
            foreach (string p in puntos)
            {
                if (p.Length < 2) { continue; }
                int rol = p[0] == '-' ? -1 : p[0] - '0';
                if (m.Length > 0) { m.Append(", "); }
                m.Append(SelectorRol.Buscado(rol)).Append(" (").Append(p.Substring(1)).Append(')');
            }
            return m.Length > 0 ? m.ToString() : b;
        }

        // El objeto se resuelve aquí, con el idioma ya activo.
        private static string Texto(Noticias.Noticia n)
        {
            // By default A fills the first placeholder and B the second, and each news type below
            // rewrites one or both.
            string objeto = n.A, detalle = n.B;
            if (n.Tipo == "barato" || n.Tipo == "caro")
            {
                // Item prefab names become their localized display names when ObjectDB can resolve
                // them; otherwise the raw name stays.
                GameObject pref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(objeto) : null;
                ItemDrop item = pref != null ? pref.GetComponent<ItemDrop>() : null;
                if (item != null) { objeto = Tr.Localize(item.m_itemData.m_shared.m_name); }
            }
            if (n.Tipo == "exp_ok" || n.Tipo == "exp_mal") { detalle = Expediciones.Expediciones.Nombre(detalle); }
            if (n.Tipo == "anuncio") { detalle = Tr.Get("gremio_anuncio_oficio_" + detalle); }
            if (n.Tipo == "recluta") { detalle = Recluta(detalle); }
            if (n.Tipo == "jefe") { detalle = Tr.Localize(EventosCore.NombreJefe(detalle)); }
            if (n.Tipo == "circulo")
            {
                // Circle detail is "x:z:name". A missing or empty name shows the "nobody" text,
                // and A holds a biome name that is localized here.
                string[] c = (detalle ?? "").Split(':');
                detalle = c.Length >= 3 && c[2].Length > 0 ? c[2] : Tr.Get("gremio_noticia_circulo_nadie");
                objeto = Tr.Localize("$biome_" + (objeto ?? "").ToLowerInvariant());
            }
            return Tr.Get("gremio_noticia_" + n.Tipo, objeto, detalle);
        }
    }
}
