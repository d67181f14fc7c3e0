/*
 * Declares the situation kinds, a contract that turns a character and prefab name into a profile
 * string, and a plain record of four tuning values per situation.
 */
namespace PRIRONOR.Dialogos
{
    public enum Situacion
    {
        Seguir, Esperar, LiderMuerto, AliadoMuerto, Huir, Curo, Ayuda, LiderHerido, Bebo,
        Jefe, Reencuentro, Muchos, Combate, Baja, BajaLider, FinHerido, FinCombate, Bioma, Noche,
        Lluvia, Cansado, Cargado, Nadando, Hoguera, Respuesta, Broma, Anecdota, Saludo, HeridoAjeno,
        Ambiente, FinDuro, VuelveLider, Nieve, Confianza, Recuerdo, JefeVencido, Construir, Dormir,
        Mazmorra, EquipoNuevo, Lanzo, Barco, Orsted, Ronda
    }

    public interface IReconocedorPerfil
    {
        string Reconocer(Character c, string prefab);
    }

    /// <summary>
    /// A mutable struct: assigning it copies all four fields, so edits to a copy don't change the
    /// original.
    /// </summary>
    public struct DefSituacion
    {
        public int Prioridad;
        public float Enfriamiento;
        public float Probabilidad;
        public bool Ambiente;
    }
}
