using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Rueda;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Core.Barra
{
    public sealed class BarraProveedor
    {
        public string Id;
        public int Prioridad;
        public Func<Player,bool> Activo;
        public Action<Player,RuedaOpcion[]> Llenar;
        public Func<Player,int,bool> Usar;
        public Func<Player,int,object,int> Asignar;
        public Func<Player,string> Clave;
        public Func<Player,string> Nombre;
        public bool SoloEquipado;
    }

    /// <summary>
    /// Registro común de artes de uso directo: cada una se registra con un id y entra
    /// también en el catálogo de habilidades. Las casillas guardan solo el id y se
    /// resuelven contra este registro.
    /// </summary>
    public static class ArtesUniversales
    {
        private sealed class Arte { public string Id; public Habilidad Habilidad; }
        private static readonly List<Arte> Lista = new List<Arte>();

        /// <summary>El id de registro de esta habilidad; null si no se registró.</summary>
        public static string IdDe(Habilidad h)
        {
            if (h == null) return null;
            foreach (var a in Lista) if (a.Habilidad == h) return a.Id;
            return null;
        }

        public static void Registrar(string id, Habilidad h)
        {
            // A null skill, an empty id or an id with a comma registers nothing.
            if (h == null || string.IsNullOrEmpty(id) || id.IndexOf(',') >= 0) return;
            // An entry with the same id or the same skill is replaced, so each id and each skill
            // appears only once in the list.
            Lista.RemoveAll(x => x.Id == id || x.Habilidad == h);
            Lista.Add(new Arte { Id = id, Habilidad = h });
            // El arte entra también en el catálogo de habilidades.
            Habilidades.Catalogo.Registrar(h);
        }
        /// <summary>
        /// An exception from Conoce counts as not knowing the skill.
        /// </summary>
        private static bool Sabe(Player p, Habilidad h)
        { try { return p != null && h.Conoce(p); } catch { return false; } }
        /// <summary>¿Conoces al menos uno de los artes anunciados?</summary>
        public static bool HayConocidas(Player p) => Lista.Exists(a => Sabe(p, a.Habilidad));
        public static void AnadirConocidas(Player p, List<RuedaOpcion> opciones)
        {
            foreach (var a in Lista)
                if (Sabe(p, a.Habilidad)) opciones.Add(a.Habilidad.Opcion(p));
        }
        internal static bool Lanzar(Player p, Habilidad h)
        {
            if (!Sabe(p, h)) return false;
            // If Usar throws, the error is logged and the call returns false.
            try { return h.Usar(p); }
            catch (Exception e) { MTCorePlugin.Log.LogWarning($"Arte «{h.Codigo}»: {e.Message}"); return false; }
        }
        private static readonly System.Collections.Generic.Dictionary<string,string> _claves =
            new System.Collections.Generic.Dictionary<string,string>();
        internal static string Key(string ambito)
        {
            return "MT.Core.BarraU." + ambito;
        }
        /// <summary>Copia el contenido de una clave antigua a la nueva si esta aún no existe.</summary>
        internal static void Migrar(Player p, string viejo, string nuevo)
        {
            // An existing new key is never overwritten.
            if (p == null || p.m_customData.ContainsKey(Key(nuevo))) return;
            if (p.m_customData.TryGetValue(Key(viejo), out var v)) p.m_customData[Key(nuevo)] = v;
        }
        private static string[] Casillas(Player p, string kit)
        {
            string txt = null;
            if (p != null) p.m_customData.TryGetValue(Key(kit), out txt);
            // Always read as four slots.
            return BarraRules.Leer(txt, 4);
        }
        static readonly Dictionary<string, string> _leidoTexto = new Dictionary<string, string>();
        static readonly Dictionary<string, string[]> _leidoCasillas = new Dictionary<string, string[]>();
        static string[] CasillasLectura(Player p, string kit)
        {
            // El texto guardado se lee desde caché salvo que cambie.
            if (!_claves.TryGetValue(kit, out string key)) _claves[kit] = key = Key(kit);
            string txt = null;
            if (p != null) p.m_customData.TryGetValue(key, out txt);
            // The cache is checked by string reference, not content: every write stores a new
            // string, so it is parsed again. A missing key matches a cached null.
            if (_leidoCasillas.TryGetValue(kit, out var ca) && _leidoTexto.TryGetValue(kit, out var cx) && ReferenceEquals(cx, txt)) return ca;
            ca = BarraRules.Leer(txt, 4);
            _leidoTexto[kit] = txt;
            _leidoCasillas[kit] = ca;
            return ca;
        }

        /// <summary>El arte de la casilla, o null si sobra o ya no se conoce.</summary>
        internal static Habilidad En(Player p, string kit, int casilla)
        {
            var c = CasillasLectura(p, kit);
            if (casilla < 0 || casilla >= c.Length || c[casilla].Length == 0) return null;
            string id = c[casilla];
            // Only the first entry with this id is checked. If the player no longer knows that
            // skill, the result is null.
            for (int i = 0; i < Lista.Count; i++) { var a = Lista[i]; if (a.Id == id) return Sabe(p, a.Habilidad) ? a.Habilidad : null; }
            return null;
        }

        internal static int Asignar(Player p, string kit, int casilla, string id)
        {
            // This uses Casillas, not the cached CasillasLectura, because the array is changed
            // below.
            var c = Casillas(p, kit);
            int ocupada = BarraRules.Asignar(c, casilla, id);
            // Custom data is rewritten only when the result is not -1.
            if (ocupada != -1) p.m_customData[Key(kit)] = BarraRules.Escribir(c);
            return ocupada;
        }
        internal static void Vaciar(Player p, string kit, int casilla)
        {
            var c = Casillas(p, kit);
            // An out-of-range or already empty slot leaves the stored text untouched.
            if (casilla < 0 || casilla >= c.Length || c[casilla].Length == 0) return;
            c[casilla] = ""; p.m_customData[Key(kit)] = BarraRules.Escribir(c);
        }
    }
}
