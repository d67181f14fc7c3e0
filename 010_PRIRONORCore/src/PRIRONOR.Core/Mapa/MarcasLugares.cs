/*
 * Keeps per-player map pins for special places. Once per second, Update checks active
 * LugarMarcable components within 40 units of the local player, adding a pin for a known, visible
 * place and removing it when the place is not visible. Pins are keyed as type|x|z with rounded
 * coordinates, and the keys are saved joined by semicolons in the player's custom data and
 * reloaded when the local player changes. Avistar and Olvidar let other code add or drop pins from
 * a distance through the single instance stored in Awake.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Mapa;

/// <summary>Pines de lugares raros por jugador, que también se aprenden a distancia.</summary>
public class MarcasLugares : MonoBehaviour
{
    /// <summary>
    /// Key under which the pin list is stored in Player.m_customData.
    /// </summary>
    private const string Clave = "PRIRONOR.Core.Lugares";
    /// <summary>
    /// Scan radius around the player for places, in world units.
    /// </summary>
    private const float Radio = 40f;
    /// <summary>
    /// Seconds between scans.
    /// </summary>
    private const float Cada = 1f;
    /// <summary>
    /// Horizontal distance below which a new pin is pushed aside.
    /// </summary>
    private const float Juntos = 30f;
    /// <summary>
    /// Sideways shift along x for a pushed pin.
    /// </summary>
    private const float Apartar = 18f;

    /// <summary>
    /// Shown pins by Id key; this and _ocultos are what Guardar writes.
    /// </summary>
    private readonly Dictionary<string, Minimap.PinData> _marcas = new();
    /// <summary>
    /// Reused buffer so keys can be removed after the dictionary has been enumerated.
    /// </summary>
    private readonly List<string> _quitar = new();
    /// <summary>
    /// Saved keys whose place was not visible at load, kept so saving does not drop them.
    /// </summary>
    private readonly HashSet<string> _ocultos = new();
    /// <summary>
    /// Player whose pins are currently loaded; null forces a reload on the next scan.
    /// </summary>
    private Player? _de;
    private float _siguiente;
    /// <summary>
    /// Instance used by the static methods; set in Awake.
    /// </summary>
    private static MarcasLugares? _yo;

    private void Awake()
    {
        _yo = this;
    }

    public static void Avistar(string tipo, Vector3 pos)
    {
        var p = Player.m_localPlayer;
        // Nothing happens until pins are loaded for the current player, or when a pin of this type
        // already lies within 150 units.
        if (_yo == null || p == null || Minimap.instance == null || !LugaresMapa.Conocido(tipo) ||
            _yo._de != p || _yo.HayCerca(tipo, pos, 150f))
        {
            return;
        }
        _yo.Poner(Id(tipo, pos), tipo, pos);
        _yo.Guardar(p);
        p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_place_sighted", LugaresMapa.Nombre(tipo)));
    }

    /// <summary>Quita los pines que haya cerca de un punto.</summary>
    public static void Olvidar(string tipo, Vector3 pos, float radio)
    {
        var p = Player.m_localPlayer;
        // Returns without saving when no pin of this type is in range.
        if (_yo == null || p == null || _yo._de != p || !_yo.HayCerca(tipo, pos, radio)) return;
        _yo.QuitarCerca(tipo, pos, radio);
        _yo.Guardar(p);
    }

    private bool HayCerca(string tipo, Vector3 pos, float radio)
    {
        foreach (var kv in _marcas)
        {
            // The prefix includes the separator, so a type "A" does not match keys of type "AB";
            // the distance check is in 3D.
            if (kv.Key.StartsWith(tipo + "|") && kv.Value != null &&
                (kv.Value.m_pos - pos).sqrMagnitude < radio * radio) return true;
        }
        return false;
    }

    private void QuitarCerca(string tipo, Vector3 pos, float radio)
    {
        // Keys are collected first because removing entries while enumerating the dictionary would
        // throw.
        _quitar.Clear();
        foreach (var kv in _marcas)
        {
            if (kv.Key.StartsWith(tipo + "|") && kv.Value != null &&
                (kv.Value.m_pos - pos).sqrMagnitude < radio * radio) _quitar.Add(kv.Key);
        }
        foreach (var k in _quitar)
        {
            if (Minimap.instance != null) Minimap.instance.RemovePin(_marcas[k]);
            _marcas.Remove(k);
        }
    }

    private void Update()
    {
        if (Time.time < _siguiente) return;
        _siguiente = Time.time + Cada;
        var p = Player.m_localPlayer;
        var mm = Minimap.instance;
        if (p == null || mm == null)
        {
            // With no player or map, all pins go and _de is reset so they are reloaded later.
            Limpiar();
            _de = null;
            return;
        }
        if (p != _de)
        {
            // When the local player changes, the previous player's pins are removed and the new
            // player's are loaded.
            Limpiar();
            _de = p;
            Cargar(p);
        }
        var lado = p.transform.position;
        for (int i = 0; i < LugarMarcable.Activos.Count; i++)
        {
            var l = LugarMarcable.Activos[i];
            if (l == null || !LugaresMapa.Conocido(l.Tipo!)) continue;
            var pos = l.transform.position;
            // Squared comparison: 40 × 40 = 1600.
            if ((pos - lado).sqrMagnitude > Radio * Radio) continue;
            var id = Id(l.Tipo!, pos);
            if (!LugaresMapa.Visible(l.Tipo!, p, pos))
            {
                // The key is dropped from _marcas and is not added to _ocultos, so the save below
                // no longer contains it.
                if (_marcas.TryGetValue(id, out var off))
                {
                    mm.RemovePin(off);
                    _marcas.Remove(id);
                    Guardar(p);
                }
                continue;
            }
            if (_marcas.ContainsKey(id)) continue;
            // Pins of the same type within 150 units are removed first, so the exact location
            // replaces a nearby pin, such as one from Avistar.
            QuitarCerca(l.Tipo!, pos, 150f);
            Poner(id, l.Tipo!, pos);
            Guardar(p);
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_place_found", LugaresMapa.Nombre(l.Tipo!)));
        }
    }

    private static string Id(string tipo, Vector3 pos)
    {
        // A place of type X at (123.6, 5, -40.2) gets "X|124|-40"; height is not part of the key.
        return tipo + "|" + Mathf.RoundToInt(pos.x).ToString(CultureInfo.InvariantCulture) + "|" + Mathf.RoundToInt(pos.z).ToString(CultureInfo.InvariantCulture);
    }

    // Si ya hay otro pin muy cerca, el nuevo se corre de lado y se queda sin etiqueta
    private void Poner(string id, string tipo, Vector3 pos)
    {
        var nombre = LugaresMapa.NombreMapa(tipo);
        if (HayMarcaCerca(pos))
        {
            pos += Vector3.right * Apartar;
            nombre = "";
        }
        // The pin is added with save set to false, so it is kept only through Guardar.
        var pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, nombre, false, false, 0L, default);
        var ico = LugaresMapa.Icono(tipo);
        // Keeps the default icon when no icon exists for this type.
        if (ico != null) pin.m_icon = ico;
        _marcas[id] = pin;
    }

    private bool HayMarcaCerca(Vector3 pos)
    {
        foreach (var m in _marcas.Values)
        {
            if (m == null) continue;
            // Only x and z are compared, unlike HayCerca's 3D distance.
            var d = new Vector2(m.m_pos.x - pos.x, m.m_pos.z - pos.z);
            if (d.sqrMagnitude < Juntos * Juntos) return true;
        }
        return false;
    }

    private void Cargar(Player p)
    {
        // A missing or empty entry loads nothing.
        if (!p.m_customData.TryGetValue(Clave, out var raw) || string.IsNullOrEmpty(raw)) return;
        foreach (var s in raw.Split(';'))
        {
            var f = s.Split('|');
            // Malformed entries and unknown types are skipped and not kept, so the next Guardar
            // drops them.
            if (f.Length != 3 || !LugaresMapa.Conocido(f[0]) ||
                !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ||
                !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var z)) continue;
            // Height is not stored, so it comes from the world generator, or 0 when there is none.
            float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
            var pos = new Vector3(x, y, z);
            // Si el lugar está ahora oculto NO se pinta; sigue guardado, por si vuelve a verse.
            if (!_marcas.ContainsKey(s) && LugaresMapa.Visible(f[0], p, pos)) Poner(s, f[0], pos);
            else if (!_marcas.ContainsKey(s)) _ocultos.Add(s);
        }
    }

    private void Guardar(Player p)
    {
        // Shown pins are written first, then hidden keys that are not also shown, without
        // duplicates.
        var sb = new StringBuilder();
        foreach (var k in _marcas.Keys)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(k);
        }
        foreach (var k in _ocultos)
        {
            if (_marcas.ContainsKey(k)) continue;
            if (sb.Length > 0) sb.Append(';');
            sb.Append(k);
        }
        // Overwrites the whole stored list each time.
        p.m_customData[Clave] = sb.ToString();
    }

    private void Limpiar()
    {
        // Pins are removed from the map only if it exists; both collections are cleared either
        // way.
        if (Minimap.instance != null)
        {
            foreach (var m in _marcas.Values)
            {
                if (m != null) Minimap.instance.RemovePin(m);
            }
        }
        _marcas.Clear();
        _ocultos.Clear();
    }

    private void OnDestroy()
    {
        // Removes this component's pins from the map when it is destroyed.
        Limpiar();
    }
}
