using System;
using UnityEngine;
using PRIRONOR.Core;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Vestido mínimo al primer arranque: modelo, pelo, barba y colores al azar,
    /// con la semilla del NPC. Sólo una vez; queda marcado en su ZDO.
    /// </summary>
    public class AparienciaNpc : MonoBehaviour
    {
        // Pelos y barbas entre los que se elige.
        private static readonly string[] Pelos = { "Hair1", "Hair2", "Hair3", "Hair4", "Hair5", "Hair6", "Hair7", "Hair8", "Hair9", "Hair10", "Hair11", "Hair12", "Hair13", "Hair14" };
        private static readonly string[] Barbas = { "BeardNone", "Beard1", "Beard2", "Beard3", "Beard4", "Beard5", "Beard6", "Beard7", "Beard8", "Beard9", "Beard10" };

        /// <summary>Probabilidad del cuerpo femenino cuando no hay modelo fijo.</summary>
        [Range(0f, 1f)]
        public float ProbMujer = 0.4f;

        /// <summary>
        /// Aspecto fijo (1, mujer; 0, hombre); -1, al azar por semilla.
        /// </summary>
        public int Modelo = -1;
        private const string ZdoHecha = "mt_apariencia";

        private void Start()
        {
            ZNetView nv = GetComponent<ZNetView>();
            VisEquipment visual = GetComponent<VisEquipment>();
            // Only the owner of a valid ZDO dresses the NPC and sets the mark.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || visual == null)
                return;
            ZDO zdo = nv.GetZDO();
            if (zdo.GetBool(ZdoHecha, false))
                return;

            // The same seed gives the same draws in the same order, so adding, removing or
            // reordering a draw changes the look of every NPC.
            System.Random rng = new System.Random(SemillaNpc.De(zdo));
            int modelo = Modelo >= 0 ? Modelo : (rng.NextDouble() < ProbMujer ? 1 : 0);
            visual.SetModel(modelo);
            visual.SetHairItem(Pelos[rng.Next(Pelos.Length)].GetStableHashCode());
            // The female model always gets BeardNone and skips the beard draw, so the colour draws
            // after it differ by model.
            visual.SetBeardItem((modelo == 1 ? "BeardNone" : Barbas[rng.Next(Barbas.Length)]).GetStableHashCode());

            // La piel, de un tono al azar.
            float piel = 0.25f + (float)rng.NextDouble() * 0.75f;
            visual.SetSkinColor(new Vector3(piel, piel * 0.92f, piel * 0.85f));

            // El pelo, según PeloRules y la configuración del pelo de fantasía.
            PeloRules.Elegir(rng.NextDouble(), rng.NextDouble(), rng.NextDouble(), CoreConfig.PeloFantasia.Value, out float rojo, out float verde, out float azul);
            visual.SetHairColor(new Vector3(rojo, verde, azul));
            // The mark is written last, so an early return leaves the NPC to be dressed on a later
            // Start.
            zdo.Set(ZdoHecha, true);
        }
    }
}
