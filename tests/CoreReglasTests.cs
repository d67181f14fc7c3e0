using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Npc;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Core's gameplay rules as the player reaches them in the stand-in world (issue 5).</summary>
    [Collection("Mundo")]
    public class CoreReglasTests
    {
        private readonly Mundo _mundo;
        public CoreReglasTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        // Standing (a step ends the sitting of meditation), exhaustion gone, full eitr and stamina: the state a rule test starts from.
        private void Descansado()
        {
            if (P.InEmote()) _mundo.Ejecutar("/key W");
            if (PRIRONOR.Core.Diario.DiarioVentana.Abierto) _mundo.Ejecutar("/key Escape");
            P.AddStamina(P.GetMaxStamina());
            SEMan se = P.GetSEMan();
            if (se.HaveStatusEffect(SE_Agotamiento.Hash)) se.RemoveStatusEffect(SE_Agotamiento.Hash, true);
            P.AddEitr(P.GetMaxEitr());
        }

        private Character Criatura(string prefab, float distancia)
        {
            _mundo.Ejecutar("/spawn " + prefab + " " + distancia.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return Character.GetAllCharacters().Last(c => c.name.StartsWith(prefab));
        }

        private static void SinArma()
        {
            ItemDrop.ItemData arma = P.GetCurrentWeapon();
            if (arma != null && arma.m_shared.m_name == "$item_swordiron") P.UnequipItem(arma);
        }

        private void Quitar(Character c)
        {
            if (c != null) Object.Destroy(c.gameObject);
            _mundo.Ejecutar("/frames 2");
        }

        // CORE-09
        [Fact]
        public void MtStatusMuestraLosMaximosDelJugador()
        {
            string salida = _mundo.Ejecutar("mt_status");
            Assert.Contains($"Mana: {P.GetEitr():0}/{P.GetMaxEitr():0}", salida);
            Assert.Contains($"Health: {P.GetHealth():0}/{P.GetMaxHealth():0}", salida);
            Assert.Contains($"Stamina: {P.GetStamina():0}/{P.GetMaxStamina():0}", salida);
            Assert.True(P.GetMaxEitr() > 0f);
        }

        // CORE-10 and CORE-15: meditating on H spends eitr each second and trains; at 0 eitr MT_Agotamiento.
        [Fact]
        public void MeditarHastaVaciarElManaAgota()
        {
            Descansado();
            float meditacion = P.GetSkills().GetSkillLevel(PRIRONOR.Core.MTSkills.Meditacion);
            string salida = _mundo.Ejecutar("/key H");
            try
            {
                for (int i = 0; i < 30 && !salida.Contains("your mana is exhausted"); i++)
                    salida += _mundo.Ejecutar("/wait 2");
                Assert.Contains("You meditate: mana flows through your body.", salida);
                Assert.True(salida.Contains("You fall to your knees: your mana is exhausted."), salida);
                Assert.True(P.GetSEMan().HaveStatusEffect(SE_Agotamiento.Hash));
                Assert.True(P.GetSkills().GetSkillLevel(PRIRONOR.Core.MTSkills.Meditacion) > meditacion);
                Assert.DoesNotContain("core_", salida);
            }
            finally { Descansado(); }
        }

        // CORE-17 and CORE-47: a sword kill gives skill XP and is counted as a guild kill.
        [Fact]
        public void MatarConEspadaDaExperienciaYBajaDeGremio()
        {
            Descansado();
            var bajas = new List<string>();
            System.Action<Player, BajaGremio> oir = (p, b) => bajas.Add(b.Prefab);
            Gremio.AlVencer += oir;
            Character c = Criatura("Greydwarf_Shaman", 1.5f);
            try
            {
                float espada = P.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
                string salida = _mundo.Ejecutar("/equip SwordIron", "/attack", "/attack", "/attack");
                Assert.True(salida.Contains("Attacked Greydwarf_Shaman: it died."), salida);
                Assert.Contains("Greydwarf_Shaman", bajas);
                Assert.True(P.GetSkills().GetSkillLevel(Skills.SkillType.Swords) > espada);
            }
            finally
            {
                Gremio.AlVencer -= oir;
                Quitar(c);
                SinArma();
            }
        }

        // CORE-38: the damage number of a hit is coloured by its size (anime mode: a sword's 55 turns yellow).
        [Fact]
        public void ElNumeroDeDanoSeColorea()
        {
            Descansado();
            Character c = Criatura("Greydwarf_Elite", 1.5f);
            try
            {
                string salida = _mundo.Ejecutar("/equip SwordIron", "/attack");
                Assert.True(salida.Contains("Attacked Greydwarf_Elite: health 150 -> "), salida);
                TMPro.TMP_Text texto = PRIRONOR.Core.Campos.UltimoTextoDano(DamageText.instance);
                Assert.NotNull(texto);
                Assert.True(float.Parse(texto.text, System.Globalization.CultureInfo.InvariantCulture) >= 45f, texto.text);
                Assert.True(texto.color.r > 0.9f && texto.color.b < 0.5f, texto.color.ToString());
            }
            finally
            {
                Quitar(c);
                SinArma();
            }
        }

        // CORE-48: coins stack to 4000.
        [Fact]
        public void LasMonedasSeApilanHasta4000()
        {
            Inventory inv = P.GetInventory();
            _mundo.Ejecutar("/give Coins 4500");
            try
            {
                ItemDrop.ItemData[] monedas = inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_coins").ToArray();
                Assert.Equal(4000, monedas[0].m_shared.m_maxStackSize);
                Assert.Contains(monedas, m => m.m_stack == 4000);
            }
            finally { inv.RemoveItem("$item_coins", inv.CountItems("$item_coins")); }
        }

        // CORE-19: the night's sleep consolidates the day's effort.
        [Fact]
        public void DormirConsolidaElEsfuerzo()
        {
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            string salida = _mundo.Ejecutar("mt_sleep_train");
            Assert.Contains("Consolidated effort ", salida);
            Assert.Contains("Toki level ", salida);
        }

        // CORE-55: a companion left behind walks back to the leader.
        [Fact]
        public void ElCompaneroSigueAlLider()
        {
            Character npc = Criatura("Dverger", 2f);
            npc.m_faction = Character.Faction.Players;
            CompaneroNpc comp = npc.gameObject.AddComponent<CompaneroNpc>();
            try
            {
                _mundo.Ejecutar("/frames 2");
                Assert.True(comp.Seguir(P, out _));
                npc.transform.position = P.transform.position + new Vector3(15f, 0f, 0f);
                float antes = Vector3.Distance(npc.transform.position, P.transform.position);
                _mundo.Ejecutar("/wait 5");
                Assert.True(Vector3.Distance(npc.transform.position, P.transform.position) < antes - 2f);
            }
            finally
            {
                comp.Despedir();
                Quitar(npc);
            }
        }
    }
}
