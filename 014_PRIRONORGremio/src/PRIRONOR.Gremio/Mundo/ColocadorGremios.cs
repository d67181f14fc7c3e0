using UnityEngine;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Mundo;

/// <summary>
/// Construye el campamento del Gremio en el sitio válido de cada celda que lo lleva:
/// alisa el terreno y coloca el plano, con el círculo o sin él.
/// </summary>
public class ColocadorGremios : ColocadorPorCeldas
{
    protected override int Celda(int zona) => CampamentoRules.Celda(zona);
    protected override string Clave(int cx, int cy) => CampamentoRules.ClaveCelda(cx, cy);
    protected override bool Tiene(long mundo, int cx, int cy) => CampamentoRules.TieneCampamento(mundo, cx, cy);
    protected override UnityEngine.Vector3[] Sitios(long mundo, int cx, int cy) => SitiosCampamento.Validos(mundo, cx, cy);

    protected override void Construir(long mundo, int cx, int cy, Vector3 sitio)
    {
        GremiosEnMundo.AlisarTerreno(sitio);

        var piezas = GremiosEnMundo.Plano(CampamentoRules.ConCirculo(mundo, cx, cy));

        // El giro del plano sale del mundo y de la celda.
        int n = Planos.Colocar(piezas, sitio, ((mundo ^ SitiosCelda.Celda(cx, cy)) & 65535) % 360.0f,
            true, out int clavado);
        Debug.Log("[PRIRONOR.Gremio] Campamento del Gremio en " + sitio.ToString("0") + " (celda " + cx + "," + cy + ", " + n + " piezas).");
    }
}
