/*
 * Checks that the sword plugin is present in the BepInEx chainloader, and that every class in its
 * assembly marked with a HarmonyPatch attribute contributed at least one applied patch method. It
 * then checks that the plugin's status effects, item prefabs, skill-bar kits and journal pages are
 * registered, and that the mt_styles console command reports the starting ranks. The test shares
 * the world fixture through the "Mundo" collection.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Diario;
using Xunit;

namespace MT.Tests
{
    [Collection("Mundo")]
    public class EspadaTests
    {
        private readonly Mundo _mundo;
        public EspadaTests(Mundo mundo) { _mundo = mundo; }

        // MT Espada loads with everything it registers, and mt_styles reports the three styles of the spawned player.
        [Fact]
        public void EspadaCargaYMtStylesInformaDeLosTresEstilos()
        {
            // The key is the plugin's GUID as registered with BepInEx.
            Assert.True(Chainloader.PluginInfos.ContainsKey("mushokutensei.espada"));

            // Every patch class of the plugin took.
            var asm = typeof(PRIRONOR.Espada.MTEspadaPlugin).Assembly;
            // Collects the declaring type of every prefix, postfix, transpiler and finalizer on
            // every method patched in the process, whatever Harmony instance applied it.
            var parcheadas = new HashSet<System.Type>(Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Select(p => p.PatchMethod.DeclaringType));
            // A class counts as unapplied only if it carries the HarmonyPatch attribute itself
            // (inherit false) and none of its methods shows up in the set; names are collected so
            // a failure lists them.
            var sinAplicar = asm.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0 && !parcheadas.Contains(t))
                .Select(t => t.Name).ToList();
            Assert.Empty(sinAplicar);

            // Status effects, legendary weapons, skill-bar kits and journal pages.
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("MT_Estilos".GetStableHashCode()));
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("MT_PosturaViento".GetStableHashCode()));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("MT_EspadaFalcata"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("MT_EspadaDiosDragon"));
            Assert.NotNull(BarraArtes.PorId("tecnicas"));
            Assert.NotNull(BarraArtes.PorId("arco"));
            Assert.Contains(Paginas.Todas, pg => pg.Id == "espada");
            Assert.Contains(Paginas.Todas, pg => pg.Id == "tecnicas");

            string salida = _mundo.Ejecutar("mt_styles");
            Assert.Contains("Sword God style: rank Beginner", salida);
            Assert.Contains("Water God style: rank Beginner", salida);
            Assert.Contains("North God style: rank Beginner", salida);
            Assert.Contains("First hits with a sword: 0 / 30 for Intermediate", salida);
            Assert.Contains("Secret arts (0/0): none", salida);
        }
    }
}
