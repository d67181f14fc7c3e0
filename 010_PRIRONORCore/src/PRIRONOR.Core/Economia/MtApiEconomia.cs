/*
 * Shared economy vocabulary: item categories, a day-length constant, bank and shop interfaces, a
 * buying interface for NPCs and a prefab name constant.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Economia
{
    public enum Categoria
    {
        Material, Comida, Pocion, Arma, Armadura, Municion, Trofeo, Valioso, Herramienta, Otro,
        /// <summary>
        /// The explicit -1 keeps Ninguna outside the 0 to 9 range that the other categories take by
        /// default.
        /// </summary>
        Ninguna = -1
    }

    public static class DiaJuego
    {
        public const float Segundos = 1800f;
    }

    public interface IBanco
    {
        int Saldo(Player p);
        bool Ingresar(Player p, int oro, string motivo);
        bool Retirar(Player p, int oro);
    }

    public interface ITienda
    {
        bool Abrir(Player jugador);
    }

    public interface ITiendaNpc
    {
        int ComprarParaNpc(string id, int cantidad, int oroDisponible);
        int UltimaCompraNpc { get; }
        void ExistenciasNpc(List<string> ids);
        int PrecioNpc(string id);
    }

    public static class PrefabsEconomia
    {
        public const string Banco = "MT_Banco";
    }
}
