using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

// Al entrar al mundo: precarga el arte del HUD y los iconos de hechizos; y, una vez por mundo, limpia los efectos
// (fx_/vfx_) que se quedaron guardados en el mundo. Se espera unos segundos para que todo lo de alrededor se haya
// instanciado antes de barrer. Solo se borran los objetos de los que somos dueños.
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class LimpiarEfectosPatch
{
    private static string _mundoLimpiado; // el barrido es por mundo
    // precarga de los iconos de hechizo, uno por fotograma
    private static IEnumerator PrecargarIconos()
    {
        // The ids are copied first so that the per-frame loop does not iterate SpellBook.All
        // across yields.
        var ids = new System.Collections.Generic.List<string>();
        foreach (var s in SpellBook.All) ids.Add(s.Id);
        foreach (var id in ids)
        {
            MTMagiaPlugin.Icon("hechizo_" + id);
            yield return null;
        }
    }

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        var sw = Stopwatch.StartNew();
        _ = HudCueroArte.Fondo; // decode temprano: al primer cast/grimorio ya estará hecho
        MTMagiaPlugin.Log.LogInfo($"HUD de magia precargado en {sw.ElapsedMilliseconds} ms");
        __instance.StartCoroutine(PrecargarIconos());
        // Without ZNet the world is "". That still differs from the starting null, so a first
        // sweep still runs.
        string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
        if (world == _mundoLimpiado) return;
        _mundoLimpiado = world;
        // The 5 s wait lets nearby objects instantiate before the sweep.
        SpellRunner.After(5f, () =>
        {
            int n = 0;
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Only the owner may destroy a networked object. Objects owned by other clients
                // are left for them.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                var gox = nv.gameObject.name;
                if (!gox.StartsWith("fx_") && !gox.StartsWith("vfx_")) continue;
                // Anything carrying TimedDestruction removes itself, so it is skipped here.
                if (nv.GetComponent<TimedDestruction>() != null) continue; // efectos en curso
                ZNetScene.instance?.Destroy(nv.gameObject);
                n++;
            }
            if (n > 0) MTMagiaPlugin.Log.LogInfo($"Limpieza: {n} efectos que se habían quedado guardados en el mundo");
        });
    }
}
