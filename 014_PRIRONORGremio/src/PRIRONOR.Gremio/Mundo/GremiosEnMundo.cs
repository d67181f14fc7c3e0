using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Gremio.Viajes;
using UnityEngine;
using PRIRONOR.Core.Planos;

using PRIRONOR.Core.Modelos;

namespace PRIRONOR.Gremio.Mundo;

/// <summary>
/// Los campamentos del Gremio en el mundo: lugares registrados con el motor, cada uno con
/// su plano de piezas, el estandarte con su guarnición y el escudo; y el alisado del
/// terreno para los campamentos que se colocan por celdas.
/// </summary>
public static class GremiosEnMundo
{
    public const string PrefabEstandarte = "MT_EstandarteCampamento";

    // El lugar del motor.
    public const string NombreLugar = "MT_CampamentoGremio";

    // El de los campamentos con círculo.
    public const string NombreLugarConCirculo = "MT_CampamentoGremioCirculo";

    // Los campamentos de tierra llana, contando los del círculo.
    private const int CantidadLugares = 40;

    // Los campamentos de la bruma.
    private const int CantidadBruma = 10;

    public const string NombreLugarBruma = "MT_CampamentoGremioBruma";

    // Los biomas de los campamentos de tierra llana: Pradera, Selva Negra y Llanuras.
    private const Heightmap.Biome BiomasLlanos = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

    /// <summary>El plano del campamento: el cargado, y si no hay, el de siempre.</summary>
    public static List<PiezaPlano> Plano(bool conCirculo)
    {
        List<PiezaPlano> piezas = Planos.Cargar(CampamentoRules.NombrePlano);
        if (piezas == null || piezas.Count == 0)
            piezas = CampamentoRules.Defecto();

        // Sin banco de trabajo en el campamento.
        piezas.RemoveAll(x => x.Nombre == "piece_workbench");

        // El portal, solo en los campamentos con círculo.
        if (!conCirculo)
            piezas.RemoveAll(x => x.Nombre == "MT_PortalGremio");

        return piezas;
    }

    public static void RegistrarPrefabs()
    {
        // El plano por defecto queda registrado como incrustado.
        Planos.RegistrarIncrustado(CampamentoRules.NombrePlano, PlanoRules.Escribir(CampamentoRules.Defecto(), "campamento_gremio", "PRIRONOR"));

        GameObject contenedor = PrefabManager.Instance.CreateClonedPrefab(PrefabEstandarte, "MT_EstandarteGuardia");
        if (contenedor == null)
        {
            Debug.LogWarning("[PRIRONOR.Gremio] No se pudo clonar el estandarte para los campamentos.");
            return;
        }

        // El estandarte del campamento no se puede desmontar.
        Piece pieza = contenedor.GetComponent<Piece>();
        if (pieza != null) pieza.m_canBeRemoved = false;

        // El contenedor del campamento sabe traerse a su guarnición (GuarnicionGremio).
        if (contenedor.GetComponent<GuarnicionGremio>() == null)
            contenedor.AddComponent<GuarnicionGremio>();

        // Marcable en el mapa solo si la configuración lo pide.
        if (ConfigViajes.CampamentosEnMapa.Value)
        {
            var lugar = contenedor.AddComponent<LugarMarcable>();
            lugar.Tipo = "gremio_campamento";
            LugaresMapa.Registrar("gremio_campamento", () => Iconos.Get("mapa_campamento"), "gremio_map_camp");
        }

        PrefabManager.Instance.AddPrefab(new CustomPrefab(contenedor, true));
        ZoneManager.OnVanillaLocationsAvailable += RegistrarLugar;
    }

    private static void RegistrarLugar()
    {
        ZoneManager.OnVanillaLocationsAvailable -= RegistrarLugar;

        // Los de tierra llana se reparten entre los normales y los del círculo;
        // los de la bruma van aparte.
        int bruma = Mathf.Max(1, CantidadBruma);
        RegistrarLugar(NombreLugar, Plano(false), CantidadLugares - bruma, BiomasLlanos, 50f);
        RegistrarLugar(NombreLugarConCirculo, Plano(true), bruma, BiomasLlanos, 50f);
        RegistrarLugar(NombreLugarBruma, Plano(false), CantidadBruma, Heightmap.Biome.Mistlands, 120f);
    }

    private static void RegistrarLugar(string nombre, List<PiezaPlano> plano, int cantidad, Heightmap.Biome biomas, float alturaMax)
    {
        // La plantilla entra con cada pieza del plano.
        int piezas;
        GameObject lugar = LugarDePlano.Contenedor(nombre, plano, out piezas, hijo => PiezaGremio.Plantilla(hijo, Vector3.zero));

        // El escudo, en su sitio del plano.
        GameObject escudo = PrefabManager.Instance.GetPrefab("MT_EscudoGremio");
        if (escudo != null)
        {
            float ex, ez;
            CampamentoRules.SitioEscudo(plano, out ex, out ez);
            var hueco = Object.Instantiate(escudo, lugar.transform);
            hueco.transform.localPosition = new Vector3(ex, 0f, ez);
            PiezaGremio.Plantilla(hueco, Vector3.zero);
        }

        // El terreno del lugar se nivela alrededor del centro.
        LugarDePlano.Nivelar(lugar, 9f, 14f, 3.8f);

        // El radio exterior sigue al plano, con un margen.
        float radioExterior = PlanoRules.Radio(plano) + 3f;

        LugarDePlano.Registrar(lugar, new LocationConfig
        {
            Biome = biomas,
            BiomeArea = Heightmap.BiomeArea.Median,
            Quantity = cantidad,
            Priotized = true,
            ExteriorRadius = radioExterior,
            ClearArea = true,
            RandomRotation = true,
            MinAltitude = 4f,
            MaxTerrainDelta = 2f,

            MinDistanceFromSimilar = 700f,
            MaxAltitude = alturaMax,

            InForest = false,
        });

        Debug.Log("[PRIRONOR.Gremio] Lugar '" + nombre + "' registrado (" + piezas + " piezas, " + cantidad + ").");
    }

    /// <summary>Alisa el terreno en el sitio del campamento y pinta el suelo: tierra en la
    /// meseta y empedrado en el centro.</summary>
    public static void AlisarTerreno(Vector3 centro)
    {
        try
        {
            // La meseta: nivelada, suavizada en el borde y pintada de tierra.
            var g = new GameObject("MT_TerrenoCampamento");
            g.SetActive(false);
            g.transform.position = centro;
            g.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings
            {
                m_level = true,
                m_levelRadius = 9f,
                m_smooth = true,
                m_smoothRadius = 14f,
                m_smoothPower = 1.8f,
                m_paintCleared = true,
                m_paintType = TerrainModifier.PaintType.Dirt,
                m_paintRadius = 9.5f,
                m_paintStrength = 0.85f
            };
            g.SetActive(true);
            // El empedrado del centro.
            var piedra = new GameObject("MT_PiedraCampamento");
            piedra.SetActive(false);
            piedra.transform.position = centro;
            piedra.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings
            {
                m_paintCleared = true,
                m_paintType = TerrainModifier.PaintType.Paved,
                m_paintRadius = 3.8f,
                m_paintStrength = 0.75f,
            };
            piedra.SetActive(true);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[PRIRONOR.Gremio] No se pudo alisar el terreno del campamento: " + e.Message);
        }
    }
}
