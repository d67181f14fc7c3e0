using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Mapa;

/// <summary>Lugares raros que el mapa puede ir fijando solo — le basta tener este
/// componente con su Tipo puesto, en el prefab o por código.</summary>
public class LugarMarcable : MonoBehaviour
{
    internal static readonly List<LugarMarcable> Activos = new();

    public string? Tipo;

    private void OnEnable() => Activos.Add(this);
    private void OnDisable() => Activos.Remove(this);
}
