/*
 * Fires three 12 m cuts fanned at -30°, 0° and +30° around the level direction to the target, each
 * on its own delay. It is chosen only in phase 3 within 12 m.
 */
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>«la espada del Dios Dragón»: la gran técnica: tres cortes de abanico.</summary>
    public class EspadaDiosDragon : IAtaquePotencia
    {
        public string Nombre => "Espada del Dios Dragón";
        public float Espera => 12f;
        public float Recitado => 1.0f;
        public float Puntuar(SituacionCombate s) => (s.Fase == 3 && s.Distancia <= 12f) ? 5f : 0f;
        public void Ejecutar(PotenciaBrain cerebro, SituacionCombate s)
        {
            Character yo = cerebro.Personaje;
            Vector3 dir = s.Objetivo.transform.position - yo.transform.position;
            // Removing height keeps the cuts level when the target stands above or below.
            dir.y = 0f; dir.Normalize();
            for (int k = -1; k <= 1; k++)
            {
                Vector3 d = Quaternion.Euler(0f, k * 30f, 0f) * dir; // -30 / 0 / +30 grados
                // d, desde and hasta are declared inside the loop body, so each delayed cut keeps
                // its own copy. The start is where the caster stood at cast time.
                Vector3 desde = GolpesPotencia.Suelo(yo.transform.position);
                Vector3 hasta = GolpesPotencia.Suelo(desde + d * 12f);
                // The cuts land in turn: k=-1 at 0.9 s, k=0 at 1.25 s, k=1 at 1.6 s.
                float lado = 0.9f + (k + 1) * 0.35f;
                if (PoderesNpc.Tecnicas == null) OrstedVfx.Linea(desde, hasta, 2f, lado);
                cerebro.Despues(lado, () =>
                {
                    GolpesPotencia.Blandir(yo, s.Objetivo);
                    if (PoderesNpc.TajoDir(yo, d, MTPotenciasPlugin.OrstedDamageMult.Value, TajoNpc.LunaCreciente)) return;
                    // Sin la técnica: un trazo de tajos a lo largo de la cuerda — margen ancho, para no exigir una recta perfecta.
                    for (int i = 1; i <= 5; i++)
                        GolpesPotencia.Area(yo, Vector3.Lerp(desde, hasta, i / 5f) + Vector3.up, 1.3f, 0f, 90f, 0f, 70f, 2f);
                    // Reached only when TajoDir returns false.
                    OrstedVfx.Bala(desde + Vector3.up, hasta + Vector3.up, 50f);
                });
            }
        }
    }
}
