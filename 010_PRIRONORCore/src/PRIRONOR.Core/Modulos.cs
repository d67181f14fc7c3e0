using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace PRIRONOR.Core;

/// La familia MT tiene varios mods, y ninguno es imprescindible: el jugador
/// instala los que quiera y listo. Este es el mapa de la familia: qué hay, de
/// qué depende cada mod y si está instalado.
public static class Modulos
{
    /// <summary>
    /// One shared empty array keeps Requiere from ever being null, so Faltan loops over it without
    /// a check.
    /// </summary>
    private static readonly Modulo[] Nada = new Modulo[0];

    /// <summary>
    /// Each position must equal its enum value, because De and the state cache index by
    /// (int)Modulo. Every dependency goes directly in Requiere, since Faltan does not follow
    /// chains.
    /// </summary>
    public static readonly Info[] Todos =
    {
        new Info { Id = Modulo.Espada,        Guid = "mushokutensei.espada",        Nombre = "MT Espada",   Requiere = Nada, Red = true },
        new Info { Id = Modulo.Magia,         Guid = "mushokutensei.magia",         Nombre = "MT Magia",    Requiere = Nada, Red = true },
        new Info { Id = Modulo.Touki,         Guid = "mushokutensei.touki",         Nombre = "MT Touki",    Requiere = Nada, Red = true },
        new Info { Id = Modulo.Ojos,          Guid = "mushokutensei.ojos",          Nombre = "MT Ojos",     Requiere = Nada, Red = true },
        new Info { Id = Modulo.Hud,           Guid = "mushokutensei.hud",           Nombre = "MT HUD",      Requiere = Nada, Red = false },
        new Info { Id = Modulo.Mapa,          Guid = "mushokutensei.mapa",          Nombre = "MT Mapa",     Requiere = Nada, Red = false },
        new Info { Id = Modulo.Teclas,        Guid = "mushokutensei.teclas",        Nombre = "Easy Keybinds", Requiere = Nada, Red = false },
        new Info { Id = Modulo.Gremio,        Guid = "elriren.mushoku.gremio",      Nombre = "MT Gremio",
                   Requiere = new[] { Modulo.Dialogos, Modulo.Comercio }, Red = true },
        new Info { Id = Modulo.Potencias,     Guid = "elriren.mushoku.potencias",   Nombre = "MT Potencias",
                   Requiere = new[] { Modulo.Dialogos }, Red = true },
        new Info { Id = Modulo.Dialogos,      Guid = "elriren.mushoku.dialogos",    Nombre = "MT Diálogos", Requiere = Nada, Red = false },
        new Info { Id = Modulo.Mk,            Guid = "mushokutensei.mk",            Nombre = "MT Mk",
                   Requiere = new[] { Modulo.Magia }, Red = true },
        new Info { Id = Modulo.Comercio,      Guid = "mushokutensei.comercio",      Nombre = "MT Comercio",
                   Requiere = new[] { Modulo.Dialogos }, Red = true },
        new Info { Id = Modulo.Monstruos,     Guid = "mushokutensei.monstruos",     Nombre = "MT Monstruos", Requiere = Nada, Red = true },
        new Info { Id = Modulo.Teletransporte,Guid = "mushokutensei.teletransporte",Nombre = "MT Teletransporte", Requiere = Nada, Red = true },
        new Info { Id = Modulo.Aldeas,        Guid = "elriren.mushoku.aldeas",      Nombre = "MT Aldeas",
                   Requiere = new[] { Modulo.Dialogos }, Red = true },
    };

    public sealed class Info
    {
        public Modulo Id;
        public string Guid;
        public string Nombre;
        /// Mods que necesita para funcionar.
        public Modulo[] Requiere;
        /// true si va a las dos puntas: cada cliente tiene que tenerlo.
        public bool Red;
    }

    /// Guid que llevaba MT Paso antes de irse dentro de MT Touki.
    /// Lo señalamos al arrancar porque aquí ya no se carga.
    public const string GuidPasoViejo = "mushokutensei.paso";

    public static Info De(Modulo m) => Todos[(int)m];

    /// El mapa tiene que seguir el orden del enum (la posición = el Modulo) — se
    /// avisa si alguien lo cambia sin cambiar esto. Se llama al final de la carga.
    internal static void Comprobar()
    {
        for (int i = 0; i < Todos.Length; i++)
        {
            if ((int)Todos[i].Id != i)
                MTCorePlugin.Log?.LogError(
                    "[MT] Modulos.Todos desordenado: en la posición " + i + " está " + Todos[i].Id + ". Ponlo en el orden del enum Modulo.");
        }
        // Cada valor del enum tiene que tener su Info.
        int valores = Enum.GetValues(typeof(Modulo)).Length;
        if (Todos.Length != valores)
            MTCorePlugin.Log?.LogError("[MT] Modulos.Todos no tiene un Info por cada valor del enum Modulo.");
    }

    // Estado en caché: se pregunta muchas veces. Se guarda solo una vez que la
    // carga ha terminado; antes, cada pregunta mira la lista de BepInEx.
    private static readonly sbyte[] _estado = new sbyte[Todos.Length]; // 0 sin mirar, 1 sí, 2 no
    /// <summary>
    /// While this is false, nothing is cached and every call asks Chainloader again.
    /// </summary>
    private static bool _cargaTerminada;

    /// ¿Está cargado ese mod? Lee la lista que guarda BepInEx al arrancar (los
    /// que están en la carpeta plugins). Si el mod NO EXISTE, no hay cableado
    /// posible — ni BepInDependency que valga (las dependencias de un mod que
    /// falta se ignoran, y el orden de arranque no está garantizado).
    public static bool Instalado(Modulo m)
    {
        int i = (int)m;
        // 0 means not cached yet. 1 and 2 are only written once CargaTerminada has run.
        if (_estado[i] != 0) return _estado[i] == 1;

        // A null PluginInfos counts as not installed. The answer can still change, because nothing
        // is stored during loading.
        bool si = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(Todos[i].Guid);
        // En caché solo una vez que la carga ha terminado: durante la carga un mod
        // puede cargar DESPUÉS que el que pregunta (p. ej. MT Mk → MT Magia) y la
        // respuesta tiene que corregirse sola.
        if (_cargaTerminada) _estado[i] = (sbyte)(si ? 1 : 2);
        return si;
    }

    /// Se llama al final de la carga, cuando lo instalado ya no va a cambiar.
    internal static void CargaTerminada()
    {
        // Aquí están ya los valores del enum de cada mod — si uno se ha movido de
        // su sitio lo cuenta ahora, que para eso es el final de la carga.
        Comprobar();
        _cargaTerminada = true;
        // The cache is cleared so every mod is read again against the final plugin list.
        for (int i = 0; i < _estado.Length; i++) _estado[i] = 0; // se resuelven al preguntar
    }

    /// Versión instalada del mod, o null si no está.
    public static string Version(Modulo m)
    {
        var info = Chainloader.PluginInfos != null && Chainloader.PluginInfos.TryGetValue(De(m).Guid, out var pi) ? pi : null;
        // This is also null when the plugin has no metadata.
        return info?.Metadata == null ? null : info.Metadata.Version.ToString();
    }

    /// Dependencias del mod que no están instaladas — para decírselo al jugador
    /// en vez de dejarle un mod a medias.
    public static List<Modulo> Faltan(Modulo m)
    {
        var falta = new List<Modulo>();
        foreach (var d in De(m).Requiere)
        {
            // Only direct dependencies are checked, so MT Mk with MT Magia missing gives just
            // [Magia].
            if (!Instalado(d)) falta.Add(d);
        }
        return falta;
    }

    /// Una línea con los mods MT instalados — la va sacando MT Core al arrancar,
    /// así el log dice qué llevas encima sin tener que mirar la carpeta.
    internal static void Informar(ManualLogSource log)
    {
        // Without a log there is no report at all.
        if (log == null) return;
        var dentro = new List<string>();
        var fuera = new List<string>();
        foreach (var m in Todos)
        {
            if (Instalado(m.Id)) dentro.Add(m.Nombre + " " + Version(m.Id));
            else fuera.Add(m.Nombre);
        }
        log.LogInfo("[MT] Módulos instalados: Core " + MTCorePlugin.Version
            + (dentro.Count > 0 ? ", " + string.Join(", ", dentro.ToArray()) : "")
            + (fuera.Count > 0 ? ". Opcionales sin instalar: " + string.Join(", ", fuera.ToArray()) : ". Todos instalados") + ".");

        // Si por error se han quedado dos versiones del Paso (la antigua y la que
        // ya viene dentro de MT Touki) — señalarlo.
        if (Instalado(Modulo.Touki) && Chainloader.PluginInfos.ContainsKey(GuidPasoViejo))
            log.LogWarning(
                "[MT] Está el MT Paso antiguo junto a MT Touki: el Paso ya va dentro de MT Touki. Borra la carpeta MT.Paso de BepInEx/plugins.");
    }
}
