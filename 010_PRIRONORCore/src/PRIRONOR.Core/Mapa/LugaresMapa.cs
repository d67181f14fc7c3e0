/*
 * Holds a registry of place types keyed by string, each with an optional icon factory, name
 * translation keys and an optional visibility test. The internal lookups answer for one type
 * string and fall back when it was never registered: the place counts as visible, has no icon, and
 * is named by the raw type string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Mapa;

public static class LugaresMapa
{
    private sealed class Tipo
    {
        public Func<Sprite>? Icono;
        public string? NombreKey;
        public string? MapaKey;
        public Func<Player, Vector3, bool>? Visible;
    }

    private static readonly Dictionary<string, Tipo> Tipos = new();

    // nombreMapaKey: forma del nombre que se usa en el MAPA; null = el nombre de siempre.
    public static void Registrar(string tipo, Func<Sprite>? icono, string nombreKey, string? nombreMapaKey = null, Func<Player, Vector3, bool>? visible = null)
    {
        if (string.IsNullOrEmpty(tipo)) return;
        // Registering the same type again replaces the earlier entry; a null or empty type is
        // dropped silently by the check above.
        Tipos[tipo] = new Tipo
        {
            Icono = icono, NombreKey = nombreKey, MapaKey = nombreMapaKey,
            Visible = visible
        };
    }

    internal static bool Visible(string tipo, Player p, Vector3 pos)
    {
        // Types with no entry or no test are treated as visible.
        if (!Tipos.TryGetValue(tipo, out var t) || t.Visible == null) return true;
        try
        {
            return t.Visible(p, pos);
        }
        catch (Exception e)
        {
            // A throwing test is logged under a key built from the type, and the place stays
            // visible.
            AvisoUnaVez.Log("lugares.visible." + tipo, e);
            return true;
        }
    }

    internal static Sprite? Icono(string tipo)
    {
        return Tipos.TryGetValue(tipo, out var t) && t.Icono != null ? t.Icono() : null;
    }

    internal static string Nombre(string tipo)
    {
        return Tipos.TryGetValue(tipo, out var t) ? PRIRONOR.Core.I18n.Tr.Get(t.NombreKey) : tipo;
    }

    // Nombre en el mapa: la key propia del mapa si la hay, si no la normal
    internal static string NombreMapa(string tipo)
    {
        // An empty or null map key falls back to the ordinary name key.
        return !Tipos.TryGetValue(tipo, out var t) ? tipo
            : PRIRONOR.Core.I18n.Tr.Get(string.IsNullOrEmpty(t.MapaKey) ? t.NombreKey : t.MapaKey);
    }

    internal static bool Conocido(string tipo) => Tipos.ContainsKey(tipo);
}
