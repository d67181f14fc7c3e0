/*
 * Registers and builds bandit lairs of two kinds, camp and fortress. RegistrarPrefabs, when lairs
 * are enabled, registers the leader prefab, embeds both blueprints, optionally adds the map place
 * type, clones the two banners, and subscribes RegistrarLugares to the vanilla-locations event,
 * which turns each blueprint into a world location. Plano resolves the piece list that location
 * registration, Construir and the per-cell placer all use, so every radius and footprint comes
 * from the same list that is placed. ColocadorGuaridas places lairs cell by cell, and
 * GuaridaCommand builds one in front of the local player.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Planos;
using PRIRONOR.Gremio.Mundo;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Beads-3 guaridas gremiales: plano asset campamento/fortaleza de bandidos con un
    /// estandarte en su centro como lugar del mapa y colocador por celdas como las pandillas.
    /// </summary>
    public static class GuaridasBandidas
    {
        public const string PrefabCaudillo = "MT_CaudilloBandido";
        public const string TipoMapa = "gremio_bandidos";
        public const string LugarCampamento = "MT_CampamentoBandido";
        public const string LugarFortaleza = "MT_FortalezaBandida";

        private const string BaseEstandarte = "piece_banner01";

        private const int CantidadCampamentos = 35;
        private const int CantidadFortalezas = 30;

        public static void RegistrarPrefabs()
        {
            // When lairs are off, nothing below runs, including the event subscription, so no
            // leader, banner or world location exists.
            if (!ConfigEncuentros.GuaridasActivas.Value)
            {
                return;
            }
            GameObject caudillo = BandasBarbaras.Registrar(PrefabCaudillo, "gremio_caudillo", true, false);
            // The component is added only when missing, so a prefab that already carries
            // CaudilloBandido does not get a second one.
            if (caudillo != null && caudillo.GetComponent<CaudilloBandido>() == null)
            {
                caudillo.AddComponent<CaudilloBandido>();
            }
            RegistrarPlano(FortalezaRules.Tipo.Campamento);
            RegistrarPlano(FortalezaRules.Tipo.Fortaleza);
            // Map marks need this flag on top of GuaridasActivas; banners get LugarMarcable under
            // the same flag.
            if (ConfigEncuentros.GuaridasEnMapa.Value)
            {
                LugaresMapa.Registrar(TipoMapa, () => Iconos.Get("orden_atacar"), "gremio_map_bandits");
            }
            Estandarte("MT_EstandarteBandido", FortalezaRules.Tipo.Campamento);
            Estandarte("MT_EstandarteBandidoFortaleza", FortalezaRules.Tipo.Fortaleza);
            // La zona anda al cargarse; los lugares se registran con la vanilla disponible.
            Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable += RegistrarLugares;
        }

        /// <summary>
        /// Any type other than Fortaleza resolves to the camp blueprint name.
        /// </summary>
        private static string NombrePlano(FortalezaRules.Tipo t) => t != FortalezaRules.Tipo.Fortaleza ? "campamento_bandido" : "fortaleza_bandida";

        // El registrado con nombre PRIRONOR.<plano> manda (asset distribuible gana a lo escrito).
        private static void RegistrarPlano(FortalezaRules.Tipo t)
        {
            // The built-in piece list is written as text and embedded under the same name that
            // Plano later loads.
            Planos.RegistrarIncrustado(NombrePlano(t), PlanoRules.Escribir(FortalezaRules.Plano(t), NombrePlano(t), "PRIRONOR"));
        }

        /// <summary>Plano spawneable del tipo: asset registrado o texto integrado.</summary>
        public static List<PiezaPlano> Plano(FortalezaRules.Tipo t)
        {
            List<PiezaPlano> resueltos = Planos.Cargar(NombrePlano(t));
            // A null or empty loaded list falls back to the built-in rules, so a lair is never
            // built from an empty blueprint.
            return resueltos != null && resueltos.Count > 0 ? resueltos : FortalezaRules.Plano(t);
        }

        /// <summary>Estandarte dentro de la guarida: lugar del mapa y del Estacionador.</summary>
        private static void Estandarte(string nombre, FortalezaRules.Tipo tipo)
        {
            // On failure, only this banner is skipped; the rest of registration continues.
            GameObject go = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(nombre, BaseEstandarte);
            if (go == null)
            {
                Debug.LogWarning("[PRIRONOR.Gremio] No se pudo clonar piece_banner01 para las guaridas de bandidos.");
                return;
            }
            Piece pieza = go.GetComponent<Piece>();
            if (pieza != null)
            {
                // The banner cannot be removed by players.
                pieza.m_canBeRemoved = false;
            }
            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // DestroyImmediate removes the component at once, so it is already gone when the
                // prefab is registered below.
                UnityEngine.Object.DestroyImmediate(wnt);
            }
            // The banner records which kind of lair it stands in.
            go.AddComponent<EstandarteBandido>().Tipo = tipo;
            if (ConfigEncuentros.GuaridasEnMapa.Value)
            {
                go.AddComponent<LugarMarcable>().Tipo = TipoMapa;
            }
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, true));
        }

        private static void RegistrarLugares()
        {
            // Unsubscribing first means the locations are registered only once, even if the event
            // fires again.
            Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable -= RegistrarLugares;
            RegistrarLugar(LugarCampamento, FortalezaRules.Tipo.Campamento, CantidadCampamentos, Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands);
            // Fortresses use the same biomes as camps except Meadows.
            RegistrarLugar(LugarFortaleza, FortalezaRules.Tipo.Fortaleza, CantidadFortalezas, Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands);
        }

        private static void RegistrarLugar(string nombre, FortalezaRules.Tipo tipo, int cantidad, Heightmap.Biome biomas)
        {
            List<PiezaPlano> plano = Plano(tipo);
            GameObject contenedor = LugarDePlano.Contenedor(nombre, plano, out int piezas);
            // Worked example: with a radius of 10 m, ground is flattened within 11 m and blended
            // out to 16 m, and the exterior radius is 13 m.
            float radio = PlanoRules.Radio(plano);
            LugarDePlano.Nivelar(contenedor, radio + 1f, radio + 6f, 0f);
            // Sites must lie between 4 and 120 m altitude with at most 2.5 m terrain delta, and
            // lairs of the same kind stay at least 600 m apart.
            LugarDePlano.Registrar(contenedor, new Jotunn.Configs.LocationConfig
            {
                Biome = biomas,
                BiomeArea = Heightmap.BiomeArea.Median,
                Quantity = cantidad,
                Priotized = false,
                ExteriorRadius = radio + 3f,
                ClearArea = true,
                RandomRotation = true,
                MinAltitude = 4f,
                MaxAltitude = 120f,
                MaxTerrainDelta = 2.5f,
                MinDistanceFromSimilar = 600f,
                InForest = false
            });
            Debug.Log("[PRIRONOR.Gremio] Lugar '" + nombre + "' registrado (" + piezas.ToString() + " piezas, " + cantidad.ToString() + ").");
        }

        /// <summary>Construye una guarida de bandidos en un punto. Devuelve las piezas erigidas.</summary>
        public static int Construir(Vector3 sitio, FortalezaRules.Tipo tipo, float giro)
        {
            List<PiezaPlano> plano = Plano(tipo);
            float radio = PlanoRules.Radio(plano);
            // Applies the same flattening as the location container, but directly to the terrain
            // at this site.
            SitiosTerreno.Alisar(sitio, radio + 1f, radio + 6f, 0f);
            int c;
            // c receives the number of blueprint pieces whose prefab is missing; they appear only
            // in the log and are not in the returned count.
            int piezas = Planos.Colocar(plano, sitio, giro, 0L, false, false, out c);
            Debug.Log("[PRIRONOR.Gremio] Guarida de bandidos (" + tipo.ToString() + ") en " + sitio.ToString("0") + ": " + piezas.ToString() + " piezas" + (c > 0 ? ", " + c.ToString() + " piezas del plano no existen en este Valheim" : "") + ".");
            return piezas;
        }
    }

    /// <summary>
    /// Los sitios válidos de una guarida dentro de una celda.
    /// </summary>
    internal static class SitiosGuarida
    {
        /// <summary>
        /// A site needs a valid biome, an 18 m footprint, height above water at the centre and at
        /// the edge, and at most 2.2 m of slope.
        /// </summary>
        private static readonly SitiosCelda Sitios = new SitiosCelda(FortalezaRules.ZonaElegida, new RequisitosSitio
        {
            Bioma = b => FortalezaRules.BiomaValido((int)b),
            Huella = 18f,
            SobreAguaCentro = 3f,
            SobreAguaBorde = 1.8f,
            Desnivel = 2.2f
        }, 8);

        internal static Vector3[] Validos(long mundo, int cx, int cy) => Sitios.Validos(mundo, cx, cy);
    }

    /// <summary>Coloca una guarida de bandidos a la sombra de cada celda estable.</summary>
    public class ColocadorGuaridas : ColocadorPorCeldas
    {
        protected override bool Activo => ConfigEncuentros.GuaridasActivas.Value;
        /// <summary>
        /// The cell grid comes from CampamentoRules, while keys and the ownership check come from
        /// FortalezaRules.
        /// </summary>
        protected override int Celda(int zona) => CampamentoRules.Celda(zona);
        protected override string Clave(int cx, int cy) => FortalezaRules.ClaveCelda(cx, cy);
        protected override bool Tiene(long mundo, int cx, int cy) => FortalezaRules.TieneGuarida(mundo, cx, cy);
        protected override Vector3[] Sitios(long mundo, int cx, int cy) => SitiosGuarida.Validos(mundo, cx, cy);
        protected override void Construir(long mundo, int cx, int cy, Vector3 sitio)
        {
            // The biome at the site feeds TipoDe, which picks camp or fortress for this cell.
            int biome = (int)WorldGenerator.instance.GetBiome(sitio);
            // The world value XOR the cell value, masked to its low 16 bits (0 to 65535), then
            // modulo 360, gives a fixed rotation per world and cell; low bits of 1000 give 280°.
            float giro = ((mundo ^ SitiosCelda.Celda(cx, cy)) & 0xFFFFL) % 360f;
            GuaridasBandidas.Construir(sitio, FortalezaRules.TipoDe(mundo, cx, cy, biome), giro);
        }
    }

    /// <summary>
    /// Beads-3: consola de pruebas. Erige una guarida de bandidos a 30 m delante de ti.
    /// </summary>
    public class GuaridaCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "gremio_guarida";
        public override bool IsCheat => true;
        public override string Help => "Build a bandit stronghold 30 m in front of you: gremio_guarida [camp|fort] (devcommands)";

        public override void Run(string[] args)
        {
            Player jugador = Player.m_localPlayer;
            // Without a local player or a network scene, the command does nothing and prints
            // nothing.
            if (jugador == null || ZNetScene.instance == null)
            {
                return;
            }
            // An argument starting with "camp", in any case ("Camping" too), builds a camp; any
            // other argument, or none, builds a fortress.
            FortalezaRules.Tipo tipo = args != null && args.Length > 0 && args[0].ToLowerInvariant().StartsWith("camp")
                ? FortalezaRules.Tipo.Campamento
                : FortalezaRules.Tipo.Fortaleza;
            Vector3 sitio = jugador.transform.position + jugador.transform.forward * 30f;
            // If no ground height is available at the point, nothing is built.
            if (!PlanoInteligente.Suelo(sitio, out float suelo))
            {
                Console.instance?.Print("No ground loaded there.");
                return;
            }
            sitio.y = suelo;
            // The blueprint is turned by the player's yaw plus 180°, the reverse of the player's
            // facing.
            int piezas = GuaridasBandidas.Construir(sitio, tipo, jugador.transform.eulerAngles.y + 180f);
            Console.instance?.Print("Bandit " + tipo.ToString() + ": " + piezas.ToString() + " pieces. The band arrives in a few seconds.");
        }
    }
}
