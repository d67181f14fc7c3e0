/*
 * Every half second, scans all characters for living, untamed, hostile non-players within 60 m of
 * the local player and keeps one map pin per creature. Pins for creatures already known are moved,
 * new creatures get a pin with a red dot, and creatures not found in this pass lose their pin. If
 * the map, the player or the option is missing or off, and also on destroy, all pins are removed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Mapa;

/// <summary>
/// Con «EnemiesOnMap», las criaturas hostiles a menos de 60 m salen como puntos rojos
/// en el minimapa y en el mapa; el punto sigue a la criatura y se quita cuando se aleja,
/// muere o desaparece.
/// </summary>
public class EnemigosMapa : MonoBehaviour
{
    public const float Radio = 60f;
    private const float Cada = 0.5f;

    /// <summary>
    /// _vistos collects this pass's creatures. _quitar exists because _marcas cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private readonly Dictionary<Character, Minimap.PinData> _marcas = new();
    private readonly HashSet<Character> _vistos = new();
    private readonly List<Character> _quitar = new();
    private float _siguiente;
    private static Sprite _punto;

    private void Update()
    {
        if (Time.time < _siguiente) return;
        // A scan at t=10.2 schedules the next one for 10.7; calls before then return at once.
        _siguiente = Time.time + Cada;

        var mapa = Minimap.instance;
        var yo = Player.m_localPlayer;
        if (mapa == null || yo == null || yo.IsDead() || CoreConfig.EnemigosEnMapa == null || !CoreConfig.EnemigosEnMapa.Value)
        {
            Limpiar();
            return;
        }

        _vistos.Clear();
        Vector3 centro = yo.transform.position;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == yo || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(yo, c)) continue;
            Vector3 pos = c.transform.position;
            // Comparing squared distances against 3600 avoids a square root. A creature 61 m away
            // gives 3721 and is skipped.
            if ((pos - centro).sqrMagnitude > Radio * Radio) continue;
            _vistos.Add(c);
            if (_marcas.TryGetValue(c, out var pin) && pin != null)
            {
                pin.m_pos = pos;
                continue;
            }
            pin = mapa.AddPin(pos, Minimap.PinType.Icon3, "", false, false);
            // A pin that fails to be created is not tracked, so the next scan tries again.
            if (pin == null) continue;
            pin.m_icon = Punto();
            _marcas[c] = pin;
        }

        _quitar.Clear();
        foreach (var par in _marcas)
            if (par.Key == null || !_vistos.Contains(par.Key)) _quitar.Add(par.Key);
        foreach (var c in _quitar)
        {
            if (_marcas[c] != null) mapa.RemovePin(_marcas[c]);
            _marcas.Remove(c);
        }
    }

    private void Limpiar()
    {
        if (_marcas.Count == 0) return;
        if (Minimap.instance != null)
            foreach (var pin in _marcas.Values)
                if (pin != null) Minimap.instance.RemovePin(pin);
        // If Minimap.instance is already gone, the entries are dropped without removing their
        // pins.
        _marcas.Clear();
    }

    private void OnDestroy()
    {
        Limpiar();
    }

    /// <summary>Un punto rojo de borde suave, hecho una vez.</summary>
    private static Sprite Punto()
    {
        // The sprite is static, so it is built once and shared by every instance.
        if (_punto != null) return _punto;
        const int lado = 16;
        var tex = new Texture2D(lado, lado, TextureFormat.RGBA32, false) { name = "MT_PuntoEnemigo" };
        for (int y = 0; y < lado; y++)
            for (int x = 0; x < lado; x++)
            {
                // d runs from 0 at the centre to about 1 at the edge. Alpha is (1−d)·3 clamped, so
                // it is opaque up to d≈0.67, and d=0.8 gives 0.6.
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(7.5f, 7.5f)) / 8f;
                tex.SetPixel(x, y, new Color(0.9f, 0.1f, 0.08f, Mathf.Clamp01((1f - d) * 3f)));
            }
        tex.Apply();
        // Pivot centred, at 100 pixels per unit.
        _punto = Sprite.Create(tex, new Rect(0, 0, lado, lado), new Vector2(0.5f, 0.5f), 100f);
        return _punto;
    }
}
