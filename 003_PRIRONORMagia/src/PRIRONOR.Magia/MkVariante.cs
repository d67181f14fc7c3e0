using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Una variante de la armadura Mk: lo que distingue a cada una.
    public sealed class VarianteMk
    {
        public string Prefab, Archivo;
        public int RangoTierra;                 // rango de tierra que hace falta para encenderla
        public bool Diaria;                     // sólo se enciende una vez al día
        public float Fuerza, Mana;              // cuánto escalan los valores del Mk-I y el gasto de maná

        // Claves de traducción de los mensajes.
        public string ClaveRango, ClaveSinMana, ClaveRota, ClaveEncendida;

        // Nombre de una pieza en el modelo: la del Mk-I va sin prefijo.
        public string Pieza(string pieza) => this == Mk1 ? pieza : Archivo + ":" + pieza;
        public float Mult(float valorMk1) => 1f + (valorMk1 - 1f) * Fuerza;

        // ── Los números de la variante.
        public float Escala = 1f;               // tamaño sobre el del jugador
        public float ReduccionFisica = -1f;     // -1 → la de por defecto
        public float ReduccionMagica = -1f;     // -1 → la de por defecto
        public float VidaPorPieza = -1f;        // -1 → la del Mk-I
        public float Carrera = -1f, Trote = -1f, Salto = -1f, Nado = -1f;   // -1 → la del Mk-I
        public float DanoPorPieza = -1f;        // -1 → la del Mk-I
        public float VelAtaque = 1f;            // velocidad de ataque

        public static readonly VarianteMk Mk1 = new VarianteMk
        {
            Prefab = "MT_ArmaduraMk1", Archivo = "mk1", RangoTierra = 3, Diaria = false, Fuerza = 1f, Mana = 1f,
            ClaveRango = "magia_need_earth_saint_rank_move", ClaveSinMana = "magia_mk_i_runs_out_mana",
            ClaveRota = "magia_mk_i_broken_repair_forge", ClaveEncendida = "magia_mk_i_magic_armor_activated",
        };

        public static readonly VarianteMk Mk2 = new VarianteMk
        {
            Prefab = "MT_ArmaduraMk2", Archivo = "mk2", RangoTierra = 3, Diaria = false, Fuerza = 1f, Mana = 0.75f,
            Escala = 1.15f, ReduccionFisica = 0.4f, ReduccionMagica = -1f, VidaPorPieza = 33.333332f,
            Carrera = -1f, Trote = -1f, Salto = -1f, Nado = -1f, DanoPorPieza = -1f, VelAtaque = 1f,
            ClaveRango = "magia_mk2_need_rank", ClaveSinMana = "magia_mk2_runs_out_mana",
            ClaveRota = "magia_mk2_broken", ClaveEncendida = "magia_mk2_activated",
        };
    }
}
