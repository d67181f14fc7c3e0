/*
 * Attaches a conduct archetype to an NPC and uses it to decide which emotes that NPC will react
 * to.
 */
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>Etica/conducta de un NPC.</summary>
    public class PersonalidadNpc : MonoBehaviour
    {
        public ArquetipoConducta Arquetipo;

        public bool EsSolemne => Arquetipo == ArquetipoConducta.Solemne;
        /// <summary>
        /// Solemne also counts as martial here, yet PermiteGesto handles the two archetypes
        /// differently.
        /// </summary>
        public bool EsMarcial => Arquetipo == ArquetipoConducta.Marcial || Arquetipo == ArquetipoConducta.Solemne;

        public static ArquetipoConducta De(Character c)
        {
            var p = c != null ? c.GetComponent<PersonalidadNpc>() : null;
            // A null character, or one without this component, falls back to Aventurero, so
            // PermiteGesto applies the default list.
            return p == null ? ArquetipoConducta.Aventurero : p.Arquetipo;
        }

        /// <summary>Gestos que este NPC sabe interpretar por conducta. El marcial ignora la danza; el solemne solo saluda.</summary>
        public static bool PermiteGesto(Character c, string gesto)
        {
            if (string.IsNullOrEmpty(gesto)) return false;
            switch (De(c))
            {
                case ArquetipoConducta.Marcial:
                    return gesto != "laugh" && gesto != "despair" && gesto != "dance" && gesto != "headbang" &&
                           gesto != "flex" && gesto != "relax" && gesto != "rest";
                case ArquetipoConducta.Solemne:
                    // Solemne uses an allow-list of four gestures, while the other two archetypes
                    // use deny-lists.
                    return gesto == "challenge" || gesto == "point" || gesto == "bow" || gesto == "kneel";
                default:                                            // Aventurero: todos salvo los teatrales.
                    return gesto != "dance" && gesto != "headbang";
            }
        }
    }
}
