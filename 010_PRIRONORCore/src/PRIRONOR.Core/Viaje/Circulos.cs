/*
 * Plugins register a toll object and two lookup functions in static state, and callers query place
 * names and nearby circles through wrappers that return null when nothing is registered.
 */
using UnityEngine;

namespace PRIRONOR.Core.Viaje
{
    // Puerta de Core a los plugins de viaje: cada uno registra aquí lo que ofrece.
    public static class Circulos
    {
        public static IPeajeCirculos Peaje { get; private set; }
        /// <summary>
        /// A later registration replaces the earlier one.
        /// </summary>
        public static void RegistrarPeaje(IPeajeCirculos peaje) => Peaje = peaje;

        private static System.Func<Vector3, string> _nombreLugar;
        private static System.Func<Vector3, float, ICirculoMundo> _cercano;

        public static void RegistrarNombreLugar(System.Func<Vector3, string> nombre) => _nombreLugar = nombre;
        public static void RegistrarBuscador(System.Func<Vector3, float, ICirculoMundo> cercano) => _cercano = cercano;

        public static string NombreLugar(Vector3 posicion) => Seguro("Circulos.NombreLugar", () => _nombreLugar?.Invoke(posicion));
        /// <summary>
        /// The radius is passed through unchanged to the registered finder.
        /// </summary>
        public static ICirculoMundo Cercano(Vector3 posicion, float radio) => Seguro("Circulos.Cercano", () => _cercano?.Invoke(posicion, radio));
        private static T Seguro<T>(string donde, System.Func<T> llamada) where T : class
        {
            // A throwing lookup is reported to AvisoUnaVez.Log with its caller tag and yields
            // null, the same result as an unregistered one.
            try { return llamada(); } catch (System.Exception ex) { AvisoUnaVez.Log(donde, ex); return null; }
        }
    }
}
