/*
 * Registers the guild furniture that the hammer can build. Each piece is cloned from the first
 * vanilla prefab in its base list that resolves, and an embedded model is then placed on the
 * clone. Register first recreates the retired prefabs under the same "MT_Gremio_" prefix, with no
 * piece config and no hammer entry. Then, for each active entry, it builds a config with a
 * localized name, description, icon and cost, and adds the piece to the piece manager. An entry
 * whose bases all fail to resolve is skipped, and only the active ones log a warning.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Modelos;

namespace PRIRONOR.Gremio.Pieces;

/// <summary>
/// Los muebles del hogar del Gremio: piezas que se construyen con el martillo sobre un
/// mueble vanilla, al que sustituye el modelo.
/// </summary>
public static class MueblesGremio
{
    public const string Categoria = "Gremio";

    private sealed class Mueble
    {
        public string Clave;
        public string Modelo;
        /// <summary>
        /// Vanilla prefab names tried in order. The first one found becomes the clone source.
        /// </summary>
        public string[] Bases;
        /// <summary>
        /// Passed straight to ModeloEmbebido.PonerEnPieza. Only the brasero entry sets it.
        /// </summary>
        public bool ConservarEfectos;
        public RequirementConfig[] Coste;
    }

    private static readonly Mueble[] Muebles =
    {
        new Mueble { Clave = "cofre", Modelo = "gremio_cofre", Bases = new[] { "piece_chest", "piece_chest_wood" },
            Coste = new[] { R("FineWood", 10), R("Iron", 2) } },
        new Mueble { Clave = "armero", Modelo = "gremio_armero", Bases = new[] { "piece_table" },
            Coste = new[] { R("Wood", 10), R("Bronze", 2) } },
        new Mueble { Clave = "litera", Modelo = "gremio_litera", Bases = new[] { "bed", "piece_bed02" },
            Coste = new[] { R("FineWood", 12), R("DeerHide", 4), R("LeatherScraps", 4) } },
        new Mueble { Clave = "brasero", Modelo = "gremio_brasero", Bases = new[] { "piece_brazierfloor01", "fire_pit" },
            ConservarEfectos = true, Coste = new[] { R("Bronze", 4), R("Coal", 2) } },
        new Mueble { Clave = "barril", Modelo = "gremio_barril", Bases = new[] { "piece_chest_barrel", "piece_chest_wood" },
            Coste = new[] { R("FineWood", 10), R("Bronze", 2) } },
        new Mueble { Clave = "carpa", Modelo = "carpa_campamento", Bases = new[] { "piece_bench01", "piece_chair" },
            Coste = new[] { R("Wood", 10), R("DeerHide", 6), R("LeatherScraps", 4) } },
    };

    // Los muebles retirados: ya no se construyen, pero sus prefabs se siguen registrando
    // para que lo ya colocado no desaparezca.
    private static readonly string[][] Retirados = // clave sin prefijo, y sus bases
    {
        new[] { "mostrador", "piece_table" },
        new[] { "mesa", "piece_table_oak", "piece_table" },
        new[] { "banco", "piece_bench01", "piece_chair" },
    };

    /// <summary>
    /// Builds one cost line with no extra amount per upgrade level and with recovery turned on, so
    /// dismantling refunds the material.
    /// </summary>
    private static RequirementConfig R(string item, int n) => new RequirementConfig(item, n, 0, true);

    public static void Register()
    {
        foreach (string[] c in Retirados)
        {
            GameObject baseVanilla = null;
            // Index 0 holds the key, so the search starts at 1 and stops at the first base that
            // exists. For example, "mesa" tries piece_table_oak and then piece_table.
            for (int i = 1; i < c.Length && baseVanilla == null; i++)
                baseVanilla = PrefabManager.Instance.GetPrefab(c[i]);
            if (baseVanilla == null)
                continue;

            // The name repeats the active pieces' scheme, so "banco" becomes "MT_Gremio_banco" and
            // pieces already placed under that name still find their prefab.
            GameObject retirado = PrefabManager.Instance.CreateClonedPrefab("MT_Gremio_" + c[0], baseVanilla);
            if (retirado != null)
                PrefabManager.Instance.AddPrefab(retirado);
        }

        foreach (Mueble m in Muebles)
        {
            GameObject baseVanilla = null;
            foreach (string b in m.Bases)
            {
                // Keeps the first base that resolves and ignores the rest of the list.
                baseVanilla = PrefabManager.Instance.GetPrefab(b);
                if (baseVanilla != null) break;
            }
            if (baseVanilla == null)
            {
                Debug.LogWarning("[PRIRONOR.Gremio] Mueble " + m.Clave + ": falta la pieza base.");
                continue;
            }

            var cfg = new PieceConfig
            {
                Name = Tr.Token("gremio_mueble_" + m.Clave),
                Description = Tr.Token("gremio_mueble_" + m.Clave + "_d"),
                Icon = Iconos.Get("mueble_" + m.Clave),
                PieceTable = "_HammerPieceTable",
                Category = Categoria,
            };
            foreach (RequirementConfig r in m.Coste)
                cfg.AddRequirement(r);

            // The prefab name comes from the key, so "cofre" becomes "MT_Gremio_cofre", cloned
            // from the resolved base's actual name.
            var pieza = new CustomPiece("MT_Gremio_" + m.Clave, baseVanilla.name, cfg);
            // If the clone failed, nothing is added and no model is placed.
            if (pieza.PiecePrefab == null)
                continue;

            // El modelo va encajado en la pieza.
            ModeloEmbebido.PonerEnPieza(typeof(MueblesGremio).Assembly, pieza.PiecePrefab, m.Modelo, 1f, m.ConservarEfectos);
            PieceManager.Instance.AddPiece(pieza);
        }
    }
}
