using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// Registro en Jötunn de los dos círculos de piedra que abren el mismo menú:
    /// el de campamento (construible con el martillo o como prefab suelto) y el
    /// antiguo, un prefab propio clonado del suelo de piedra que no se puede desmontar.
    /// </summary>
    public static class RegistroCirculos
    {
        private const string TipoMapa = "gremio_circulo";

        public static void Registrar(bool construible)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab("stone_floor_2x2");
            // Without the floor prefab nothing is registered, not even the map type, because this
            // returns before anything else.
            if (basePrefab == null)
            {
                Debug.LogWarning("[MT.Teletransporte] Falta stone_floor_2x2: no hay círculos.");
                return;
            }

            // The map type is registered once and shared by both circles, whichever mode is
            // chosen.
            Core.Mapa.LugaresMapa.Registrar(TipoMapa, () => Iconos.Get("mapa_circulo"), "tele_circulo_name", "tele_circulo_mapa", RedCirculos.Activado);

            if (construible)
            {
                RegistrarConstruible(basePrefab);
            }
            else
            {
                // This uses the same prefab name as the hammer piece, so either mode yields a
                // prefab called MT_PortalGremio.
                RegistrarSinMartillo("MT_PortalGremio", basePrefab);
            }
            // The ancient circle is registered in both modes.
            RegistrarAntiguo();
        }

        /// <summary>
        /// El círculo construible con el martillo, clonado del suelo de piedra.
        /// </summary>
        private static void RegistrarConstruible(GameObject basePrefab)
        {
            PieceConfig config = new PieceConfig
            {
                Name = Core.I18n.Tr.Token("tele_circulo_name"),
                Description = Core.I18n.Tr.Token("tele_circulo_desc"),
                Icon = Iconos.Get("portal_gremio"),
                PieceTable = "_HammerPieceTable",
                Category = Piece.PieceCategory.Misc.ToString(),
            };
            // The final true marks each material as recoverable when the piece is deconstructed.
            config.AddRequirement(new RequirementConfig("Stone", 20, 0, true));
            config.AddRequirement(new RequirementConfig("FineWood", 20, 0, true));
            config.AddRequirement(new RequirementConfig("GreydwarfEye", 10, 0, true));
            config.AddRequirement(new RequirementConfig("SurtlingCore", 2, 0, true));

            CustomPiece piece = new CustomPiece("MT_PortalGremio", basePrefab.name, config);
            // If cloning failed, the piece is neither prepared nor added.
            if (piece.PiecePrefab == null)
            {
                return;
            }
            Preparar(piece.PiecePrefab, false);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Lo mismo sin pasar por <see cref="PieceManager"/>: un prefab suelto
        /// que no aparece en el martillo.
        /// </summary>
        private static void RegistrarSinMartillo(string nombre, GameObject basePrefab)
        {
            GameObject piece = PrefabManager.Instance.CreateClonedPrefab(nombre, basePrefab);
            if (piece == null)
            {
                return;
            }
            Piece pieza = piece.GetComponent<Piece>();
            if (pieza != null)
            {
                pieza.m_name = Core.I18n.Tr.Token("tele_circulo_name");
                pieza.m_description = Core.I18n.Tr.Token("tele_circulo_desc");
            }
            Preparar(piece, false);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(piece, true));
        }

        /// <summary>
        /// El círculo antiguo del mundo: prefab propio sin WearNTear y que no
        /// se puede desmontar.
        /// </summary>
        private static void RegistrarAntiguo()
        {
            // This is not checked for null here because Registrar has already returned when the
            // floor prefab is missing.
            GameObject basePrefab = PrefabManager.Instance.GetPrefab("stone_floor_2x2");
            GameObject antiguo = PrefabManager.Instance.CreateClonedPrefab("MT_CirculoAntiguo", basePrefab);
            if (antiguo == null)
            {
                return;
            }
            WearNTear piedras = antiguo.GetComponent<WearNTear>();
            if (piedras != null)
            {
                // DestroyImmediate is used so the component is gone from the prefab before it is
                // registered and instanced.
                Object.DestroyImmediate(piedras);
            }
            Piece pieza = antiguo.GetComponent<Piece>();
            if (pieza != null)
            {
                pieza.m_name = Core.I18n.Tr.Token("tele_circulo_name");
                pieza.m_description = Core.I18n.Tr.Token("tele_circulo_desc");
                pieza.m_canBeRemoved = false;
            }
            Preparar(antiguo, true);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(antiguo, true));
        }

        /// <summary>Quita el TeleportWorld del prefab copiado, aplica el modelo y añade el marcador de mapa y el círculo.</summary>
        private static void Preparar(GameObject go, bool antiguo)
        {
            // The base may have no TeleportWorld, so its absence is tolerated.
            TeleportWorld mundo = go.GetComponent<TeleportWorld>();
            if (mundo != null)
            {
                Object.DestroyImmediate(mundo);
            }

            ModeloCirculo.Aplicar(go);
            // The marker carries the shared map type so both circles appear under one map entry.
            go.AddComponent<Core.Mapa.LugarMarcable>().Tipo = TipoMapa;
            (go.GetComponent<CirculoTeletransporte>() ?? go.AddComponent<CirculoTeletransporte>()).Antiguo = antiguo;
        }
    }
}
