/*
 * Keeps the local player's list of discovered teleport-circle destinations in memory, backed by
 * one text entry in the player's m_customData. Each public entry point that reads or edits the
 * list first calls AsegurarCargado, which rebuilds the list from that text when it differs from
 * the last text seen and runs a one-time import of older place records. Each edit then goes
 * through Guardar, which writes the whole list back and remembers that text so the next load is
 * skipped. Positions are matched on the horizontal plane within DistanciaMismoCirculo metres, so
 * one stone circle maps to one entry.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    // Un destino de viaje, con su estado y su propietario.
    public class DestinoCirculo
    {
        /// <summary>
        /// Built by GenerarId from the rounded x and z, for example (101.6, 30, -44.4) gives
        /// "102_-44"; Registrar also matches existing entries by it.
        /// </summary>
        public string Id;
        public Vector3 Posicion;
        public Quaternion Rotacion;
        public string Nombre;
        public Heightmap.Biome Bioma;
        public bool EsCampamento;
        /// <summary>
        /// Comes from the ninth stored field, or when that is missing is derived from EsCampamento
        /// by Deserializar.
        /// </summary>
        public PRIRONOR.Core.Viaje.DuenoCirculo Dueno;
        public long Vendedor; // ID del jugador que lo vendió (0 si nadie).

        public Vector3 GetSpawnPoint()
        {
            // Arrival is lifted 0.3 above the stored point, so a circle stored at y 30 puts the
            // traveller at 30.3.
            return Posicion + (Vector3.up * 0.3f);
        }
    }

    public static class RedCirculos
    {
        /// <summary>
        /// Holds the whole list as records separated by ';', each with fields separated by '|', in
        /// the layout written by Serializar.
        /// </summary>
        public const string ClaveCustomData = "MT.Gremio.Circulos";
        private const string ClaveCoreLugares = "MT.Core.Lugares";
        /// <summary>
        /// Only the presence of this key is checked; its value is never read.
        /// </summary>
        private const string ClaveMigrado = ClaveCustomData + ".migrado";
        /// <summary>
        /// Single static cache shared by all callers; its contents belong to whichever player's
        /// text was last loaded or saved.
        /// </summary>
        private static readonly List<DestinoCirculo> _destinosEnMemoria = new List<DestinoCirculo>();
        /// <summary>
        /// Last text loaded or saved, compared against the player's current text to decide whether
        /// the cache must be rebuilt; null until the first load.
        /// </summary>
        private static string _ultimoCacheTexto = null;

        /// <summary>
        /// Horizontal distance in metres under which two positions count as the same circle.
        /// </summary>
        private const float DistanciaMismoCirculo = 6f;

        /// <summary>
        /// Returns a fresh list holding the cached entries, so callers can filter it without
        /// touching the cache. Passing a circle's own position leaves that circle out of its menu:
        /// with the default radius, a destination 5 m away gives 25 &lt; 36 and is skipped, one
        /// exactly 6 m away gives 36 and is kept.
        /// </summary>
        public static List<DestinoCirculo> ObtenerDestinos(Player p, Vector3? excluirCercaDe = null, float radioExcluir = DistanciaMismoCirculo)
        {
            List<DestinoCirculo> salida = new List<DestinoCirculo>();
            if (p == null)
            {
                return salida;
            }
            AsegurarCargado(p);
            // Squared radius lets the loop compare sqrMagnitude without a square root.
            float radio2 = radioExcluir * radioExcluir;
            for (int i = 0; i < _destinosEnMemoria.Count; i++)
            {
                DestinoCirculo d = _destinosEnMemoria[i];
                if (d == null)
                {
                    continue;
                }
                if (excluirCercaDe.HasValue)
                {
                    Vector3 dif = d.Posicion - excluirCercaDe.Value;
                    // Height is ignored so a circle on a slope still matches its own entry.
                    dif.y = 0f;
                    if (dif.sqrMagnitude < radio2)
                    {
                        continue;
                    }
                }
                salida.Add(d);
            }
            return salida;
        }

        public static bool Activado(Player p, Vector3 pos)
        {
            return Buscar(p, pos) != null;
        }

        /// <summary>
        /// Returns the first entry in list order that lies within the radius, not necessarily the
        /// nearest one.
        /// </summary>
        private static DestinoCirculo Buscar(Player p, Vector3 pos)
        {
            if (p == null)
            {
                return null;
            }
            AsegurarCargado(p);
            for (int i = 0; i < _destinosEnMemoria.Count; i++)
            {
                DestinoCirculo d = _destinosEnMemoria[i];
                if (Vector2.Distance(new Vector2(d.Posicion.x, d.Posicion.z), new Vector2(pos.x, pos.z)) < DistanciaMismoCirculo)
                {
                    return d;
                }
            }
            return null;
        }

        /// <summary>
        /// Sincroniza el propietario de un círculo ya descubierto con el valor que
        /// trae su ZDO; así los jugadores que lo activaron antes de una venta
        /// ven el estado actual sin tener que redescubrirlo.
        /// </summary>
        public static void ActualizarDueno(Player p, Vector3 pos, PRIRONOR.Core.Viaje.DuenoCirculo dueno, long vendedor)
        {
            DestinoCirculo d = Buscar(p, pos);
            // Skips the write when nothing changed, so calls from each circle's Start do not
            // rewrite the stored text every time.
            if (d == null || (d.Dueno == dueno && d.Vendedor == vendedor))
            {
                return;
            }
            d.Dueno = dueno;
            d.Vendedor = vendedor;
            Guardar(p);
        }

        /// <summary>
        /// Registra un círculo recién descubierto, o actualiza el que ya estaba
        /// en ese sitio (entonces devuelve false).
        /// </summary>
        public static bool Registrar(Player p, Vector3 pos, Quaternion rot, bool esCampamento, PRIRONOR.Core.Viaje.DuenoCirculo dueno, long vendedor, string nombrePersonalizado = null)
        {
            if (p == null)
            {
                return false;
            }
            AsegurarCargado(p);

            string id = GenerarId(pos);
            DestinoCirculo existente = null;
            for (int i = 0; i < _destinosEnMemoria.Count; i++)
            {
                DestinoCirculo d = _destinosEnMemoria[i];
                // An entry counts as the same circle if its id matches or it lies within the
                // horizontal radius; the first match wins.
                if (d.Id == id || Vector2.Distance(new Vector2(d.Posicion.x, d.Posicion.z), new Vector2(pos.x, pos.z)) < DistanciaMismoCirculo)
                {
                    existente = d;
                    break;
                }
            }

            // Biome is recomputed at the current position on every registration, also for existing
            // entries.
            Heightmap.Biome biomaNuevo = ObtenerBioma(pos);
            string nombreFinal = !string.IsNullOrEmpty(nombrePersonalizado) ? nombrePersonalizado : GenerarNombrePorDefecto(pos, biomaNuevo, esCampamento);

            if (existente != null)
            {
                existente.Posicion = pos;
                existente.Rotacion = rot;
                existente.Bioma = biomaNuevo;
                existente.EsCampamento = esCampamento;
                existente.Dueno = dueno;
                existente.Vendedor = vendedor;
                // A supplied name always replaces the stored one; otherwise only a generated camp
                // name is regenerated, so hand-written names survive reactivation.
                if (!string.IsNullOrEmpty(nombrePersonalizado))
                {
                    existente.Nombre = nombreFinal;
                }
                else if (esCampamento && EsNombreCampamentoGenerico(existente.Nombre))
                {
                    existente.Nombre = GenerarNombrePorDefecto(pos, biomaNuevo, true);
                }
                Guardar(p);
                // false tells the caller this was an update, not a new discovery.
                return false;
            }

            DestinoCirculo nuevo = new DestinoCirculo {
                Id = id,
                Posicion = pos,
                Rotacion = rot,
                Nombre = nombreFinal,
                Bioma = biomaNuevo,
                EsCampamento = esCampamento,
                Dueno = dueno,
                Vendedor = vendedor,
            };
            _destinosEnMemoria.Add(nuevo);
            Guardar(p);

            // The discovery message is shown only for new entries, never on updates.
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("tele_circulo_discovered", nuevo.Nombre));
            return true;
        }

        /// <summary>
        /// Olvida los destinos dentro del radio (al romperse la piedra):
        /// dejan de aparecer en el menú como origen y destino.
        /// </summary>
        public static bool Olvidar(Player p, Vector3 pos, float radio = DistanciaMismoCirculo)
        {
            if (p == null)
            {
                return false;
            }
            AsegurarCargado(p);
            float radio2 = radio * radio;
            int borrados = 0;
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = _destinosEnMemoria.Count - 1; i >= 0; i--)
            {
                Vector3 dif = _destinosEnMemoria[i].Posicion - pos;
                dif.y = 0f;
                if (dif.sqrMagnitude < radio2)
                {
                    _destinosEnMemoria.RemoveAt(i);
                    borrados++;
                }
            }
            // Saves only when something was removed, and reports whether it did.
            if (borrados > 0)
            {
                Guardar(p);
                return true;
            }
            return false;
        }

        private static void AsegurarCargado(Player p)
        {
            if (p == null)
            {
                return;
            }

            string actual = null;
            p.m_customData.TryGetValue(ClaveCustomData, out actual);

            // Skips the reparse when the text is unchanged and entries are cached; an empty cache
            // is reparsed on every call.
            if (_ultimoCacheTexto == actual && _destinosEnMemoria.Count > 0)
            {
                return;
            }

            // Records that Deserializar rejects are dropped here and are missing from the text the
            // next time Guardar runs.
            _destinosEnMemoria.Clear();
            _ultimoCacheTexto = actual;

            if (!string.IsNullOrEmpty(actual))
            {
                string[] partes = actual.Split(';');
                for (int i = 0; i < partes.Length; i++)
                {
                    DestinoCirculo d = Deserializar(partes[i]);
                    if (d != null)
                    {
                        _destinosEnMemoria.Add(d);
                    }
                }
            }

            // The import runs once per player; the marker is set even when nothing was imported.
            // MigrarDesdeCoreLugares may call Guardar, which also refreshes _ultimoCacheTexto.
            if (!p.m_customData.ContainsKey(ClaveMigrado))
            {
                MigrarDesdeCoreLugares(p);
                p.m_customData[ClaveMigrado] = "1";
            }
        }

        /// <summary>
        /// Incorpora, como campamentos del gremio, los círculos que versiones anteriores
        /// guardaban en el registro común de lugares y que aún no están en la lista.
        /// </summary>
        private static void MigrarDesdeCoreLugares(Player p)
        {
            // Old records are separated by ';' and each must be "gremio_circulo|x|z" with integer
            // coordinates; anything else is skipped.
            if (p == null || !p.m_customData.TryGetValue(ClaveCoreLugares, out string datos) || string.IsNullOrEmpty(datos))
            {
                return;
            }
            bool cambio = false;
            foreach (string registro in datos.Split(';'))
            {
                string[] campos = registro.Split('|');
                if (campos.Length != 3 || campos[0] != "gremio_circulo"
                    || !int.TryParse(campos[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int cx)
                    || !int.TryParse(campos[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int cz))
                {
                    continue;
                }
                bool yaEsta = false;
                for (int i = 0; i < _destinosEnMemoria.Count; i++)
                {
                    // The duplicate test is a square of 6 m on each axis rather than the circular
                    // distance used elsewhere.
                    if (Mathf.Abs(_destinosEnMemoria[i].Posicion.x - cx) < DistanciaMismoCirculo
                        && Mathf.Abs(_destinosEnMemoria[i].Posicion.z - cz) < DistanciaMismoCirculo)
                    {
                        yaEsta = true;
                        break;
                    }
                }
                if (yaEsta)
                {
                    continue;
                }
                // El registro común sólo guardaba x y z: la altura sale del terreno.
                float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(cx, cz) : 30f;
                // Same 0.3 lift as GetSpawnPoint, applied to the terrain height.
                Vector3 pos = new Vector3(cx, y + 0.3f, cz);
                Heightmap.Biome bioma = ObtenerBioma(pos);
                string nombre = GenerarNombrePorDefecto(pos, bioma, true);
                _destinosEnMemoria.Add(new DestinoCirculo
                {
                    Id = GenerarId(pos),
                    Posicion = pos,
                    Rotacion = Quaternion.identity,
                    Nombre = nombre,
                    Bioma = bioma,
                    EsCampamento = true,
                    Dueno = PRIRONOR.Core.Viaje.DuenoCirculo.Gremio,
                });
                cambio = true;
            }
            if (cambio)
            {
                Guardar(p);
            }
        }

        /// <summary>
        /// Serializes the whole list on every call, skipping null entries, and stores the text
        /// before writing it so the next AsegurarCargado sees a match and does not reparse.
        /// </summary>
        private static void Guardar(Player p)
        {
            if (p == null)
            {
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < _destinosEnMemoria.Count; i++)
            {
                DestinoCirculo d = _destinosEnMemoria[i];
                if (d == null)
                {
                    continue;
                }
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Serializar(d));
            }
            string texto = sb.ToString();
            _ultimoCacheTexto = texto;
            p.m_customData[ClaveCustomData] = texto;
        }

        private static string GenerarId(Vector3 pos)
        {
            // Invariant culture keeps the id free of locale separators; a position of (-3.5, y,
            // 12.49) rounds to "-4_12", since RoundToInt rounds halves to even.
            return Mathf.RoundToInt(pos.x).ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" + Mathf.RoundToInt(pos.z).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Serializar(DestinoCirculo d)
        {
            // Ten fields: id, x, y, z with two decimals, yaw with one decimal, biome number, camp
            // flag, name, owner number and seller id. Only yaw is kept from the rotation. In the
            // name '|' becomes '/' and ';' becomes ',', so it cannot break either split.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}|{1:F2}|{2:F2}|{3:F2}|{4:F1}|{5}|{6}|{7}|{8}|{9}", d.Id, d.Posicion.x, d.Posicion.y, d.Posicion.z, d.Rotacion.eulerAngles.y, (int)d.Bioma, d.EsCampamento ? 1 : 0, (d.Nombre ?? string.Empty).Replace("|", "/").Replace(";", ","), (int)d.Dueno, d.Vendedor);
        }

        private static DestinoCirculo Deserializar(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            string[] partes = s.Split('|');
            // Seven fields is the shortest accepted record; name, owner and seller are optional.
            if (partes.Length < 7)
            {
                return null;
            }
            // Any parse failure lands in the catch and the record is dropped.
            try
            {
                string id = partes[0];
                float x = float.Parse(partes[1], System.Globalization.CultureInfo.InvariantCulture);
                float y = float.Parse(partes[2], System.Globalization.CultureInfo.InvariantCulture);
                float z = float.Parse(partes[3], System.Globalization.CultureInfo.InvariantCulture);
                float yaw = float.Parse(partes[4], System.Globalization.CultureInfo.InvariantCulture);
                int bioma = int.Parse(partes[5], System.Globalization.CultureInfo.InvariantCulture);
                bool esCampamento = partes[6] == "1";
                string nombre = partes.Length >= 8 ? partes[7] : null;
                // Propietario (noveno campo): sin él, del gremio si es campamento y de jugador si no.
                PRIRONOR.Core.Viaje.DuenoCirculo dueno = esCampamento ? PRIRONOR.Core.Viaje.DuenoCirculo.Gremio : PRIRONOR.Core.Viaje.DuenoCirculo.Construido;
                // The stored owner is read only when all ten fields are present and it is a
                // defined enum value; otherwise the value derived from the camp flag stays.
                if (partes.Length >= 10 && int.TryParse(partes[8], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int duenoGuardado) && Enum.IsDefined(typeof(PRIRONOR.Core.Viaje.DuenoCirculo), duenoGuardado))
                {
                    dueno = (PRIRONOR.Core.Viaje.DuenoCirculo)duenoGuardado;
                }
                long vendedor = 0;
                if (partes.Length >= 10)
                {
                    // A seller that fails to parse leaves vendedor at 0, meaning no seller.
                    long.TryParse(partes[9], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out vendedor);
                }
                Heightmap.Biome biome = (Heightmap.Biome)bioma;
                Vector3 pos = new Vector3(x, y, z);
                // Missing names and generated camp names are rebuilt on every load from the
                // current place name or the translated biome name.
                if (string.IsNullOrEmpty(nombre) || (esCampamento && EsNombreCampamentoGenerico(nombre)))
                {
                    nombre = GenerarNombrePorDefecto(pos, biome, esCampamento);
                }
                return new DestinoCirculo {
                    Id = id,
                    Posicion = pos,
                    Rotacion = Quaternion.Euler(0f, yaw, 0f),
                    Nombre = nombre,
                    Bioma = biome,
                    EsCampamento = esCampamento,
                    Dueno = dueno,
                    Vendedor = vendedor,
                };
            }
            catch
            {
                return null;
            }
        }

        public static string GenerarNombrePorDefecto(Vector3 pos, Heightmap.Biome bioma, bool esCampamento)
        {
            // Only camps look up a place name; other circles, or a camp with no place name, get
            // the biome-based text.
            string nombreLugar = esCampamento ? PRIRONOR.Core.Viaje.Circulos.NombreLugar(pos) : null;
            if (!string.IsNullOrEmpty(nombreLugar))
            {
                return nombreLugar;
            }
            return Tr.Get("tele_circulo_nombre_bioma", ObtenerNombreBioma(bioma));
        }

        // Nombres que genera el gremio para sus campamentos; el resto son nombres
        // que ha puesto alguien a mano y no se tocan.
        private static bool EsNombreCampamentoGenerico(string nombre)
        {
            if (string.IsNullOrEmpty(nombre))
            {
                // An empty name is treated as generated, so it is always rebuilt.
                return true;
            }
            return nombre.StartsWith("Campamento del Gremio") || nombre.StartsWith("Guild Camp")
                || nombre.StartsWith("Camp de la guilde") || nombre.StartsWith("Gildenlager")
                || nombre.StartsWith("Accampamento della gilda") || nombre.StartsWith("Acampamento da Guilda")
                || nombre.StartsWith("Obóz gildii") || nombre.StartsWith("Лагерь гильдии") || nombre.StartsWith("Табір гільдії")
                || nombre.StartsWith("Lonca Kampı") || nombre.Contains("の野営地") || nombre.Contains("の拠点")
                || nombre.Contains("길드 캠프") || nombre.Contains("公会营地") || nombre.Contains("公會營地");
        }

        /// <summary>
        /// El bioma del punto según el generador del mundo (None si aún no existe).
        /// </summary>
        public static Heightmap.Biome ObtenerBioma(Vector3 pos)
        {
            return WorldGenerator.instance == null ? Heightmap.Biome.None : WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);
        }

        public static string ObtenerNombreBioma(Heightmap.Biome bioma)
        {
            // Builds a token such as "$biome_meadows"; when the translation comes back empty or
            // still starting with '$', the plain enum name is used instead.
            string loc = Tr.Localize("$biome_" + bioma.ToString().ToLowerInvariant());
            return string.IsNullOrEmpty(loc) || loc.StartsWith("$") ? bioma.ToString() : loc;
        }

        public static Color ColorBioma(Heightmap.Biome bioma)
        {
            switch (bioma)
            {
                case Heightmap.Biome.Meadows:       return new Color(0.6f, 0.9f, 0.4f);
                case Heightmap.Biome.BlackForest:   return new Color(0.3f, 0.85f, 0.9f);
                case Heightmap.Biome.Swamp:         return new Color(0.85f, 0.65f, 0.3f);
                case Heightmap.Biome.Mountain:      return new Color(0.85f, 0.95f, 1f);
                case Heightmap.Biome.Plains:        return new Color(1f, 0.85f, 0.35f);
                case Heightmap.Biome.Mistlands:     return new Color(0.75f, 0.5f, 1f);
                case Heightmap.Biome.AshLands:      return new Color(1f, 0.4f, 0.25f);
                case Heightmap.Biome.DeepNorth:     return new Color(0.6f, 0.85f, 1f);
                // None and any biome not listed fall back to the shared gold colour.
                default:                            return Core.MTGui.Oro;
            }
        }
    }
}
