using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Mapa;

/// <summary>Mapa grande centrado en un sitio; si no se puede centrar, solo se abre el mapa grande.</summary>
public static class MapaMundo
{
    // El método interno con el centro a elegir
    private static readonly MethodInfo? Mostrar_ = AccessTools.Method(typeof(Minimap), "ShowPointOnMap", new[] { typeof(Vector3) });

    public static void Mostrar(Vector3 punto)
    {
        var mm = Minimap.instance;
        if (mm == null) return;
        try
        {
            if (Mostrar_ != null)
            {
                Mostrar_.Invoke(mm, new object[] { punto });
                return;
            }
        }
        catch (System.Exception e) { AvisoUnaVez.Log("MapaMundo.Mostrar", e); }
        mm.SetMapMode(Minimap.MapMode.Large);
    }
}
