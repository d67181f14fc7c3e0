/*
 * Travel circle vocabulary: ownership kinds, a world circle contract, a toll contract and three
 * prefab name constants.
 */
using UnityEngine;

namespace PRIRONOR.Core.Viaje
{
    public enum DuenoCirculo { Construido, Libre, Gremio }

    public interface ICirculoMundo
    {
        Vector3 Posicion { get; }
        DuenoCirculo Dueno { get; }
        long Vendedor { get; }
        bool DelMundo { get; }

        bool ActivadoPor(Player p);
        bool Vender(Player vendedor);
        bool Liberar(long vendedor);
    }

    public interface IPeajeCirculos
    {
        /// <summary>
        /// Takes a DuenoCirculo and a long seller, matching a circle's Dueno and Vendedor
        /// properties so they can be passed straight through.
        /// </summary>
        int Tarifa(Player p, Vector3 origen, Vector3 destino, DuenoCirculo dueno, long vendedor);
        bool Cobrar(Player p, int oro, Vector3 destino);
    }

    public static class PrefabsCirculo
    {
        public const string Circulo = "MT_PortalGremio";
        public const string Antiguo = "MT_CirculoAntiguo";
        public const string Pergamino = "MT_PergaminoGremio";
    }
}
