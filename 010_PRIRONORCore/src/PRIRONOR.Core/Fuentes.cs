using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Fuentes del juego para los menús. Sólo se usan con idiomas de alfabeto latino.
    /// </summary>
    public static class Fuentes
    {
        // Orden de preferencia por prefijo del nombre de la fuente.
        private static readonly string[] PrefijosAveria = { "AveriaSerifLibre-Bold", "Averia", "Norse" };
        /// <summary>
        /// The same fonts as PrefijosAveria in a different order, so each list falls back to the
        /// other's first choice.
        /// </summary>
        private static readonly string[] PrefijosNorse = { "Norsebold", "Norse", "AveriaSerifLibre-Bold" };
        private static readonly string[] SinLatinas =
        {
            "Russian", "Ukrainian",
            "Chinese", "Chinese_Trad",
            "Japanese", "Korean"
        };

        private static readonly Dictionary<string, Font> Halladas = new Dictionary<string, Font>();
        private static readonly Dictionary<string, float> Reintentos = new Dictionary<string, float>();

        public static bool Latinas
        {
            // Any language not in SinLatinas counts as Latin, including unknown names. The match
            // is exact and case-sensitive.
            get { return Array.IndexOf(SinLatinas, I18n.Tr.Current) < 0; }
        }

        /// <summary>Cuerpo de las hojas, o null si el idioma no lo cubre.</summary>
        public static Font Averia()
        {
            if (!Latinas)
                return null;
            return Primera(PrefijosAveria);
        }

        /// <summary>Rótulos de columna y vocablos de oficio, o null si el idioma no los cubre.</summary>
        public static Font Norse()
        {
            if (!Latinas)
                return null;
            return Primera(PrefijosNorse);
        }

        /// <summary>La primera fuente cargada de la lista, por prefijo.</summary>
        public static Font Primera(params string[] prefijos)
        {
            // The cache key joins the prefixes in order, so the same prefixes in another order get
            // their own entry.
            string clave = string.Join("|", prefijos);
            Font hallada;
            // A font Unity has destroyed compares equal to null, so it is searched for again.
            if (Halladas.TryGetValue(clave, out hallada) && hallada != null)
                return hallada;

            // Búsqueda completa como mucho cada cinco segundos, por si la fuente se carga después.
            float reintento;
            // Unscaled time is used so that retries keep running while the game is paused. Between
            // retries, a miss returns null without scanning.
            if (Reintentos.TryGetValue(clave, out reintento) && Time.unscaledTime < reintento)
                return null;
            Reintentos[clave] = Time.unscaledTime + 5f;

            Font[] todas = Resources.FindObjectsOfTypeAll<Font>();
            // Prefix order wins: every loaded font is tried against the first prefix before any is
            // tried against the second.
            for (int i = 0; i < prefijos.Length; i++)
                foreach (Font f in todas)
                    if (f != null && f.name.StartsWith(prefijos[i], StringComparison.Ordinal))
                    {
                        Halladas[clave] = f;
                        return f;
                    }

            return null;
        }
    }
}
