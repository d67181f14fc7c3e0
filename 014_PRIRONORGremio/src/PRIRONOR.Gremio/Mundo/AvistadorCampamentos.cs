using UnityEngine;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Mundo;

/// <summary>
/// Marca en el mapa los campamentos cercanos al jugador, cada pocos segundos, y olvida
/// las marcas que no caen en un sitio válido.
/// </summary>
public class AvistadorCampamentos : MonoBehaviour
{
    private const float Cada = 3f;
    private const float Distancia = 700f;
    private float _siguiente;

    private void Update()
    {
        if (Time.time < _siguiente) return;
        _siguiente = Time.time + Cada;

        Player jugador = Player.m_localPlayer;
        if (jugador == null || ZNet.instance == null || WorldGenerator.instance == null)
            return;

        long mundo = ZNet.instance.GetWorldUID();
        Vector3 esta = jugador.transform.position;
        int jx = CampamentoRules.Celda(Mathf.FloorToInt((esta.x + 32f) / 64f));
        int jy = CampamentoRules.Celda(Mathf.FloorToInt((esta.z + 32f) / 64f));

        // La celda del jugador y las de alrededor.
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                int cx = jx + dx, cy = jy + dy;
                if (!CampamentoRules.TieneCampamento(mundo, cx, cy)) continue;

                CampamentoRules.ZonaElegida(mundo, cx, cy, out int zx, out int zy);
                Vector3 centro = new Vector3(zx * 64f, 0f, zy * 64f);
                if (Vector2.Distance(new Vector2(centro.x, centro.z), new Vector2(esta.x, esta.z)) > Distancia)
                    continue;

                // Si el sitio no está en el centro de la zona, la marca del centro se olvida.
                Vector3[] sitios = SitiosCampamento.Validos(mundo, cx, cy);
                bool niebleDelCentro = sitios.Length > 0
                    && Vector2.Distance(new Vector2(sitios[0].x - centro.x, sitios[0].z - centro.z), Vector2.zero) < 4f;
                if (!niebleDelCentro)
                    MarcasLugares.Olvidar("gremio_campamento", centro, 4f);

                // El sitio: se olvida si cae en el agua; si no, se avista.
                if (sitios.Length > 0)
                {
                    float aguaQ = ZoneSystem.instance.m_waterLevel;
                    if (sitios[0].y < aguaQ + 1.5f || WorldGenerator.instance.GetBiome(sitios[0].x, sitios[0].z, 0.02f) == Heightmap.Biome.Ocean)
                        MarcasLugares.Olvidar("gremio_campamento", sitios[0], 20f);
                    else if (WorldGenerator.instance.GetBiome(sitios[0]) != Heightmap.Biome.DeepNorth)
                        MarcasLugares.Avistar("gremio_campamento", sitios[0]);
                }
            }
    }
}
