using System;
using System.Linq;
using PRIRONOR.Comercio;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MT.Tests
{
    [Collection("Mundo")]
    public class ComercioTests
    {
        private readonly Mundo _mundo;
        private readonly ITestOutputHelper _out;
        public ComercioTests(Mundo mundo, ITestOutputHelper o) { _mundo = mundo; _out = o; }

        [Fact]
        public void Depurar()
        {
            _out.WriteLine(_mundo.Ejecutar("/key Escape", "/spawn Haldor 2"));
            var t = UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None).First();
            var c = t.GetComponent<ComercianteNpc>();
            _out.WriteLine("com " + (c != null) + " nview " + (t.GetComponent<ZNetView>()?.IsValid()));
            _out.WriteLine(_mundo.Ejecutar("/hold LeftShift", "/interact", "/release LeftShift", "/screen"));
            _out.WriteLine("abierta " + VentanaComercio.Abierta + " store " + StoreGui.IsVisible() + " alt " + ZInput.GetButton("AltPlace"));
            _out.WriteLine("direct " + c.Abrir(Player.m_localPlayer) + " " + VentanaComercio.Abierta);
            var p = Player.m_localPlayer;
            _out.WriteLine("dist " + Vector3.Distance(p.transform.position, c.transform.position) + " inv " + InventoryGui.IsVisible() + " menu " + Menu.IsVisible() + " con " + global::Console.IsVisible() + " propio " + c.EsPropio + " dead " + p.IsDead());
            _out.WriteLine(_mundo.Ejecutar("/frames 1"));
            _out.WriteLine("abierta " + VentanaComercio.Abierta);
        }
    }
}
