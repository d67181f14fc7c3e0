using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Mundo;

/// <summary>
/// Las reglas del campamento del Gremio, sin motor: en qué celdas hay campamento, en qué
/// zona de la celda cae y qué piezas lleva. La escena y el colocador las cumplen.
/// </summary>
public static class CampamentoRules
{
    public const string NombrePlano = "campamento_gremio";

    public const int ZonasPorCelda = 8;
    public const int UnaDeCada = 3;
    // Uno de cada cuatro campamentos lleva el círculo.
    public const int CirculoUnaDeCada = 4;

    // El puesto de los pergaminos del Gremio.
    public const string PrefabPuestoPergaminos = "MT_PuestoPergaminos";

    // Salida de dado en la celda del campamento.
    private const int SalCelda = 1;
    private const int SalZona = 2;
    private const int SalCirculo = 3;

    private const int Margen = 1;

    /// <summary>El plano por defecto: la hoguera y el corro de puestos.</summary>
    public static List<PiezaPlano> Defecto()
    {
        var piezas = new List<PiezaPlano> { PlanoRules.EnCorro("fire_pit", 324f, 4.2f, false) };
        foreach (Puesto p in Corro)
            piezas.Add(PlanoRules.EnCorro(p.Prefab, p.Angulo, p.Distancia, p.MiraAlCentro));
        return piezas;
    }

    // --- El corro del campamento ---
    private readonly struct Puesto
    {
        public readonly string Prefab;
        public readonly float Angulo; // grados
        public readonly float Distancia;
        public readonly bool MiraAlCentro;
        public Puesto(string p, float a, float d, bool c) { Prefab = p; Angulo = a; Distancia = d; MiraAlCentro = c; }
    }

    private static readonly Puesto[] Corro =
    {
        new Puesto("MT_TablonGremio",       0f,   9f,  true),
        new Puesto("MT_PuestoMercadoGremio", 51f,  9f,  true),
        new Puesto("MT_EstandarteCampamento",102f, 9f,  true),
        new Puesto("MT_PortalGremio",      153f,    9f,  true),
        new Puesto(PrefabPuestoPergaminos,255f,   9f,  true),
        new Puesto("MT_Banco",             306f,  9f,  true),
        new Puesto("MT_BuzonGremio",       340f,  8.5f, true),
        new Puesto("piece_bench01",        36f,   4.5f, true),
        new Puesto("piece_bench01",        180f,  4.5f, true),
        new Puesto("MT_Gremio_barril",   225f,  5.5f,  true),
        new Puesto("piece_groundtorch_wood",  36f,   12.5f, false),
        new Puesto("piece_groundtorch_wood",  108f, 12.5f, false),
        new Puesto("piece_groundtorch_wood",  180f, 12.5f, false),
        new Puesto("piece_groundtorch_wood",  252f, 12.5f, false),
        new Puesto("piece_groundtorch_wood",  324f, 12.5f, false),
        new Puesto("MT_TiendaArmasGremio", 72f,  16f,  true),
        // Las carpas de campamento, en el borde del corro.
        new Puesto("MT_Gremio_carpa",  144f, 16.5f, true),
        new Puesto("MT_Gremio_carpa",  288f, 16.5f, true),
    };

    /// <summary>El sitio del escudo: en el centro si está libre; si no, en un sitio
    /// libre del plano.</summary>
    public static void SitioEscudo(List<PiezaPlano> piezas, out float x, out float z)
    {
        bool hueco = true;
        for (int i = 0; piezas != null && i < piezas.Count; i++)
            if (piezas[i].Px * piezas[i].Px + piezas[i].Pz * piezas[i].Pz < 16f) { hueco = false; break; }
        if (hueco) { x = 0f; z = 0f; return; }
        PlanoRules.SitioLibre(piezas, out x, out z);
    }

    // Los campamentos con círculo: uno de cada cuatro, nunca en la celda 0,0.
    public static bool ConCirculo(long mundo, int cx, int cy)
        => (cx != 0 || cy != 0) && CeldasRules.Toca(mundo, cx, cy, SalCirculo, CirculoUnaDeCada);

    /// <summary>La celda a la que pertenece una zona.</summary>
    public static int Celda(int zona) => CeldasRules.Celda(zona, ZonasPorCelda);

    // La celda 0,0 lleva campamento siempre; las demás, una de cada tres.
    public static bool TieneCampamento(long mundo, int cx, int cy)
        => (cx == 0 && cy == 0) || CeldasRules.Toca(mundo, cx, cy, SalCelda, UnaDeCada);

    /// <summary>La zona elegida dentro de la celda.</summary>
    public static void ZonaElegida(long mundo, int cx, int cy, out int zx, out int zy)
    {
        CeldasRules.Zona(mundo, cx, cy, SalZona, ZonasPorCelda, Margen, out zx, out zy);
        // En la celda 0,0 la zona cae cerca del centro.
        if (cx == 0 && cy == 0)
        {
            ulong f = CeldasRules.Mezcla(mundo, cx, cy, SalZona);
            zx = 2 + (int)(f % 2);
            zy = 2 + (int)((f >> 8) % 2);
        }
    }

    public static string ClaveCelda(int cx, int cy) => "mt_gremio_c_" + cx + "_" + cy;

    public static bool Llano(float centro, float[] alrededor, float maxDesnivel)
        => CeldasRules.Llano(centro, alrededor, maxDesnivel);
}
