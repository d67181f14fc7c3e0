/*
 * Writes the local player's body mesh to a text file for clothing work in Blender. It needs a
 * readable shared mesh on the body renderer and stops with a console message otherwise. The file
 * has a header line, then one "B" line per bone, one "V" line per vertex and one "T" line per
 * triangle, all in that order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>
/// mt_dump_body — vuelca el cuerpo actual del jugador (mesh, huesos, pesos) a un
/// archivo de texto, para hacerle encima ropa en Blender.
/// </summary>
public class CuerpoDumpCommand : ConsoleCommand
{
    public override string Name => "mt_dump_body";
    public override string Help => "mt_dump_body — save your character's body (mesh, bones, weights) for making clothes in Blender";

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        SkinnedMeshRenderer smr = p != null ? p.GetComponent<VisEquipment>()?.m_bodyModel : null;
        if (smr == null || smr.sharedMesh == null)
        {
            Console.instance.Print("mt_dump_body: no body");
            return;
        }
        Mesh mesh = smr.sharedMesh;
        if (!mesh.isReadable)
        {
            Console.instance.Print("mt_dump_body: the body mesh is not readable");
            return;
        }

        // Invariant culture keeps the decimal separator a dot whatever the game's locale.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Model 1 is "mujer" and any other value is "hombre"; the same word names the output file,
        // so each model gets its own dump.
        string raza = p.GetPlayerModel() == 1 ? "mujer" : "hombre";
        sb.AppendLine("CUERPO " + raza + " " + mesh.name);

        Transform[] huesos = smr.bones;
        Matrix4x4[] poses = mesh.bindposes;
        for (int i = 0; i < huesos.Length; i++)
        {
            Transform t = huesos[i];
            string padre = t != null && t.parent != null ? t.parent.name : "-";
            Matrix4x4 m = poses[i];
            sb.Append("B ").Append(t != null ? t.name : "null").Append(' ').Append(padre);
            for (int r = 0; r < 16; r++)
                sb.Append(' ').Append(m[r % 4, r / 4].ToString("R", inv));
            sb.AppendLine();
        }

        Vector3[] verts = mesh.vertices;
        Vector3[] normales = mesh.normals;
        Vector2[] uvs = mesh.uv;
        BoneWeight[] pesos = mesh.boneWeights;
        int[] tri = mesh.triangles;

        for (int i = 0; i < verts.Length; i++)
        {
            // If an array's length doesn't match the vertex count, the line gets zero weights, an
            // up normal or a zero UV, so every "V" line still has 16 fields.
            BoneWeight w = pesos.Length == verts.Length ? pesos[i] : default;
            Vector3 n = normales.Length == verts.Length ? normales[i] : Vector3.up;
            Vector2 uv = uvs.Length == verts.Length ? uvs[i] : Vector2.zero;
            sb.AppendLine(string.Format(inv,
                "V {0:R} {1:R} {2:R} {3:R} {4:R} {5:R} {6:R} {7:R} {8} {9:R} {10} {11:R} {12} {13:R} {14} {15:R}",
                verts[i].x, verts[i].y, verts[i].z,
                n.x, n.y, n.z,
                uv.x, uv.y,
                w.boneIndex0, w.weight0, w.boneIndex1, w.weight1, w.boneIndex2, w.weight2, w.boneIndex3, w.weight3));
        }
        // The i + 2 check drops a trailing partial triple.
        for (int i = 0; i + 2 < tri.Length; i += 3)
            sb.AppendLine("T " + tri[i] + " " + tri[i + 1] + " " + tri[i + 2]);

        string ruta = Path.Combine(MTMagiaPlugin.ModelDir, "cuerpo_" + raza + ".txt");
        File.WriteAllText(ruta, sb.ToString());
        Console.instance.Print(string.Format("mt_dump_body: {0} vertices, {1} bones → {2}", verts.Length, huesos.Length, ruta));
    }
}
