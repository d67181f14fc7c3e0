/*
 * Declares the five-value Especialidad enum and the BajaGremio struct, holding a prefab name,
 * level, two flags and a Vector3.
 */
namespace PRIRONOR.Core.Especialidades
{
    public enum Especialidad { Espada, Magia, Soporte, Tanque, Explorador }

    public struct BajaGremio
    {
        public string Prefab;
        public int Nivel;
        public bool Jefe;
        public bool PorCompanero;
        public UnityEngine.Vector3 Sitio;
    }
}
