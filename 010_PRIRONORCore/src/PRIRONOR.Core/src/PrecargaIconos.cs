using System.Collections;
using HarmonyLib;
using Habilidades = PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Diario;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Precarga de los iconos de las marcas del diario y de las habilidades del catálogo
    ///    al aparecer el jugador local, antes de que el diario se abra. Repartido en varios
    ///    fotogramas para no clavar el del arranque.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class PrecargaIconos
    {
        static bool _hecha;
        // Marcas del diario (Arte.Icono).
        static readonly string[] Marcas = { "modo_instante", "modo_mantener", "modo_clic",
            "modo_postura", "modo_flecha", "modo_golpe", "modo_toki", "modo_toki_mana" };

        static void Postfix(Player __instance)
        {
            if (_hecha || __instance == null || __instance != Player.m_localPlayer) return;
            _hecha = true;
            __instance.StartCoroutine(Cargar());
        }

        static IEnumerator Cargar()
        {
            for (int i = 0; i < Marcas.Length; i++) Arte.Icono(Marcas[i]);
            yield return null;
            var todas = Habilidades.Catalogo.Todas;
            for (int i = 0; i < todas.Count; i++)
            {
                try { var h = todas[i]; if (h != null) _ = h.Icono; }
                catch (System.Exception e) { AvisoUnaVez.Log("PrecargaIconos", e); }
                if (i % 4 == 3) yield return null;
            }
        }
    }
}
