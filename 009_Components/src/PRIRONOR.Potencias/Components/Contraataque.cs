/*
 * Drops a strike on the ground under the target. It fixes the ground point at cast time, then
 * swings and deals area damage there 0.45 s later, so a target that moves out of the 2.2 m radius
 * in that window is not hit.
 */
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// «Contraataque»: marca un círculo bajo el objetivo y, al poco, lo golpea en área.
    /// </summary>
    public class Contraataque : IAtaquePotencia
    {
        public string Nombre => "Contraataque";
        public float Espera => 3f;
        public float Recitado => 0f;
        public float Puntuar(SituacionCombate s) => 0f; // reactivo, no ofensivo
        public void Ejecutar(PotenciaBrain cerebro, SituacionCombate s)
        {
            Vector3 centro = GolpesPotencia.Suelo(s.Objetivo.transform.position);
            // The fallback circle uses the same radius and the same 0.45 s as the delayed hit.
            if (PoderesNpc.Tecnicas == null) OrstedVfx.Circulo(centro, 2.2f, 0.45f);
            cerebro.Despues(0.45f, () =>
            {
                GolpesPotencia.Blandir(cerebro.Personaje, s.Objetivo);
                GolpesPotencia.Area(cerebro.Personaje, centro, 2.2f, 40f, 40f, 0f, 80f, 3f);
                PoderesNpc.Area(cerebro.Personaje, centro + Vector3.up * 0.4f, 2.2f, FormaAreaNpc.Danza);
            });
        }
    }
}
