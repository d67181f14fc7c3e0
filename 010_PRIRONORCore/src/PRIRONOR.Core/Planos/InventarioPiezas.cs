/*
 * Writes a text inventory of every buildable piece found in loaded PieceTables, one line per
 * distinct piece name, under the BepInEx config folder. It runs either from the
 * mt_piezas_inventario command or once automatically. For the automatic run, Iniciar waits for the
 * vanilla prefabs, and only if the Aviso file exists does a helper object wait 5 seconds, delete
 * that file and call Escribir. Escribir measures each piece through Caja and formats its vectors
 * through V.
 */
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // Lista de las piezas construibles del juego: nombre, categoría, caja de los colisionadores y puntos de encaje,
    // medidos en el espacio local de la pieza.
    //
    // La caja sale de los colisionadores sólidos; como no son todos cajas alineadas, se recorren los ocho vértices
    // de cada caja transformados al espacio de la pieza.
    public static class InventarioPiezas
    {
        public static string Aviso => Path.Combine(Paths.ConfigPath, Path.Combine("PRIRONOR", "piezas_pedir"));
        public static string Salida => Path.Combine(Paths.ConfigPath, Path.Combine("PRIRONOR", "piezas_vanilla.txt"));

        public static void Iniciar()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AlTenerPrefabs;
        }

        // El volcado automático solo corre si existe el archivo de aviso; también se pide a mano con
        // mt_piezas_inventario.
        private static void AlTenerPrefabs()
        {
            // Unsubscribing first means the handler runs at most once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AlTenerPrefabs;
            if (!File.Exists(Aviso))
            {
                return;
            }

            new GameObject("MT_InventarioPiezas").AddComponent<Diferido>();
        }

        // Espera unos segundos, borra el aviso, escribe el inventario y se destruye.
        private sealed class Diferido : MonoBehaviour
        {
            private void Start()
            {
                // The object survives scene loads so the delayed Invoke still fires. A failed
                // delete of Aviso is ignored, and the inventory is written anyway.
                DontDestroyOnLoad(gameObject);
                Invoke(nameof(Hacer), 5f);
            }

            private void Hacer()
            {
                try
                {
                    File.Delete(Aviso);
                }
                catch
                {
                }

                Escribir();
                Destroy(gameObject);
            }
        }

        public static int Escribir()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# PRIRONOR: piezas construibles del juego (caja de colisionadores y puntos de encaje, en m, ejes de la pieza)");

            int n = 0;
            var vistos = new System.Collections.Generic.HashSet<string>();
            // FindObjectsOfTypeAll also returns tables that are not part of a scene.
            foreach (PieceTable tabla in Resources.FindObjectsOfTypeAll<PieceTable>())
            {
                if (tabla == null || tabla.m_pieces == null)
                {
                    continue;
                }

                foreach (GameObject go in tabla.m_pieces)
                {
                    // Names already written are skipped, so a piece listed in several tables
                    // appears once, with the data from the first table met.
                    if (go == null || !vistos.Add(go.name))
                    {
                        continue;
                    }

                    Piece pieza = go.GetComponent<Piece>();
                    if (pieza == null)
                    {
                        continue;
                    }

                    Caja(go, out Vector3 min, out Vector3 max);

                    // Each line is name;category;min x,y,z;max x,y,z; followed by snap points
                    // joined by '|'. A piece without snap points ends with a bare ';'.
                    sb.Append(go.name).Append(';').Append(pieza.m_category).Append(';')
                      .Append(V(min)).Append(';').Append(V(max)).Append(';');

                    bool primero = true;
                    // Snap points are children at any depth tagged snappoint, inactive ones
                    // included.
                    foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    {
                        if (t == null || !t.CompareTag("snappoint"))
                        {
                            continue;
                        }

                        if (!primero)
                        {
                            sb.Append('|');
                        }

                        sb.Append(V(go.transform.InverseTransformPoint(t.position)));
                        primero = false;
                    }

                    sb.AppendLine();
                    n++;
                }
            }

            // The file is replaced on every run. The return value counts the pieces written, not
            // the header line.
            Directory.CreateDirectory(Path.GetDirectoryName(Salida));
            File.WriteAllText(Salida, sb.ToString());
            MTCorePlugin.Log?.LogInfo($"[PRIRONOR] Inventario de piezas: {n} → {Salida}");
            return n;
        }

        // Envolvente en ejes locales de pieza de todos sus colisionadores sólidos.
        private static void Caja(GameObject go, out Vector3 min, out Vector3 max)
        {
            // min starts at the largest float and max at the smallest, so the first counted corner
            // sets both. Trigger colliders and unhandled collider types are skipped.
            min = Vector3.one * float.MaxValue;
            max = Vector3.one * float.MinValue;
            Matrix4x4 local = go.transform.worldToLocalMatrix;

            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger)
                {
                    continue;
                }

                Bounds l;
                if (col is BoxCollider bc)
                {
                    l = new Bounds(bc.center, bc.size);
                }
                else if (col is MeshCollider mc && mc.sharedMesh != null)
                {
                    l = mc.sharedMesh.bounds;
                }
                else if (col is CapsuleCollider cc)
                {
                    // A capsule is treated as a box 2r wide on every axis, with its height added
                    // along the collider's Y axis.
                    l = new Bounds(cc.center, Vector3.one * cc.radius * 2f + Vector3.up * cc.height);
                }
                else if (col is SphereCollider sc)
                {
                    l = new Bounds(sc.center, Vector3.one * sc.radius * 2f);
                }
                else
                {
                    // Otros colisionadores no cuentan para la envolvente.
                    continue;
                }

                // Maps the collider's own space into the piece's space. Each of the 8 corners then
                // comes from the bits of i: for example, i = 5 takes +x, −y and +z of the extents.
                Matrix4x4 m = local * col.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 v = m.MultiplyPoint3x4(l.center + Vector3.Scale(
                        l.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                }
            }

            // min.x greater than max.x means no collider was counted, so the box is written as all
            // zeros.
            if (min.x > max.x)
            {
                min = max = Vector3.zero;
            }
        }

        /// <summary>
        /// Writes at most three decimals using the invariant culture, so (1.5, 0, −2.25) becomes
        /// 1.5,0,-2.25 and the decimal mark never collides with the commas between fields.
        /// </summary>
        private static string V(Vector3 v)
        {
            return v.x.ToString("0.###", CultureInfo.InvariantCulture) + ","
                 + v.y.ToString("0.###", CultureInfo.InvariantCulture) + ","
                 + v.z.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Writes the inventory on demand, whether or not the Aviso file exists, and prints the piece
    /// count and the output path.
    /// </summary>
    public class InventarioPiezasCommand : ConsoleCommand
    {
        public override string Name => "mt_piezas_inventario";
        public override string Help => "Dev: write every buildable piece with its size and snap points to BepInEx/config/PRIRONOR/piezas_vanilla.txt";

        public override void Run(string[] args)
        {
            Console.instance?.Print($"Pieces written: {InventarioPiezas.Escribir()} → {InventarioPiezas.Salida}");
        }
    }
}
