using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    /// <summary>Enciclopedia de fabricación: las recetas de los mods MT_*. Cada entrada muestra salida, ingredientes
    /// frente a lo que ya llevas en la mochila y la estación con su nivel. Las recetas aún no aprendidas pueden quedar
    /// reveladas por el jugador, y los expedientes y los reinos aportan notas en NotasReceta.</summary>
    public static class Recetario
    {
        /// <summary>Láminas por prefab de receta: se suman tras las notas, sin tocar la tarjeta que ya está escrita.</summary>
        private static readonly Dictionary<string, Func<Sprite>> Laminas = new Dictionary<string, Func<Sprite>>();
        /// <summary>Pies de lámina (clave de i18n) por prefab de receta.</summary>
        private static readonly Dictionary<string, string> PiesLamina = new Dictionary<string, string>();
        /// <summary>
        /// Registering the same prefab again replaces its sprite. A null pieKey leaves any earlier
        /// caption in place.
        /// </summary>
        public static void RegistrarLamina(string prefab, Func<Sprite> sprite, string pieKey = null)
        { Laminas[prefab] = sprite; if (pieKey != null) PiesLamina[prefab] = pieKey; }

        private static string L(string token) => Tr.Localize(token);
        private static readonly HashSet<string> _reveladas = new HashSet<string>();

        private const string ReveladasKey = "MT.Core.Recetas.Reveladas";
        private static string _reveladasRaw;

        public const int PorHoja = 6;

        /// <summary>KnowStationLevel(string, int): cacheado; no existe en juegos viejos → se asume que las conoces todas.</summary>
        private static readonly MethodInfo KnowStation =
            AccessTools.Method(typeof(Player), "KnowStationLevel", new[] { typeof(string), typeof(int) });
        private static bool ConoceEstacion(Player p, string estacion, int nivel)
        {
            // If the method is absent or the call throws, every station counts as known. In that
            // case the "need station" line never appears.
            if (KnowStation == null) return true;
            try { return (bool)KnowStation.Invoke(p, new object[] { estacion, nivel }); }
            catch { return true; }
        }

        /// <summary>Receta revelada por este jugador. Se cachea la cadena del customData: así la comprobación, que corre
        /// por cada tarjeta cada frame que se ve el diario, no parte la cadena cada vez.</summary>
        public static bool Revelada(Player p, string nombre)
        {
            // A missing entry or an empty string means nothing has been revealed for this player.
            if (p == null || !p.m_customData.TryGetValue(ReveladasKey, out string s) || string.IsNullOrEmpty(s)) return false;
            // The parsed set is rebuilt only when the stored text differs from the last one seen.
            // The cache is shared by all players, so a different player's string simply triggers a
            // rebuild.
            if (_reveladasRaw != s)
            {
                _reveladasRaw = s;
                _reveladas.Clear();
                foreach (string x in s.Split(',')) _reveladas.Add(x);
            }
            return _reveladas.Contains(nombre);
        }

        /// <summary>Revela UNA receta que el jugador aún no sepa fabricar (sólo las de los mods MT_*).</summary>
        public static void RevelarUna(Player p)
        {
            if (p == null || ObjectDB.instance == null) return;
            var ocultas = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_enabled && r.m_item != null
                && r.m_item.gameObject.name.StartsWith("MT_") && !p.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name) && !Revelada(p, r.m_item.m_itemData.m_shared.m_name)).ToList();
            if (ocultas.Count == 0) return;
            string pick = ocultas[UnityEngine.Random.Range(0, ocultas.Count)].m_item.m_itemData.m_shared.m_name;
            // Revealed names are stored as one comma-separated list. For example, "a" plus pick
            // "b" gives "a,b"; a missing or empty entry stores just the pick.
            p.m_customData[ReveladasKey] = p.m_customData.TryGetValue(ReveladasKey, out string cur) && cur.Length > 0 ? cur + "," + pick : pick;
            // Forces the next Cantidad call to recount the backpack instead of waiting out the 0.5
            // s window.
            Invalidar();
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("diario_recipe_revealed", L(pick)), 0, null);
            Cronica.Anotar(p, "cronica_recipe_revealed", pick);
        }

        public static int Hoja { get; private set; }

        public static int TotalHojas
        {
            // Before the first build this counts zero recipes.
            get { return HojasRecetario.Total(_recetas != null ? _recetas.Count : 0); }
        }

        /// <summary>Caduca la caché del conteo en mochila.</summary>
        public static void Invalidar() { _mochilaHasta = 0f; }

        public static bool CambiarHoja(int delta)
        {
            int n = HojasRecetario.Limitar(Hoja + delta, _recetas != null ? _recetas.Count : 0);
            if (n == Hoja) return false;
            Hoja = n; return true;
        }

        // --- Caché: sin esto cada frame se contaría en la mochila cada ingrediente de cada tarjeta visible ---
        /// <summary>Caché del CONTEO EN MOCHILA por jugador — se limpia al cambiar de jugador y cada 0,5 s reales.</summary>
        private static readonly Dictionary<string, int> EnMochila = new Dictionary<string, int>();
        private static Player _mochilaOwner;
        private static float _mochilaHasta;

        private static int Cantidad(Player p, string nombre)
        {
            // Uses unscaled time so the cache still expires while the game's timeScale is zero.
            // For example, a recount at t=10.2 stays valid until t=10.7 unless the player changes.
            if (_mochilaOwner != p || Time.unscaledTime >= _mochilaHasta)
            { EnMochila.Clear(); _mochilaOwner = p; _mochilaHasta = Time.unscaledTime + 0.5f; }
            if (!EnMochila.TryGetValue(nombre, out int n))
            { n = p.GetInventory().CountItems(nombre, -1, true); EnMochila[nombre] = n; }
            return n;
        }

        /// <summary>Recetas del catálogo: una por prefab MT_*, ordenadas por estación y mejora; se recalcula cada 30 s reales.</summary>
        private static readonly Dictionary<Recipe, Datos> Textos = new Dictionary<Recipe, Datos>(); // tarjetas ya traducidas y listas para pintar
        private static List<Recipe> _recetas;
        private static float _recetasHasta;
        private static string _idioma;
        private static ObjectDB _db;
        private static List<Recipe> Recetas()
        {
            // The catalog is rebuilt when ObjectDB is replaced or after 30 s. Textos is cleared
            // with it because its keys are the old Recipe objects.
            if (_recetas != null && _db == ObjectDB.instance && Time.unscaledTime < _recetasHasta) return _recetas;
            _db = ObjectDB.instance;
            Textos.Clear();
            _recetasHasta = Time.unscaledTime + 30f;
            _recetas = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_enabled && r.m_item != null
                && r.m_item.gameObject.name.StartsWith("MT_"))
                .GroupBy(r => r.m_item.gameObject.name).Select(g => g.First()) // una sola receta por prefab MT_
                .OrderBy(r => OrdenEstacion(r.m_craftingStation))
                .ThenBy(r => r.m_craftingStation ? r.m_craftingStation.m_name : "")
                .ThenBy(r => r.m_minStationLevel).ToList();
            // The catalog may have shrunk, so the current page is clamped back into range.
            Hoja = HojasRecetario.Limitar(Hoja, _recetas.Count);
            return _recetas;
        }
        private static int OrdenEstacion(CraftingStation st) // el banco primero, luego por dificultad de forja
        {
            if (st == null) return 90;
            switch (st.m_name)
            {
                case "$piece_workbench": return 0;
                case "$piece_forge": return 1;
                case "$piece_artisanstation": return 2;
                case "$piece_blackforge": return 3;
                case "$piece_magetable": return 4;
                default: return 50;
            }
        }

        /// <summary>Textos YA traducidos de una receta (memo) — sin esto cada frame se traducían todas las
        /// tarjetas visibles. La tabla se vacía al cambiar de idioma y al recalcular el catálogo.</summary>
        private sealed class Datos { public string Estacion, Nombre, Descripcion, Nivel; }
        private static Datos TextosDe(Recipe r)
        {
            // A language change discards every memoized card, since they hold already translated
            // text.
            if (_idioma != Tr.Current) { Textos.Clear(); _idioma = Tr.Current; }
            if (Textos.TryGetValue(r, out Datos d)) return d;
            var sh = r.m_item.m_itemData.m_shared;
            d = new Datos { Estacion = r.m_craftingStation ? L(r.m_craftingStation.m_name) : Tr.Get("diario_by_hand"), Nombre = L(sh.m_name),
                Descripcion = L(sh.m_description), Nivel = r.m_minStationLevel > 1 ? " · " + Tr.Get("diario_station_level", r.m_minStationLevel) : "" };
            Textos[r] = d;
            return d;
        }

        public static void Dibujar(Player p, DiarioEscritor e)
        {
            e.Titulo(Tr.Get("diario_tab_recipes"));
            e.Parrafo(Tr.Get("diario_recipes_intro"), DiarioEscritor.TintaSuave, 15);
            if (ObjectDB.instance == null) return;
            var todas = Recetas();
            if (todas.Count == 0)
            {
                e.Parrafo(Tr.Get("diario_recipes_none"), DiarioEscritor.TintaSuave, 16);
                foreach (Modulo m in new[] { Modulo.Magia, Modulo.Ojos })
                    if (!Modulos.Instalado(m)) e.Parrafo(Tr.Get("diario_recipes_missing_module", Modulos.De(m).Nombre), DiarioEscritor.TintaRoja, 14);
                return;
            }
            // Created once per Dibujar call, so a sprite already pasted on this page is not pasted
            // again.
            var laminasUsadas = new HashSet<Sprite>(); // una lámina por hoja: dos recetas que comparten una NO la repiten
            string ultima = null;
            // Only the slice of recipes for the current page is drawn.
            for (int i = HojasRecetario.Inicio(Hoja, todas.Count), fin = HojasRecetario.Fin(Hoja, todas.Count); i < fin; i++)
            {
                var r = todas[i];
                if (r == null || r.m_item == null) continue;
                var d = TextosDe(r);
                // A subtitle is written only when the station text changes. Because the list is
                // sorted by station, each page opens with its own subtitle.
                if (d.Estacion != ultima) { e.Subtitulo(d.Estacion); ultima = d.Estacion; }
                Tarjeta(p, e, r, d, laminasUsadas);
            }
        }

        private static void Tarjeta(Player p, DiarioEscritor e, Recipe r, Datos d, HashSet<Sprite> laminasUsadas)
        {
            var sh = r.m_item.m_itemData.m_shared;
            // A card counts as known if the recipe is learned, was revealed, or the no-cost cheat
            // is on.
            bool known = p.IsRecipeKnown(sh.m_name) || Revelada(p, sh.m_name) || p.NoCostCheat();

            // --- Cabecera: icono + nombre (y estación) en un marco con sangría; si es más alto que el icono, el texto manda ---
            float esc = DiarioEscritor.EscalaActual, icono = 52f, cabeceraY = e.Y;
            var sprite = sh.m_icons != null && sh.m_icons.Length > 0 ? sh.m_icons[0] : null;
            // Off-screen icons are skipped, but the layout below still advances as if the icon
            // were drawn.
            if (DiarioEscritor.Visible(e.Y, icono * esc)) // recetas que no se ven: no se dibuja el icono
                RecortesDiario.Dibujar(new Rect(e.X, e.Y, icono * esc, icono * esc), sprite, known ? 1f : 0.3f, -1.4f);
            float curX = e.X, curAncho = e.Ancho;
            // Indents the text by the icon width plus a 12-unit gap, both scaled. At esc 1 that is
            // 64 units.
            e.X += (icono + 12f) * esc; e.Ancho -= (icono + 12f) * esc;
            e.Parrafo("<b>" + d.Nombre + "</b>" + d.Nivel, known ? DiarioEscritor.Tinta : DiarioEscritor.TintaSuave, 17);

            if (known)
            {
                e.Parrafo(d.Descripcion, DiarioEscritor.TintaSuave, 14);
                e.Dato(Tr.Get("diario_output"), r.m_amount.ToString());
                e.Parrafo(Tr.Get(r.m_requireOnlyOneIngredient ? "diario_resources_one" : "diario_resources"), DiarioEscritor.TintaSuave, 14);
                foreach (var req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null) continue;
                    // Uses the amount for quality 1 and skips resources that need none at that
                    // quality.
                    int necesita = req.GetAmount(1);
                    if (necesita <= 0) continue;
                    string nombre = req.m_resItem.m_itemData.m_shared.m_name;
                    e.Requisito(L(nombre), Cantidad(p, nombre), necesita);
                }
            }
            else
            {
                // Lo que aún te falta: la estación con su nivel y los materiales que todavía no has recogido.
                e.Parrafo(Tr.Get("diario_recipe_unknown"), DiarioEscritor.TintaSuave, 14);
                // Levels below 1 are queried as level 1.
                if (r.m_craftingStation != null && !ConoceEstacion(p, r.m_craftingStation.m_name, Mathf.Max(1, r.m_minStationLevel)))
                    e.Requisito(Tr.Get("diario_recipe_need_station", d.Estacion + d.Nivel), 0, 1);
                foreach (var req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                    string nombre = req.m_resItem.m_itemData.m_shared.m_name;
                    bool visto = p.IsMaterialKnown(nombre);
                    // Shows 1 of 1 once the material has been seen, otherwise 0 of 1.
                    e.Requisito(Tr.Get("diario_recipe_pick_up", L(nombre)), visto ? 1 : 0, 1);
                }
                e.Parrafo(Tr.Get("diario_recipe_how"), DiarioEscritor.TintaSuave, 13);
            }

            // --- Cierra la sangría de la cabecera y salta al siguiente tramo (icono o al pie del texto, lo que sea más alto) ---
            e.X = curX; e.Ancho = curAncho;
            // The next block starts below whichever is lower, the text or the icon. For example,
            // at esc 1 with the header at 100, it starts at 158 or more.
            e.Y = Mathf.Max(e.Y, cabeceraY + (icono + 6f) * esc);

            // Notas: extras por prefab (expedientes y reinos), sólo si la conoces.
            if (known && ExtrasDiario.NotasReceta.TryGetValue(r.m_item.gameObject.name, out Func<Player, string> nota))
            {
                string extra = nota(p);
                if (!string.IsNullOrEmpty(extra)) e.Parrafo(extra, DiarioEscritor.TintaAzul, 14);
            }
            // The rune note appears only while the recipe is revealed but not yet learned.
            if (Revelada(p, sh.m_name) && !p.IsRecipeKnown(sh.m_name))
                e.Parrafo(Tr.Get("diario_recipe_from_runes"), DiarioEscritor.TintaOro, 13);
            if (known && Laminas.TryGetValue(r.m_item.gameObject.name, out Func<Sprite> sprLamina))
            {
                var lam = sprLamina();
                // Add returns false for a sprite already used on this page, so the duplicate is
                // skipped.
                if (lam != null && laminasUsadas.Add(lam)) // una por hoja
                {
                    string pieKey; // su pie de lámina, si lo tiene
                    e.ImagenPegada(lam, 520f, -2.5f, PiesLamina.TryGetValue(r.m_item.gameObject.name, out pieKey) ? Tr.Get(pieKey) : null);
                }
            }
            e.Espacio(12f); e.Raya(e.X, e.Y, e.Ancho, new Color(0.32f, 0.23f, 0.14f, 0.22f), 1f); e.Espacio(12f);
        }
    }

    /// <summary>Parche al fabricar: si tras el crafteo hay MÁS unidades de la salida en la mochila que antes, se
    /// anota en la Crónica, una sola vez por prefab MT_*.</summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class DiarioFabricarPatch
    {
        private static void Prefix(InventoryGui __instance, Player player, out string __state)
        {
            __state = null;
            var receta = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
            if (player == null || receta == null || receta.m_item == null || !receta.m_item.gameObject.name.StartsWith("MT_")) return;
            // State has the form "prefab|count before|item name". For non-MT recipes it stays
            // null, so the postfix does nothing.
            __state = receta.m_item.gameObject.name + "|" + player.GetInventory().CountItems(receta.m_item.m_itemData.m_shared.m_name) + "|"
                + receta.m_item.m_itemData.m_shared.m_name;
        }
        private static void Postfix(Player player, string __state)
        {
            if (__state == null || player == null) return;
            string[] t = __state.Split('|');
            if (t.Length < 3 || !int.TryParse(t[1], out int antes)) return;
            // Only a real increase in the output count is noted, so a craft that fails or yields
            // nothing is ignored.
            if (player.GetInventory().CountItems(t[2]) <= antes) return;
            Cronica.AnotarUnaVez(player, "crafted." + t[0], "cronica_crafted", t[2]);
        }
    }

    /// <summary>The journal writing paper: <c>Diario/hoja-arrancada.png</c> (the torn sheet) and
    /// <c>Diario/cinta-lino.png</c> (its linen tape). Each texture is decoded lazily, once, from the PNG embedded
    /// in the assembly as a manifest resource. If the PNG is missing or fails to decode, the property returns null.</summary>
    public static class PapelArte
    {
        private static Texture2D _hoja, _cinta;
        private static bool _hojaIntentada, _cintaIntentada;

        public static Texture2D Hoja { get { return Cargar(ref _hoja, ref _hojaIntentada, "hoja-arrancada.png"); } }
        public static Texture2D Cinta { get { return Cargar(ref _cinta, ref _cintaIntentada, "cinta-lino.png"); } }

        private static Texture2D Cargar(ref Texture2D texture, ref bool attempted, string name)
        {
            // One attempt per texture. After a failure the property keeps returning null without
            // retrying.
            if (attempted) return texture;
            attempted = true; // a stream/format failure gives up for good
            try
            {
                using (var st = typeof(PapelArte).Assembly.GetManifestResourceStream("Diario/" + name))
                using (var ms = new System.IO.MemoryStream())
                {
                    // The attempted flag is already set, so a missing resource is never looked up
                    // again.
                    if (st == null) return null;
                    st.CopyTo(ms);
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // dimensions.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                    // The final true marks the texture non-readable after upload.
                    bool loaded = (bool)System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                        .GetMethod("LoadImage", new System.Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                        .Invoke(null, new object[] { texture, ms.ToArray(), true }); // resolved by name
                    if (!loaded) { UnityEngine.Object.Destroy(texture); texture = null; }
                }
            }
            catch (System.Exception ex)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture); // a half-loaded texture must not linger
                texture = null;
                MTCorePlugin.Log.LogWarning("Journal paper unavailable: " + name + ": " + ex.Message);
            }
            return texture;
        }
    }

    /// <summary>El papel de escritura del diario y su cuero: procedimentales.</summary>
    public static class Pergamino
    {
        public static readonly Color Color = new Color(0.900f, 0.830f, 0.680f);
        private static Texture2D _pagina, _cuero;

        /// <summary>Página de marfil añejo con manchas y bordes quemados.</summary>
        public static Texture2D Pagina
        {
            get
            {
                // Unity's boolean check also treats a destroyed texture as missing, so the page is
                // generated again.
                if (_pagina) return _pagina;
                const int W = 512, H = 640;
                _pagina = new Texture2D(W, H, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
                var px = new Color[W * H];
                for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                {
                    float u = x / (float)W, v = y / (float)H;
                    // The weights 0.6 and 0.4 keep the noise roughly within 0..1.
                    float ruido = Mathf.PerlinNoise(u * 6, v * 6) * 0.6f + Mathf.PerlinNoise(u * 28 + 7, v * 28 + 3) * 0.4f;
                    // Stains appear only where the noise passes 0.62. Their strength peaks near
                    // (1-0.62)*1.6 = 0.608.
                    float mancha = Mathf.Clamp01(Mathf.PerlinNoise(u * 2.2f + 11, v * 2.2f + 5) - 0.62f) * 1.6f;
                    float d = Mathf.Min(Mathf.Min(u, 1 - u), Mathf.Min(v, 1 - v));
                    // Burn is 1 at the edge and fades to 0 at 0.09 of the page, about 46 px across
                    // the 512 px width.
                    float quemado = 1 - Mathf.SmoothStep(0f, 0.09f, d);
                    // Brightness varies between 0.93 and 1.03 of the base colour.
                    Color c = Color * (0.93f + 0.10f * ruido);
                    // The blend toward brown peaks around 0.35*0.608 + 0.55 ≈ 0.76 on a stained
                    // edge.
                    c = Color.Lerp(c, new Color(0.62f, 0.46f, 0.28f), mancha * 0.35f + quemado * 0.55f);
                    c.a = 1f;
                    // Rows are stored bottom-up as SetPixels expects, so y=0 is the bottom edge.
                    px[y * W + x] = c;
                }
                _pagina.SetPixels(px); _pagina.Apply();
                return _pagina;
            }
        }

        /// <summary>Cuero para la cubierta.</summary>
        public static Texture2D Cuero
        {
            get
            {
                if (_cuero) return _cuero;
                const int W = 256, H = 256;
                _cuero = new Texture2D(W, H, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                var px = new Color[W * H];
                for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                {
                    float g = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.5f + Mathf.PerlinNoise(x * 0.35f + 5, y * 0.35f) * 0.5f;
                    px[y * W + x] = new Color(0.22f + 0.07f * g, 0.12f + 0.04f * g, 0.06f + 0.02f * g, 1f);
                }
                _cuero.SetPixels(px); _cuero.Apply();
                return _cuero;
            }
        }
    }

    /// <summary>Iconos cargados desde la carpeta <see cref="Dir"/>, cacheados por nombre.</summary>
    public static class Arte
    {
        public static string Dir; // carpeta de la que se cargan los iconos

        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        public static Sprite Icono(string nombre)
        {
            if (string.IsNullOrEmpty(Dir) || string.IsNullOrEmpty(nombre)) return null;
            // Null results are cached too, so a missing icon is not loaded again.
            if (Cache.TryGetValue(nombre, out Sprite s)) return s;
            s = MTSkills.LoadIcon(Dir, nombre);
            Cache[nombre] = s;
            return s;
        }
    }

    /// <summary>Láminas: páginas encontradas que el diario ilustra; cada id se dibuja con el icono del mismo nombre.</summary>
    public static class Laminas
    {
        private const string Prefix = "MT.Core.Lamina.";
        public static readonly string[] Todas = { "pagina_mana", "pagina_runas", "pagina_rangos", "pagina_guardianes", "pagina_cuerpo" };

        public static bool Tiene(Player p, string id) => p != null && p.m_customData.ContainsKey(Prefix + id);

        public static void Desbloquear(Player p, string id)
        {
            // Only the local player can unlock a page, and only once; repeats change nothing and
            // write no chronicle entry.
            if (p == null || p != Player.m_localPlayer || Tiene(p, id)) return;
            p.m_customData[Prefix + id] = "1";
            Cronica.AnotarVariado(p, "cronica_page_found", 3, "@diario_page_" + id);
        }

        public static void Dibujar(Player p, DiarioEscritor e, string id)
        {
            if (!Tiene(p, id)) return;
            // The tilt alternates with the parity of the id length, so neighbouring pages lean
            // different ways.
            e.ImagenPegada(Arte.Icono(id), 520f, id.Length % 2 == 0 ? -2.5f : 2f, Tr.Get("diario_page_" + id));
        }
    }

    /// <summary>Páginas y notas opcionales que otros módulos añaden al diario.</summary>
    public static class ExtrasDiario
    {
        public readonly static List<Action<Player, DiarioEscritor>> Cuerpo = new List<Action<Player, DiarioEscritor>>();
        public readonly static List<Action<Player, DiarioEscritor>> GremioMisiones = new List<Action<Player, DiarioEscritor>>();
        public readonly static List<Action<Player, DiarioEscritor>> Gremio = new List<Action<Player, DiarioEscritor>>();
        public readonly static Dictionary<string, Func<Player, string>> NotasReceta = new Dictionary<string, Func<Player, string>>();
    }
}
