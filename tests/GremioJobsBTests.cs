using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Viaje;
using PRIRONOR.Gremio.Correo;
using PRIRONOR.Gremio.Quests;
using PRIRONOR.Gremio.Viajes;
using PRIRONOR.Teletransporte;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Gremio (issue 19): healer, boss rewards, rank, banner and circle rent, shops, bands and camps.</summary>
    [Collection("Mundo")]
    public class GremioJobsBTests
    {
        private readonly Mundo _mundo;
        public GremioJobsBTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        private static string C(float v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>Runs a job with the player's data, coins and place put back afterwards.</summary>
        private void ConRestauro(System.Action accion)
        {
            var datos = new Dictionary<string, string>(P.m_customData);
            Vector3 donde = P.transform.position;
            int oro = Monedas.Contar(P.GetInventory());
            float salud = P.GetHealth();
            try { accion(); }
            finally
            {
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                int ahora = Monedas.Contar(P.GetInventory());
                if (ahora > oro) Monedas.Retirar(P.GetInventory(), ahora - oro);
                else if (ahora < oro) _mundo.Ejecutar("/give Coins " + (oro - ahora));
                _mundo.Ejecutar("/goto " + C(donde.x) + " " + C(donde.z));
                P.SetHealth(salud);
            }
        }

        private static void Quitar(Vector3 centro, float radio)
        {
            foreach (ZNetView v in Object.FindObjectsOfType<ZNetView>())
            {
                if (v != null && v.gameObject != P.gameObject && Vector3.Distance(v.transform.position, centro) < radio)
                    ZNetScene.instance.Destroy(v.gameObject);
            }
        }

        private void Trampas()
        {
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
        }

        [Fact]
        public void GRE13_ElCuranderoCobra25YCuraDelTodo()
        {
            ConRestauro(() =>
            {
                Monedas.Retirar(P.GetInventory(), Monedas.Contar(P.GetInventory()));
                P.SetHealth(5f);
                Assert.Contains("Not enough gold: it costs 25, you have 0.", _mundo.Ejecutar("gremio_curar"));
                Assert.Equal(5f, P.GetHealth());

                string salida = _mundo.Ejecutar("/give Coins 30", "gremio_curar");
                Assert.Contains("You and your party are fully healed.", salida);
                Assert.Equal(P.GetMaxHealth(), P.GetHealth());
                Assert.Equal(5, Monedas.Contar(P.GetInventory()));
            });
        }

        [Fact]
        public void GRE15_16_LosJefesDanPuntosUnaVezYSubenElRango()
        {
            Trampas();
            ConRestauro(() =>
            {
                Afiliacion.Ingresar(P);
                int antes = GuildQuestManager.GetPlayerPoints(P);
                string salida = _mundo.Ejecutar("mt_boss defeated_eikthyr", "mt_boss defeated_gdking", "mt_boss defeated_bonemass", "/wait 6", "/wait 5");
                Assert.Contains(": +50 points.", salida);
                Assert.Contains("Bonemass: +200 points.", salida);
                Assert.Equal(antes + 350, GuildQuestManager.GetPlayerPoints(P));
                Assert.Contains("The Adventurers' Guild promotes you to rank E!", salida);
                Assert.Equal(RangoAventurero.E, EnlaceGremioCore.Rango(P));

                Assert.DoesNotContain("points.", _mundo.Ejecutar("/wait 6"));
                Assert.Equal(antes + 350, GuildQuestManager.GetPlayerPoints(P));
            });
        }

        [Fact]
        public void PremiosJefes_SoloLosNoCobradosYConocidos()
        {
            Assert.Equal(0, PremiosJefesRules.Pendiente("defeated_eikthyr", "defeated_gdking,defeated_eikthyr"));
            Assert.Equal(200, PremiosJefesRules.Pendiente("defeated_bonemass", "defeated_eikthyr"));
            Assert.Equal(0, PremiosJefesRules.Pendiente("defeated_nadie", null));
        }

        [Fact]
        public void GRE14_22_ElEstandarteVendeElCirculoYLlegaLaRenta()
        {
            ConRestauro(() =>
            {
                _mundo.Ejecutar("/goto 3000 0");
                Assert.Contains("Cannot place MT_EstandarteGuardia here.", _mundo.Ejecutar("/place MT_EstandarteGuardia"));
                _mundo.Ejecutar("/spawn MT_CirculoAntiguo 2", "/interact");
                ICirculoMundo circulo = Circulos.Cercano(P.transform.position, 4f);
                Assert.Equal(DuenoCirculo.Libre, circulo.Dueno);
                try
                {
                    string salida = _mundo.Ejecutar("/place MT_EstandarteGuardia", "/frames 2");
                    Assert.Contains("You sold this circle to the Guild.", salida);
                    Assert.Equal(DuenoCirculo.Gremio, circulo.Dueno);
                    Assert.Single(RentaCirculos.Vendidos(P));

                    // A week later the rent comes by mail.
                    string mundo = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
                    long semana = (long)(ZNet.instance.GetTimeSeconds() / 1800d) / CirculosRules.DiasSemana;
                    P.m_customData["mt_gremio_renta_semana." + mundo] = (semana - 1).ToString(CultureInfo.InvariantCulture);
                    Assert.True(RentaCirculos.Cobrar(P));
                    CorreoRules.Carta carta = Buzon.Cartas(P).Last();
                    Assert.Equal(CorreoRules.Tipo.RentaCirculos, carta.Tipo);
                    Assert.True(carta.Oro > 0);
                    Assert.False(RentaCirculos.Cobrar(P));
                }
                finally
                {
                    RedCirculos.Olvidar(P, circulo.Posicion, 6f);
                    Quitar(circulo.Posicion, 8f);
                }
            });
        }

        [Fact]
        public void GRE12_ElMercadoVendeConOroYJefe()
        {
            bool llave = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            ConRestauro(() =>
            {
                int cobre = P.GetInventory().CountItems("$item_copper");
                string salida = _mundo.Ejecutar("gremio_mercado", "gremio_buy nada");
                Assert.Contains("GUILD MARKET", salida);
                Assert.Contains("cobre", salida);
                Assert.Contains("That item is not sold here.", salida);
                try
                {
                    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                    Monedas.Retirar(P.GetInventory(), Monedas.Contar(P.GetInventory()));
                    salida = _mundo.Ejecutar("/give Coins 100", "gremio_buy cobre");
                    Assert.Contains("Bought Copper x5 for 45 gold.", salida);
                    Assert.Equal(55, Monedas.Contar(P.GetInventory()));
                    Assert.Equal(cobre + 5, P.GetInventory().CountItems("$item_copper"));
                }
                finally
                {
                    if (!llave) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                    P.GetInventory().RemoveItem("$item_copper", P.GetInventory().CountItems("$item_copper") - cobre);
                }
            });
        }

        [Fact]
        public void GRE18_LaBandaDeBarbarosAparece()
        {
            Trampas();
            ConRestauro(() =>
            {
                _mundo.Ejecutar("/goto 9000 0");
                Vector3 aqui = P.transform.position;
                float max = P.GetMaxHealth();
                P.SetMaxHealth(100000f);    // the band and the warlord must not kill the shared player
                P.SetHealth(100000f);
                try
                {
                    string salida = _mundo.Ejecutar("gremio_banda");
                    Assert.Contains("barbarians.", salida);
                    Assert.True(Character.GetAllCharacters().Count(c => c.name.StartsWith("MT_Barbaro")
                        && Vector3.Distance(c.transform.position, aqui) < 80f) >= 3);
                    Quitar(aqui, 100f);
                }
                finally
                {
                    Quitar(aqui, 100f);
                    P.SetMaxHealth(max);
                }
            });
        }

        [Fact]
        public void GRE21_ElPuestoDelGremioCreceConSuCajaSinJugadoresCerca()
        {
            ConRestauro(() =>
            {
                _mundo.Ejecutar("/goto 7000 0", "/spawn MT_CirculoAntiguo 2");
                ICirculoMundo circulo = Circulos.Cercano(P.transform.position, 4f);
                try
                {
                    Assert.Equal(DuenoCirculo.Gremio, circulo.Dueno);
                    Assert.Contains("Outpost: owner Gremio, stage 0/5, upgrades 0/3 (1 blueprints)", _mundo.Ejecutar("gremio_puesto"));
                    ((Component)circulo).GetComponent<ZNetView>().GetZDO().Set("mt_puesto_caja", 100000);
                    _mundo.Ejecutar("/goto 7000 400", "/wait 11", "/goto 7000 0");
                    Assert.Matches(@"Outpost: owner Gremio, stage 5/5, upgrades [1-3]/3", _mundo.Ejecutar("gremio_puesto"));
                }
                finally
                {
                    RedCirculos.Olvidar(P, circulo.Posicion, 6f);
                    Quitar(circulo.Posicion, 40f);
                }
            });
        }

        [Fact]
        public void GRE17_UnGrupoDeAventurerosAtacaElLugarCercano()
        {
            Trampas();
            ConRestauro(() =>
            {
                _mundo.Ejecutar("/goto 3000 800");
                Vector3 lugar = P.transform.position + new Vector3(60f, 0f, 0f);
                var clave = new Vector2i(999, 999);    // a world location, as the world's generator leaves them
                ZoneSystem.instance.m_locationInstances[clave] = new ZoneSystem.LocationInstance
                {
                    m_location = new ZoneSystem.ZoneLocation { m_prefabName = "GoblinCamp2", m_exteriorRadius = 12f },
                    m_position = lugar, m_placed = true
                };
                try
                {
                    string salida = _mundo.Ejecutar("gremio_encuentros grupo");
                    Assert.Contains("GoblinCamp2  60 m  [village]", salida);
                    Assert.Matches(@"Party of \d sent\.", salida);
                    Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("MT_Aventurero")
                        && Vector3.Distance(c.transform.position, lugar) < 40f);
                }
                finally
                {
                    ZoneSystem.instance.m_locationInstances.Remove(clave);
                    Quitar(lugar, 45f);
                }
            });
        }
    }
}
