/*
 * Tests the dialogue features in two ways. Live tests spawn companion NPCs, open the conversation
 * wheel by interacting, click its options and check the chat and centre messages that come back.
 * Plain tests call DialogosRules.Elegir with a fixed clock and scripted random rolls,
 * DialogosRules.Confianza, DiccionarioFrases.Construir and BolsaFrases directly. Companero builds
 * each NPC and makes it follow the player, and Quitar, called in finally, closes the wheel,
 * dismisses and destroys the NPCs and frees their party slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Npc;
using PRIRONOR.Dialogos;
using PRIRONOR.Dialogos.Rueda;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    [Collection("Mundo")]
    public class DialogosTests
    {
        private readonly Mundo _mundo;
        public DialogosTests(Mundo mundo) { _mundo = mundo; }

        // A companion as the parts that hire them make one (MT Potencias' Kalman, MT Gremio's adventurers):
        // a humanoid with CompaneroNpc on the players' side, following the local player.
        private Character Companero(float distancia)
        {
            // Invariant culture keeps the decimal point, so 1.5 is sent as "1.5".
            Character npc = _mundo.Poner<Character>("/spawn Dverger " + distancia.ToString(System.Globalization.CultureInfo.InvariantCulture));
            npc.m_faction = Character.Faction.Players;
            CompaneroNpc comp = npc.gameObject.AddComponent<CompaneroNpc>();
            // The director may have seen the plain Dverger in the frames after the spawn and set it aside as mute: it looks again.
            ((System.Collections.Generic.HashSet<Character>)typeof(PRIRONOR.Dialogos.DirectorDialogos)
                .GetField("Mudos", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Remove(npc);
            // Two frames after clearing the NPC from the private Mudos set let the director look
            // at it again.
            _mundo.Ejecutar("/frames 2");
            // The test stops here if the NPC cannot be made to follow the local player.
            Assert.True(comp.Seguir(Player.m_localPlayer, out _));
            return npc;
        }

        private void Quitar(params Character[] npcs)
        {
            // The wheel is closed first, so it is not left open on an NPC about to be destroyed.
            if (RuedaConversacion.Abierta) RuedaConversacion.Cerrar();
            foreach (Character c in npcs)
            {
                // Each entry is checked for null, so already-destroyed NPCs are skipped instead of
                // throwing.
                CompaneroNpc comp = c != null ? c.GetComponent<CompaneroNpc>() : null;
                if (comp != null) comp.Despedir();
                if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            }
            // Two frames let the destruction take place before party slots held by missing
            // companions are freed.
            _mundo.Ejecutar("/frames 2");
            // A companion that died keeps no party slot.
            Companeros.LiberarAusentes(Player.m_localPlayer);
        }

        // DLG-01
        [Fact]
        public void MtDialogosInformaDePerfilesFrasesYClavesApartadas()
        {
            string salida = _mundo.Ejecutar("mt_dialogos");
            DiccionarioFrases dic = PerfilesDialogo.Diccionario;
            Assert.True(dic.Total > 0);
            // The summary must report four profiles, the dictionary's full line count and no keys
            // set aside.
            Assert.Contains($"MT Dialogues: 4 profiles, {dic.Total} lines, 0 keys set aside.", salida);
            Assert.Contains($"gen: {dic.DePerfil("gen")} lines of its own", salida);
            Assert.Contains("orsted: ", salida);
        }

        // DLG-02
        [Fact]
        public void HablarConUnNpcAbreLaRuedaYElNpcResponde()
        {
            Character npc = Companero(2f);
            try
            {
                // Turns the view to the NPC so that the interact command targets it.
                Mundo.Mira(npc.gameObject);
                string salida = _mundo.Ejecutar("/interact", "/screen");
                Assert.True(RuedaConversacion.Abierta);
                Assert.Contains("Label: Talk", salida);
                Assert.Contains("Label: Goodbye", salida);

                salida = _mundo.Ejecutar("/click Talk", "/screen");
                Assert.Contains("Label: Who are you?", salida);
                Assert.Contains("Label: How are you?", salida);

                // The answer goes to chat as "name: text", and picking it closes the wheel.
                salida = _mundo.Ejecutar("/click How are you?");
                Assert.Contains("[Chat] ", salida);
                Assert.Contains(": I'm fine.", salida);
                Assert.False(RuedaConversacion.Abierta);

                Mundo.Mira(npc.gameObject);
                _mundo.Ejecutar("/interact", "/screen", "/click Goodbye");
                Assert.False(RuedaConversacion.Abierta);
            }
            finally { Quitar(npc); }
        }

        // DLG-03
        [Fact]
        public void ElCompaneroRecibeLasOrdenesDeAnimalesEnLaRueda()
        {
            Character npc = Companero(2f);
            try
            {
                Mundo.Mira(npc.gameObject);
                string salida = _mundo.Ejecutar("/interact", "/screen", "/click Orders", "/screen");
                Assert.Contains("Label: Respect the animals", salida);
                Assert.Contains("Label: Feed the animal", salida);
                Assert.Contains("Label: Stoke the fire", salida);

                salida = _mundo.Ejecutar("/click Respect the animals");
                // The count is of companions given the order, here the single one spawned.
                Assert.Contains("[Center] 1 companions will respect the animals.", salida);
                // The order is stored on the NPC and can be read back through DomaNpc.Respeta.
                Assert.True(DomaNpc.Respeta(npc));

                Mundo.Mira(npc.gameObject);
                salida = _mundo.Ejecutar("/interact", "/screen", "/click Orders", "/screen", "/click Feed the animal");
                // Once the order is given, the menu offers the opposite one.
                Assert.Contains("Label: Stop respecting the animals", salida);
                Assert.Contains(": I don't see any wild animal around.", salida);
            }
            finally { Quitar(npc); }
        }

        // DLG-04
        [Fact]
        public void UnCompaneroDiceLaCaidaDeUnAliadoCercano()
        {
            // The witness stands at 3 units and the victim at 1.5, both following the player.
            Character testigo = Companero(3f);
            Character caido = Companero(1.5f);
            try
            {
                _mundo.Ejecutar("/wait 4");     // the director finds the NPCs near the player
                // A blow from the world (a monster, a fall) kills the other one.
                var golpe = new HitData();
                // 10000 blunt damage with no attacker set is enough to kill the companion
                // outright.
                golpe.m_damage.m_blunt = 10000f;
                caido.Damage(golpe);
                string salida = _mundo.Ejecutar("/wait 2");
                Assert.True(caido.IsDead(), salida);
                string nombre = Localization.instance.Localize(caido.GetHoverName());
                // Either of the two lines is accepted as the companion's report of the fall.
                Assert.True(salida.Contains(nombre + " has fallen!") || salida.Contains("We lost " + nombre + "..."), salida);
            }
            finally { Quitar(testigo, caido); }
        }

        // ---- DialogosRules ----

        private static bool[] Activas(params Situacion[] s)
        {
            // One flag per situation, indexed by the Situacion value, sized by
            // DialogosRules.Total.
            var a = new bool[DialogosRules.Total];
            foreach (Situacion x in s) a[(int)x] = true;
            return a;
        }

        [Fact]
        public void ElegirDaLaUrgenteAntesQueLaCharlaYLaDejaEnEspera()
        {
            bool[] activa = Activas(Situacion.Broma, Situacion.Ayuda);
            float[] listo = new float[DialogosRules.Total];
            // Clock 100, both earlier times at -100, in combat, willingness 0.7 and every roll
            // 0.0: the help line wins over the joke.
            int i = DialogosRules.Elegir(activa, listo, 100f, -100f, -100f, true, 0.7f, () => 0.0);
            Assert.Equal((int)Situacion.Ayuda, i);
            // The chosen situation is put on hold until the clock plus its cooldown.
            Assert.Equal(100f + DialogosRules.Defs[i].Enfriamiento, listo[i]);
            // Still cooling down: the joke can't be told in combat, so nothing.
            Assert.Equal(-1, DialogosRules.Elegir(activa, listo, 101f, -100f, -100f, true, 0.7f, () => 0.0));
        }

        [Fact]
        public void ElegirCallaLaCharlaTrasLoRecienDichoYSinGanasDeHablar()
        {
            bool[] activa = Activas(Situacion.Anecdota);
            float[] listo = new float[DialogosRules.Total];
            // With the fourth argument at 95, five before the clock of 100, the anecdote is held
            // back.
            Assert.Equal(-1, DialogosRules.Elegir(activa, listo, 100f, 95f, -100f, false, 0.7f, () => 0.0));
            Assert.Equal(-1, DialogosRules.Elegir(activa, listo, 100f, -100f, -100f, false, 0f, () => 0.0));
            // Neither refusal put a cooldown on the anecdote: its ready time is still 0.
            Assert.Equal(0f, listo[(int)Situacion.Anecdota]);
            Assert.Equal((int)Situacion.Anecdota, DialogosRules.Elegir(activa, listo, 100f, -100f, -100f, false, 0.7f, () => 0.0));
        }

        [Fact]
        public void ElegirConElAzarEnContraEsperaUnCuartoYPruebaLaSiguiente()
        {
            bool[] activa = Activas(Situacion.Noche, Situacion.Seguir);
            float[] listo = new float[DialogosRules.Total];
            var tiradas = new Queue<double>(new[] { 0.99, 0.0 });
            // Rolls 0.99 then 0.0: the first roll goes against following, the second lets the
            // night line through.
            int i = DialogosRules.Elegir(activa, listo, 100f, -100f, -100f, false, 1f, () => tiradas.Dequeue());
            Assert.Equal((int)Situacion.Noche, i);
            // The situation that lost its roll is held for a quarter of its cooldown, ready at 100
            // plus one quarter of that cooldown.
            Assert.Equal(100f + DialogosRules.Defs[(int)Situacion.Seguir].Enfriamiento * 0.25f, listo[(int)Situacion.Seguir]);
        }

        [Fact]
        public void LaConfianzaSubeConLoVividoJuntos()
        {
            Assert.Equal(0, DialogosRules.Confianza(0, 0, 0, 0));
            // Negative counts give no trust, the same as zero.
            Assert.Equal(0, DialogosRules.Confianza(-5, -1, 0, 0));
            Assert.Equal(1, DialogosRules.Confianza(4, 0, 0, 0));
            // Confianza takes four counts; these cases put the steps at 0, 1, 2 and 3.
            Assert.Equal(2, DialogosRules.Confianza(2, 3, 2, 3));
            Assert.Equal(3, DialogosRules.Confianza(10, 10, 5, 5));
        }

        // ---- phrases ----

        [Fact]
        public void ElDiccionarioRepartePorPerfilSituacionYMatizYApartaLoQueNoEncaja()
        {
            var claves = new[]
            {
                "dialogo_gen_saludo_1", "dialogo_gen_saludo_noche_1", "dialogo_maestro_saludo_1",
                "dialogo_gen_inventada_1", "dialogo_gen_saludo", "dialogo_ask_who_rol_2", "otra_cosa",
            };
            // Only the "gen" and "maestro" profiles are known to the dictionary.
            DiccionarioFrases dic = DiccionarioFrases.Construir(claves, new HashSet<string> { "gen", "maestro" });
            // Three keys are counted: the two "gen" greetings and the "maestro" greeting.
            Assert.Equal(3, dic.Total);
            // Only these two are set aside; "otra_cosa" and the "ask" key are neither counted nor
            // set aside.
            Assert.Equal(new[] { "dialogo_gen_inventada_1", "dialogo_gen_saludo" }, dic.Rechazadas);
            // Lines come in the order the profiles are given, "maestro" first, and a null nuance
            // leaves out the "noche" greeting.
            Assert.Equal(new[] { "dialogo_maestro_saludo_1", "dialogo_gen_saludo_1" },
                dic.De(new[] { "maestro", "gen" }, Situacion.Saludo, null));
            Assert.Equal(new[] { "dialogo_gen_saludo_noche_1" }, dic.De(new[] { "gen" }, Situacion.Saludo, "noche"));
            // A situation with no lines gives an empty list, not null.
            Assert.Empty(dic.De(new[] { "gen" }, Situacion.Broma, null));
        }

        [Fact]
        public void LaBolsaNoRepiteHastaVaciarseYLoDichoDescansaSalvoEnLoCritico()
        {
            var bolsa = new BolsaFrases(new[] { "a", "b" });
            Func<double> azar = () => 0.5;
            string uno = bolsa.Sacar(0f, false, azar);
            string dos = bolsa.Sacar(1f, false, azar);
            Assert.NotEqual(uno, dos);
            // Both phrases were said within the rest time, so a non-critical draw returns null.
            Assert.Null(bolsa.Sacar(2f, false, azar));            // both said a moment ago
            Assert.NotEqual(dos, bolsa.Sacar(3f, true, azar));     // critical: says it anyway, not the last one again
            // After BolsaFrases.Reposo has passed, phrases can be drawn again.
            Assert.NotNull(bolsa.Sacar(BolsaFrases.Reposo + 2f, false, azar));
            // An empty bag returns null even for a critical line.
            Assert.Null(new BolsaFrases(new string[0]).Sacar(0f, true, azar));
        }
    }
}
