using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Las opciones guardadas con una clave antigua quedan en BepInEx como
    /// "huerfanas" (OrphanedEntries): el fichero conserva el valor, pero la
    /// entrada nueva aparece con su valor por defecto.
    /// Aqui se reasignan: mismo valor, clave nueva.
    /// </summary>
    public static class ConfigMigracion
    {
        // Tabla en grupos de cuatro: (seccion, clave antigua, seccion nueva,
        // clave nueva). Si la clave antigua empieza por '*', se compara solo
        // su final y se sustituye por el final de la nueva
        // ('*_Salud' -> '*_Health'), conservando el principio.
        public static int Migrar(ConfigFile cfg, string[] tabla)
        {
            // Returns 0 when there are no orphans or no table.
            var huerfanas = Huerfanas(cfg);
            if (huerfanas == null || huerfanas.Count == 0 || tabla == null)
                return 0;
            int n = 0;
            // Iterates over a copy of the keys because the loop removes entries and adds new ones.
            foreach (var def in new List<ConfigDefinition>(huerfanas.Keys))
            {
                // i + 3 < Length skips a trailing group that has fewer than four items.
                for (int i = 0; i + 3 < tabla.Length; i += 4)
                {
                    if (def.Section != tabla[i])
                        continue;
                    string claveNueva, seccionNueva = tabla[i + 2], viejaPat = tabla[i + 1], nuevaPat = tabla[i + 3];
                    if (viejaPat.StartsWith("*"))
                    {
                        string fin = viejaPat.Substring(1);
                        if (!def.Key.EndsWith(fin))
                            continue;
                        // Example: key "Lobo_Salud" with "*_Salud" -> "*_Health" gives
                        // "Lobo_Health". The new pattern's first character is always dropped, so
                        // it must also start with '*'.
                        claveNueva = def.Key.Substring(0, def.Key.Length - fin.Length) + nuevaPat.Substring(1);
                    }
                    else
                    {
                        if (def.Key != viejaPat)
                            continue;
                        claveNueva = nuevaPat;
                    }
                    var defNueva = new ConfigDefinition(seccionNueva, claveNueva);
                    var valorViejo = huerfanas[def];
                    huerfanas.Remove(def);
                    // An orphan already under the new key keeps its value. The old entry is still
                    // removed and still counted.
                    if (!huerfanas.ContainsKey(defNueva))
                        huerfanas[defNueva] = valorViejo;
                    n++;
                    // The first matching group wins. Later groups are never tried for this key.
                    break;
                }
            }
            if (n > 0)
            {
                BepInEx.Logging.Logger.CreateLogSource("PRIRONOR.Config").LogInfo("Config: " + n + " option(s) renamed to English in " + Path.GetFileName(cfg.ConfigFilePath) + " (values kept).");
                // The file is saved only when something was renamed.
                cfg.Save();
            }
            return n;
        }

        // Mueve las entradas de una sección antigua a otro fichero de
        // configuración: sección y clave tal cual, con su valor.
        public static int Mover(ConfigFile desde, ConfigFile hacia, string seccion)
        {
            var origen = Huerfanas(desde);
            var destino = Huerfanas(hacia);
            if (origen == null || destino == null)
                return 0;
            int n = 0;
            foreach (var def in new List<ConfigDefinition>(origen.Keys))
            {
                if (def.Section != seccion)
                    continue;
                // An existing destination value wins. The source entry is removed either way.
                if (!destino.ContainsKey(def))
                    destino[def] = origen[def];
                origen.Remove(def);
                n++;
            }
            if (n > 0)
            {
                // Only the source file is saved here. The destination changes stay in memory until
                // that file is saved.
                desde.Save();
                BepInEx.Logging.Logger.CreateLogSource("PRIRONOR.Config").LogInfo("Config: " + n + " option(s) of [" + seccion + "] moved from " + Path.GetFileName(desde.ConfigFilePath) + " to " + Path.GetFileName(hacia.ConfigFilePath) + " (values kept).");
            }
            return n;
        }

        /// <summary>
        /// Returns the live dictionary, so edits change the ConfigFile itself. Null when neither
        /// the property nor the backing field is found.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> Huerfanas(ConfigFile cfg)
        {
            // Primero la propiedad; si no existe, el campo respaldo de la
            // propiedad automatica "<OrphanedEntries>k__BackingField".
            var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            if (prop != null)
                return prop.GetValue(cfg, null) as Dictionary<ConfigDefinition, string>;
            var campo = AccessTools.Field(typeof(ConfigFile), "<OrphanedEntries>k__BackingField");
            return campo?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
        }
    }
}
