using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PRIRONOR.Core.I18n;

/// <summary>
/// Los textos de todos los mods de MT: una sola tabla de claves por idioma, que cada
/// plugin amplía al cargar con la suya. El inglés va embebido en cada plugin como un
/// JSON <c>{ "clave": "texto" }</c>.
/// Una clave que no está en ninguna tabla se muestra tal cual.
/// </summary>
public static class Tr
{
    /// <summary>El idioma de respaldo: el de las tablas embebidas.</summary>
    public const string Ingles = "English";

    private static readonly ILanguageSource Fuente = new GameLanguageSource();
    /// <summary>
    /// Group 1 is the key without the '$'. A key is letters, digits and '_', so "$a.b" only matches
    /// "$a".
    /// </summary>
    private static readonly Regex Fichas = new Regex(@"\$([A-Za-z0-9_]+)", RegexOptions.Compiled);

    /// <summary>El idioma actual del juego ("English", "Spanish"…).</summary>
    public static string Current => Fuente.Current;

    /// <summary>Carga los textos de un plugin: su tabla inglesa embebida. Las claves se suman a las ya cargadas.</summary>
    public static void Load(Assembly asm, string pluginDir)
    {
        if (asm == null) return;
        foreach (string recurso in asm.GetManifestResourceNames())
        {
            if (!EsTablaInglesa(recurso)) continue;
            try
            {
                // A resource that fails to read or parse only logs a warning. The other resources
                // of the plugin still load.
                using (Stream s = asm.GetManifestResourceStream(recurso))
                    if (s != null) Catalog.Agregar(Ingles, Leer(s));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[PRIRONOR.Core] Textos de {asm.GetName().Name} ({recurso}) sin leer: {e.Message}");
            }
        }
    }

    /// <summary>El texto de la clave en el idioma actual (o en inglés), con los argumentos
    /// puestos como en string.Format. Sin texto, la clave misma.</summary>
    public static string Get(string key, params object[] args)
    {
        // A null key gives "" and an empty key gives itself, without touching the game's
        // translation.
        if (string.IsNullOrEmpty(key)) return key ?? "";
        // Get can run many times per frame, so the push to the game's translation is checked at
        // most once per frame.
        VolcarEnEsteFrame();
        string texto = Texto(key) ?? key;
        if (args == null || args.Length == 0) return texto;
        // A text whose braces do not fit the arguments comes back unformatted instead of throwing.
        try { return string.Format(texto, args); }
        catch (FormatException) { return texto; }
    }

    /// <summary>El texto de la clave si existe; si no, <paramref name="fallback"/>.</summary>
    public static string GetOr(string key, string fallback)
    {
        return Has(key) ? Get(key) : fallback;
    }

    /// <summary>¿Hay texto para la clave en el idioma actual o en inglés?</summary>
    public static bool Has(string key)
    {
        return !string.IsNullOrEmpty(key) && Texto(key) != null;
    }

    /// <summary>La ficha <c>$clave</c> que el juego traduce (nombres de efectos, piezas…).</summary>
    public static string Token(string key)
    {
        // Pushes right away, because the game resolves this "$key" itself and needs the MT keys
        // before it does.
        Volcar();
        return "$" + key;
    }

    /// <summary>
    /// Traduce las fichas <c>$clave</c> de un texto: primero con las tablas de MT y,
    /// lo que quede, con la traducción del juego.
    /// </summary>
    public static string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        // A key MT does not know keeps its "$key" form, so the game's own translation can still
        // take it below.
        string propio = Fichas.Replace(text, m => Texto(m.Groups[1].Value) ?? m.Value);
        if (propio.IndexOf('$') < 0) return propio;
        Volcar();
        return Juego.Traducir(propio);
    }

    private static string Texto(string key)
    {
        string idioma = Current;
        // Uses the current language first, then English, and returns null if neither has the key.
        // English is never looked up twice.
        if (!string.IsNullOrEmpty(idioma) && idioma != Ingles && Catalog.TryGet(idioma, key, out string propio)) return propio;
        return Catalog.TryGet(Ingles, key, out string ingles) ? ingles : null;
    }

    private static bool EsTablaInglesa(string recurso)
    {
        // Accepts "en.json" on its own or right after '/' or '.', as in "Plugin.Lang.en.json", but
        // not "fren.json". Index Length-8 is the character just before the 7 characters of
        // "en.json".
        return recurso.EndsWith("en.json", StringComparison.OrdinalIgnoreCase)
            && (recurso.Length == 7 || recurso[recurso.Length - 8] == '/' || recurso[recurso.Length - 8] == '.');
    }

    private static Dictionary<string, string> Leer(Stream s)
    {
        // Comments and trailing commas are allowed. A JSON null gives an empty table instead of a
        // null.
        var tabla = JsonSerializer.Deserialize<Dictionary<string, string>>(s,
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return tabla ?? new Dictionary<string, string>();
    }

    // Las claves de MT se dan también a la traducción del juego, para que sus propias
    // fichas ($clave en nombres de efectos o piezas) salgan traducidas. Se repite si
    // cambian el idioma, las tablas o la instancia del juego.
    private static object _volcadoEn;
    private static int _volcadoVersion = -1;
    private static string _volcadoIdioma;

    private static int _frameVolcado = -1;

    private static void VolcarEnEsteFrame()
    {
        int frame = UnityEngine.Time.frameCount;
        if (frame == _frameVolcado) return;
        _frameVolcado = frame;
        Volcar();
    }

    private static void Volcar()
    {
        object loc = Juego.Instancia();
        if (loc == null) return;
        string idioma = Current;
        // The push is repeated only when the game instance, the catalog version or the language
        // has changed since the last push.
        if (ReferenceEquals(loc, _volcadoEn) && _volcadoVersion == Catalog.Version && _volcadoIdioma == idioma) return;
        // Without AddWord nothing is recorded, so every later call checks again.
        if (!Juego.PuedeAnadir(loc)) return;
        _volcadoEn = loc;
        _volcadoVersion = Catalog.Version;
        _volcadoIdioma = idioma;
        // Every English key is pushed with its text in the current language. A key the current
        // language lacks therefore gets the English text.
        foreach (string clave in Catalog.Keys(Ingles, ""))
            Juego.Anadir(loc, clave, Texto(clave));
    }

    /// <summary>Las tablas cargadas, por idioma.</summary>
    public static class Catalog
    {
        /// <summary>
        /// Language names are compared ignoring case, while keys inside each table are compared
        /// exactly.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tablas =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Sube con cada carga: quien guarda textos sabe así si cambiaron.</summary>
        internal static int Version { get; private set; }

        /// <summary>El texto de la clave en ese idioma, sin respaldo.</summary>
        public static bool TryGet(string lang, string key, out string text)
        {
            text = null;
            return lang != null && key != null && Tablas.TryGetValue(lang, out var tabla) && tabla.TryGetValue(key, out text);
        }

        /// <summary>Las claves de ese idioma que empiezan por el prefijo, en orden.</summary>
        public static IEnumerable<string> Keys(string lang, string prefix)
        {
            var claves = new List<string>();
            if (lang == null || !Tablas.TryGetValue(lang, out var tabla)) return claves;
            foreach (string k in tabla.Keys)
                if (string.IsNullOrEmpty(prefix) || k.StartsWith(prefix, StringComparison.Ordinal)) claves.Add(k);
            // An ordinal sort gives the same order whatever the system culture.
            claves.Sort(StringComparer.Ordinal);
            return claves;
        }

        internal static void Agregar(string lang, IDictionary<string, string> textos)
        {
            if (string.IsNullOrEmpty(lang) || textos == null) return;
            if (!Tablas.TryGetValue(lang, out var tabla)) Tablas[lang] = tabla = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in textos)
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null) tabla[kv.Key] = kv.Value;
            // The version rises on every call, even when nothing new was added, which forces
            // Volcar to push again.
            Version++;
        }
    }

    // La traducción del juego (clase Localization), por reflexión como GameLanguageSource:
    // su instancia (la propiedad instance, que la crea como en el juego, o m_instance),
    // Localize(texto) y AddWord(clave, texto) si los tiene.
    private static class Juego
    {
        private static bool _buscado;
        private static Type _tipo;
        private static PropertyInfo _propiedad;
        private static FieldInfo _instancia;
        private static MethodInfo _localize, _addWord;

        private static void Buscar()
        {
            if (_buscado) return;
            // The lookup is done once only. If the type is missing, every member stays null and
            // every caller takes its fallback.
            _buscado = true;
            try
            {
                _tipo = HarmonyLib.AccessTools.TypeByName("Localization");
                if (_tipo == null) return;
                _propiedad = HarmonyLib.AccessTools.Property(_tipo, "instance");
                _instancia = HarmonyLib.AccessTools.Field(_tipo, "m_instance");
                _localize = HarmonyLib.AccessTools.Method(_tipo, "Localize", new[] { typeof(string) });
                _addWord = HarmonyLib.AccessTools.Method(_tipo, "AddWord", new[] { typeof(string), typeof(string) });
            }
            catch { _tipo = null; }
        }

        internal static object Instancia()
        {
            Buscar();
            // The property is used when found; the field is read only without it. Any failure
            // gives null, which callers treat as "no instance yet".
            try { return _propiedad != null ? _propiedad.GetValue(null) : _instancia?.GetValue(null); }
            catch { return null; }
        }

        internal static bool PuedeAnadir(object loc) => loc != null && _addWord != null;

        internal static void Anadir(object loc, string clave, string texto)
        {
            // A failing AddWord is swallowed, so one bad key does not stop the remaining keys in
            // the loop.
            try { _addWord.Invoke(loc, new object[] { clave, texto }); }
            catch { }
        }

        internal static string Traducir(string texto)
        {
            object loc = Instancia();
            if (loc == null || _localize == null) return texto;
            try { return _localize.Invoke(loc, new object[] { texto }) as string ?? texto; }
            catch { return texto; }
        }
    }
}
