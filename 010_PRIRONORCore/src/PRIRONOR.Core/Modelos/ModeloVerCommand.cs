/*
 * Console command that resolves its first argument to the first loaded assembly whose name starts
 * with "PRIRONOR." and contains that text, ignoring case. It loads the named embedded model
 * through ModeloEmbebido.Cargar, using a prefab name picked from the material word. It then spawns
 * a temporary object and prints statistics read from the mesh.
 */
using System;
using System.Globalization;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Core.Modelos
{
    // mt_modelo_ver <mod> <modelo> [stone|club|weapon|simple] [escala]
    // Pone una copia LOCAL del modelo embebido delante de ti durante 60 s, con los
    // materiales del prefab elegido, y dice por la consola cómo ha quedado el mesh,
    // sin tocarlo.
    public class ModeloVerCommand : ConsoleCommand
    {
        public override string Name => "mt_modelo_ver";
        public override string Help =>
            "mt_modelo_ver <mod> <model> [stone|club|weapon|simple] [scale] — place a local test copy of an embedded model in front " +
            "of you (60 s) and print its mesh data. E.g. mt_modelo_ver Gremio circulo_teletransporte simple 4";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            // Help is printed when there is no local player or fewer than two arguments.
            if (p == null || args.Length < 2) { Console.instance.Print(Help); return; }

            Assembly ensamblado = null;
            foreach (Assembly asamblea in AppDomain.CurrentDomain.GetAssemblies())
            {
                string nombre = asamblea.GetName().Name;
                // The first match in GetAssemblies order wins, so a short fragment can pick
                // whichever matching mod was listed first.
                if (nombre.StartsWith("PRIRONOR.") && nombre.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ensamblado = asamblea;
                    break;
                }
            }
            if (ensamblado == null) { Console.instance.Print($"No PRIRONOR mod matches «{args[0]}»."); return; }

            string material = args.Length > 2 ? args[2].ToLowerInvariant() : "stone";
            // Any unrecognised word falls back to stone_floor_2x2, but the printed label still
            // shows the word as typed.
            string prefab = material == "weapon" ? "SwordIron" :
                material == "simple" ? "simple" :
                material == "club" ? "Club" : "stone_floor_2x2";
            float escala = 1f;
            if (args.Length > 3)
                float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out escala);

            ModeloEmbebido.Cargado modelo = ModeloEmbebido.Cargar(ensamblado, args[1], prefab);
            if (modelo == null) { Console.instance.Print($"Model «{args[1]}» is not embedded in {ensamblado.GetName().Name}."); return; }

            // The copy stands 4 m ahead and 0.2 m up, and its forward axis points back at the
            // player.
            var copia = new GameObject("MT_Diagnostico_" + args[1])
            {
                transform =
                {
                    position = p.transform.position + p.transform.forward * 4f + Vector3.up * 0.2f,
                    rotation = Quaternion.LookRotation(-p.transform.forward),
                    localScale = Vector3.one * Mathf.Max(0.01f, escala)
                }
            };
            // The mesh and materials are assigned through the shared properties, so the counting
            // below only reads them.
            copia.AddComponent<MeshFilter>().sharedMesh = modelo.Mesh;
            copia.AddComponent<MeshRenderer>().sharedMaterials = modelo.Mats;
            // The delayed Destroy removes this GameObject and its components after 60 s, not the
            // mesh or material assets.
            UnityEngine.Object.Destroy(copia, 60f);

            // Cuenta los triángulos y los índices fuera del rango de vértices; aquí se
            // mira, no se toca.
            Mesh m = modelo.Mesh;
            int triangulos = 0;
            int malos = 0;
            // Each submesh adds its index count divided by 3; for example, 36 indices make 12
            // triangles. Every out-of-range index is counted on its own, so one broken triangle
            // can add up to 3.
            for (int i = 0; i < m.subMeshCount; i++)
            {
                int[] indices = m.GetTriangles(i);
                triangulos += indices.Length / 3;
                foreach (int c in indices)
                    if (c < 0 || c >= m.vertexCount)
                        malos++;
            }
            // Only the first material's shader and keywords are reported, or "-" when there are
            // none.
            Material mat = modelo.Mats.Length > 0 ? modelo.Mats[0] : null;
            // bounds.size is the mesh's local size and ignores the scale applied to the copy.
            Console.instance.Print(
                $"{ensamblado.GetName().Name}/{args[1]} [{material}] vertices={m.vertexCount} tris={triangulos} submeshes={m.subMeshCount} " +
                $"index={m.indexFormat} badIndices={malos} bounds={m.bounds.size} shader={(mat != null ? mat.shader.name : "-")} " +
                $"keywords={(mat != null ? string.Join(",", mat.shaderKeywords) : "-")}");
        }
    }
}
