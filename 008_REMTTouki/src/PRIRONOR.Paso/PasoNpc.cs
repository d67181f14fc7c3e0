/*
 * Leaves dust at desde and, when afterimages are on, a silhouette trail from desde to hasta for a
 * living character.
 */
using UnityEngine;

namespace PRIRONOR.Paso
{
    public static class PasoNpc
    {
        public static void Rastro(Character c, Vector3 desde, Vector3 hasta)
        {
            if (c == null || c.IsDead()) return;
            PolvoPaso.Soltar(desde);

            if (MTPasoPlugin.Afterimages.Value)
                Afterimage.SpawnTrail(c, desde, hasta, MTPasoPlugin.AfterimageColor.Value);
        }
    }
}
