/*
 * Component holding a hired companion's sheet; De fetches it or adds it, and CargoDe returns Cargo
 * or null when the character or the component is missing.
 */
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // La ficha del compañero contratado: rol, rango, nombre, cargo y experiencia.
    public class FichaNpc : MonoBehaviour
    {
        public static string CargoDe(Character c)
        {
            var f = c != null ? c.GetComponent<FichaNpc>() : null;
            return f != null ? f.Cargo : null;
        }

        public int Rol = -1;
        public string Rango, Nombre, Cargo;
        public int ExperienciaActual, ExperienciaObjetivo;

        public static FichaNpc De(GameObject go) =>
            go.GetComponent<FichaNpc>() ?? go.AddComponent<FichaNpc>();
    }
}
