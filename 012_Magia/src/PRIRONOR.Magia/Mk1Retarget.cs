using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>
/// Retarget por rotación de MUNDO (y posición en los huesos raíz): copia la pose de los
/// huesos origen a los propios, en orden de profundidad, cada frame tras las animaciones.
/// </summary>
[DefaultExecutionOrder(1000)]
public class Mk1Retarget : MonoBehaviour
{
    public void Add(Transform own, Transform src, Transform root) => Add(own, src, root, src.rotation, src.position);
    // Variante con pose de origen dada (p. ej. la congelada de un frame) para calcular los offsets.
    public void Add(Transform own, Transform src, Transform root, Quaternion srcRot, Vector3 srcPos)
    {
        _root = root;
        var p = new Par { Own = own, Src = src, Offset = Quaternion.Inverse(srcRot) * own.rotation };
        p.Root = own.parent == transform;
        if (p.Root) p.PosOffset = root.InverseTransformPoint(own.position) - root.InverseTransformPoint(srcPos);
        _pares.Add(p);
        _pares.Sort((a, b) => Depth(a.Own).CompareTo(Depth(b.Own)));
    }

    private static int Depth(Transform t)
    {
        var d = 0;
        while (t.parent != null) { d++; t = t.parent; }
        return d;
    }

    private void LateUpdate()
    {
        foreach (var p in _pares)
        {
            if (p.Src == null) continue; // el origen ya no existe
            if (p.Root && _root != null)
                p.Own.position = p.Src.position + _root.TransformVector(p.PosOffset);
            p.Own.rotation = p.Src.rotation * p.Offset;
        }
    }

    private readonly List<Par> _pares = new();
    private Transform _root;
    private class Par { public Transform Own, Src; public Quaternion Offset; public bool Root; public Vector3 PosOffset; }
}
