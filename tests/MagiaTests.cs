/*
 * Checks in one test that the Magia plugin is fully loaded. BepInEx must have loaded it, and every
 * type in its assembly that carries HarmonyPatch must own at least one applied patch. Its item,
 * status effect, spells and console command must be registered. It then runs mt_magic and checks
 * the report for a character with no casts and no known spells.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PRIRONOR.Magia;
using Xunit;

namespace MT.Tests
{
    [Collection("Mundo")]
    public class MagiaTests
    {
        private readonly Mundo _mundo;
        public MagiaTests(Mundo mundo) { _mundo = mundo; }

        [Fact]
        public void MagiaCargaEntera_YMtMagicInformaDeEscuelasYHechizos()
        {
            // Loaded, with every one of its patch classes applied.
            Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MTMagiaPlugin.Guid));
            // Collects the declaring class of every applied prefix, postfix, transpiler and
            // finalizer whose Harmony owner id is the plugin's Guid.
            var aplicados = new HashSet<System.Type>();
            foreach (var metodo in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(metodo);
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (p.owner == MTMagiaPlugin.Guid) aplicados.Add(p.PatchMethod.DeclaringType);
            }
            var parches = typeof(MTMagiaPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            Assert.NotEmpty(parches);
            // Asserting on the list of names makes a failure print which patch classes were never
            // applied.
            Assert.Empty(parches.Where(t => !aplicados.Contains(t)).Select(t => t.FullName));

            // Its items, status effects, spells (in Core's catalogue) and commands are in the game.
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("MT_VaritaAprendiz"));
            Assert.Contains(ObjectDB.instance.m_StatusEffects, se => se.name == MagicEffects.Recitando);
            // Exact count: adding or removing a spell means changing this number.
            Assert.Equal(92, SpellBook.All.Count);
            Assert.All(SpellBook.All, s => Assert.Contains(s, PRIRONOR.Core.Habilidades.Catalogo.Todas));
            Assert.True(Terminal.commands.ContainsKey("mt_magic"));

            string salida = _mundo.Ejecutar("mt_magic");
            Assert.Contains("Affinity: ", salida);
            Assert.Contains("Schools:", salida);
            Assert.Contains("Fire             Beginner  (0/80 casts from Beginner to Intermediate)", salida);
            Assert.Contains("Gravity", salida);
            Assert.Contains("Known spells (0): ", salida);
            // No raw "magia_" keys may leak into the report text.
            Assert.DoesNotContain("magia_", salida);
        }
    }
}
