using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Mapa;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// Los monumentos de las Potencias: una PIEZA del Martillo que el jugador puede construir y
    /// una versión del mundo que se siembra como lugar en los biomas correctos.
    /// </summary>
    public class MonumentoPotencias : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>Nombre de la PIEZA del Martillo.</summary>
        public const string PrefabName = "MT_MonumentoPotencias";
        /// <summary>Nombre del prefab del MUNDO (lugar sembrado).</summary>
        public const string PrefabMundo = "MT_MonumentoPotencias_Mundo";
        /// <summary>
        /// Name of the location container that the world prefab is seeded into.
        /// </summary>
        public const string NombreLugar = "MT_LugarMonumentoPotencias";
        /// <summary>Variantes de modelo del monolito.</summary>
        public const int Variantes = 9;
        /// <summary>Variante que guarda cada monolito en su ZDO — para que todos lo vean igual.</summary>
        private const string ZdoVariante = "mt_monolito";

        /// <summary>Los monumentos activos del mundo.</summary>
        public static readonly List<MonumentoPotencias> Activos = new List<MonumentoPotencias>();

        /// <summary>
        /// The Contains check keeps a re-enabled instance from being listed twice.
        /// </summary>
        private void OnEnable() { if (!Activos.Contains(this)) Activos.Add(this); }
        private void OnDisable() { Activos.Remove(this); }

        /// <summary>
        /// Cached accessor to the private WearNTear renderer list, which PonerVariante edits.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<WearNTear, List<Renderer>> CampoRenderers =
            HarmonyLib.AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");

        private void Awake()
        {
            // La variante la guarda el ZDO: la elige el primero que llega y todos ven la misma.
            int v = 1;
            ZNetView nv = GetComponent<ZNetView>();
            // Sin ZDO válido se queda la variante 1.
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z != null)
            {
                // A value of 0 means no variant stored yet. Anything outside 1..9 is treated the
                // same way and rerolled.
                v = z.GetInt(ZdoVariante, 0);
                if (v < 1 || v > Variantes)
                {
                    // The int overload of Random.Range excludes the upper bound, so this yields
                    // 1..9.
                    v = UnityEngine.Random.Range(1, Variantes + 1);
                    // Solo el dueño escribe; los demás la leerán cuando se sincronice.
                    if (nv.IsOwner()) z.Set(ZdoVariante, v);
                }
            }
            // The model is applied on every peer from whatever v ended up being.
            PonerVariante(gameObject, v);
        }

        /// <summary>
        /// Deja en pie la variante <paramref name="v"/> y borra la de serie si no es ella, para
        /// que WearNTear encuentre solo renderers suyos.
        /// </summary>
        private static void PonerVariante(GameObject go, int v)
        {
            // Detached before Destroy because Destroy only takes effect at the end of the frame.
            // Without the detach, the Find and GetComponentsInChildren below would still see the
            // old model.
            Transform uno = go.transform.Find("MT_Modelo_monolito_1");
            if (uno != null && v != 1) { uno.SetParent(null, false); UnityEngine.Object.Destroy(uno.gameObject); }
            // The model is added only if it is not already a child, so calling this on the prefab
            // and again on the instance does not stack copies.
            if (go.transform.Find("MT_Modelo_monolito_" + v) == null)
                PRIRONOR.Core.Modelos.ModeloEmbebido.PonerEnPieza(typeof(MonumentoPotencias).Assembly, go,
                    "monolito_" + v, 1f, false);
            WearNTear w = go.GetComponent<WearNTear>();
            if (w != null)
            {
                List<Renderer> lista = CampoRenderers(w);
                if (lista != null)
                {
                    // Renderers that were destroyed or that belong to another object are dropped,
                    // then every child renderer is added, inactive ones included. Damage effects
                    // then cover exactly the current model.
                    lista.RemoveAll(r => r == null || !r.transform.IsChildOf(go.transform));
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                        if (r != null && !lista.Contains(r)) lista.Add(r);
                }
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a player's plain press opens it. Holding the key does nothing.
            if (hold || !(user is Player jugador)) return false;
            if (!VentanaMonumento.Abierta) VentanaMonumento.Abrir(transform);
            // La Crónica lo anota la primera vez, una por personaje.
            Cronica.AnotarUnaVez(jugador, "monumento_potencias", "cronica_monumento_potencias");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText() => PRIRONOR.Core.I18n.Tr.Get("potencias_monumento_name")
            + "\n[<color=yellow><b>" + PRIRONOR.Core.TeclasHover.Usar + "</b></color>] " + PRIRONOR.Core.I18n.Tr.Get("potencias_monumento_inspect");

        public string GetHoverName() => PRIRONOR.Core.I18n.Tr.Get("potencias_monumento_name");

        public float GetHoverOffset() => 1.5f;

        /// <summary>
        /// Registro al arrancar. DOS prefabs: la PIEZA del Martillo y el MONUMENTO SEMBRADO en el
        /// mundo, que no se puede desmontar ni se desgasta.
        /// </summary>
        public static void Register()
        {
            // Fallback chain of vanilla bases. If none exists, nothing is registered: no piece, no
            // world version, no location.
            var baseWall = PrefabManager.Instance.GetPrefab("stone_wall_2x1")
                ?? PrefabManager.Instance.GetPrefab("piece_stonecutter")
                ?? PrefabManager.Instance.GetPrefab("sign");
            if (baseWall == null) return;

            var pieceConfig = new PieceConfig
            {
                Name = PRIRONOR.Core.I18n.Tr.Token("potencias_monumento_name"),
                Description = PRIRONOR.Core.I18n.Tr.Token("potencias_monumento_desc"),
                Icon = Iconos.Get("monumento_potencias"),
                // PieceTable por NOMBRE de prefab del juego.
                PieceTable = "_HammerPieceTable",
                Category = Piece.PieceCategory.Misc.ToString(),
            };
            // Cost: 10 Stone and 5 FineWood, both recovered on removal.
            pieceConfig.AddRequirement(new RequirementConfig("Stone", 10, 0, true));
            pieceConfig.AddRequirement(new RequirementConfig("FineWood", 5, 0, true));
            var pieza = new CustomPiece(PrefabName, baseWall.name, pieceConfig);
            if (pieza.PiecePrefab == null) return;
            if (pieza.PiecePrefab.GetComponent<MonumentoPotencias>() == null)
                pieza.PiecePrefab.AddComponent<MonumentoPotencias>();
            // Variante 1 en la pieza; al colocarla, su ZDO da la suya.
            PonerVariante(pieza.PiecePrefab, 1);
            PieceManager.Instance.AddPiece(pieza);
            Debug.Log($"[PRIRONOR.Potencias] Pieza '{PrefabName}' registrada en el Martillo.");

            // Versión del MUNDO: clon de la pieza.
            GameObject world = PrefabManager.Instance.CreateClonedPrefab(PrefabMundo, pieza.PiecePrefab);
            if (world == null) return;
            if (world.GetComponent<Piece>() is Piece wp) wp.m_canBeRemoved = false; // el obelisco no se arranca
            // Its health of 10,000,000 and the disabled roof and support wear keep the seeded
            // monument standing.
            if (world.GetComponent<WearNTear>() is WearNTear wn) { wn.m_health = 10000000f; wn.m_noRoofWear = true; wn.m_noSupportWear = true; }
            // El monolito es un lugar marcable del mapa.
            world.AddComponent<PRIRONOR.Core.Mapa.LugarMarcable>().Tipo = "potencias_monumento";
            LugaresMapa.Registrar("potencias_monumento", () => Iconos.Get("mapa_monumento"), "potencias_monumento_name", "potencias_monumento_mapa");
            PrefabManager.Instance.AddPrefab(new CustomPrefab(world, true));

            // Locations can only be added once vanilla locations are available, so seeding is
            // deferred to that event.
            ZoneManager.OnVanillaLocationsAvailable += RegistrarLugar;
        }

        private static void RegistrarLugar()
        {
            // It unsubscribes first so the location is registered only once, even if the event
            // fires again.
            ZoneManager.OnVanillaLocationsAvailable -= RegistrarLugar;
            GameObject prefabMundo = PrefabManager.Instance.GetPrefab(PrefabMundo);
            if (prefabMundo == null) return;
            var contenedor = ZoneManager.Instance.CreateLocationContainer(NombreLugar);
            // The clone sits at the container's origin, so the location is centred on the
            // monolith.
            var dentro = UnityEngine.Object.Instantiate(prefabMundo, contenedor.transform);
            dentro.transform.localPosition = Vector3.zero;
            // Sembrado como LUGAR: 30 intentos, 720 m entre monolitos.
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(contenedor, false, new LocationConfig
            {
                Biome = MonolitosRules.Biomas,
                Quantity = 30,
                Priotized = true,
                // El radio y el despeje retiran la flora alrededor del plinto.
                ExteriorRadius = 4f,
                ClearArea = true,
                RandomRotation = true,
                MinAltitude = 1.5f,
                // Terreno llano: ni inclinados, ni enterrados, ni flotando.
                MaxTerrainDelta = 2f,
                MinDistanceFromSimilar = 720f,
            }));
        }
    }
}
