using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Magia;
using PRIRONOR.Core.Npc;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>Taming in the stand-in game: a companion feeds a wild Boar, which grows tame.</summary>
    [Collection("Mundo")]
    public class DomaTests
    {
        private readonly Mundo _mundo;
        public DomaTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        // DLG-03 / CORE-57: told to respect the animals, the companion leaves a wild Boar alone; told to feed it, he leaves it
        // a Raspberry from his pack, the Boar eats it and, fed, grows tame (he keeps back and says so) until it is tamed.
        [Fact]
        public void ElCompaneroAlimentaAlJabaliQueAcabaDomado()
        {
            Vector3 antes = P.transform.position;
            _mundo.Ejecutar("/goto 40 -40", "/wait 1");
            Character k = _mundo.Poner<Character>("/spawn MT_Kalman 2");
            k.GetComponent<ZNetView>().GetZDO().Set("mt_kalman_vencido", true);
            Inventory inv = P.GetInventory();
            // His only Raspberry must be the one handed over, so the player's are taken away here
            // and given back in finally.
            int tenia = inv.CountItems("$item_raspberry");
            inv.RemoveItem("$item_raspberry", tenia);
            Character jabali = null;
            try
            {
                Mundo.Mira(k.gameObject);
                Assert.Contains("Aleksander Kalman follows you.", _mundo.Ejecutar("/interact"));
                // The player hands him a Raspberry from the hotbar (Alt + its key) and confirms.
                _mundo.Ejecutar("/give Raspberry");
                ItemDrop.ItemData baya = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_raspberry");
                // The first of the eight hotbar slots in row 0 that is free or already holds the
                // berry; Alt plus the number key of that slot (casilla + 1) picks it.
                int casilla = Enumerable.Range(0, 8).First(x => inv.GetItemAt(x, 0) == null || inv.GetItemAt(x, 0) == baya);
                baya.m_gridX = casilla;
                baya.m_gridY = 0;
                _mundo.Ejecutar("/hold LeftAlt", "/key Alpha" + (casilla + 1), "/release LeftAlt", "/frames 2");
                Assert.Contains("Aleksander Kalman takes the Raspberry x1.", _mundo.Ejecutar("/click Give"));

                Mundo.Mira(k.gameObject);
                Assert.Contains("1 companions will respect the animals.",
                    _mundo.Ejecutar("/interact", "/frames 1", "/click Orders", "/frames 1", "/click Respect the animals"));
                jabali = _mundo.Poner<Character>("/spawn Boar 8");
                // A Boar fed before: a minute of taming left. It looks for food every frame, so it finds the Raspberry before it
                // runs off after someone.
                jabali.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 60f);
                // With a search interval of 0 the Boar looks for food every frame.
                jabali.GetComponent<MonsterAI>().m_consumeSearchInterval = 0f;
                Mundo.Mira(k.gameObject);
                string salida = _mundo.Ejecutar("/interact", "/frames 1", "/click Orders", "/frames 1", "/click Feed the animal");
                Assert.Contains("[Chat] Aleksander Kalman: Here, some Raspberry for you.", salida);
                // The player goes out of its sight (a Boar runs at him) while it eats, and comes back to watch it grow tame.
                salida += _mundo.Ejecutar("/goto 40 20", "/wait 15");
                // No longer hungry: it has eaten the Raspberry.
                Assert.False(jabali.GetComponent<Tameable>().IsHungry());
                salida += _mundo.Ejecutar("/goto 40 -30", "/wait 70");
                Assert.Matches("Aleksander Kalman: (Easy… I'll keep back so it calms down.|Look, it's starting to trust you.|Gently. Don't scare it off.)", salida);
                Assert.Contains("[Center] " + Localization.instance.Localize("$enemy_boar $hud_tamedone"), salida);
                Assert.True(jabali.IsTamed());
                Assert.False(jabali.IsDead());
            }
            finally
            {
                k.GetComponent<CompaneroNpc>()?.Despedir();
                ZNetScene.instance.Destroy(k.gameObject);
                if (jabali != null) ZNetScene.instance.Destroy(jabali.gameObject);
                inv.RemoveItem("$item_raspberry", inv.CountItems("$item_raspberry"));
                // The player gets back only as many as they had at the start.
                if (tenia > 0) _mundo.Ejecutar("/give Raspberry " + tenia);
                _mundo.Ejecutar("/frames 2");
                Companeros.LiberarAusentes(P);
                // The position is rounded to whole metres to get back to where the test began.
                _mundo.Ejecutar($"/goto {antes.x:0} {antes.z:0}".Replace(',', '.'));
            }
        }
        // MAG's sello ("tameable animals gain trust"): the Containment Seal on a wild Boar raises its tameness, so what is left of
        // its taming (kept in its ZDO) is shorter, before it has eaten anything.
        [Fact]
        public void ElSelloDeContencionAcortaLaDomaDeUnJabaliSalvaje()
        {
            // Custom data and items are copied before the spell is learned, so that finally can
            // restore them.
            var datos = new Dictionary<string, string>(P.m_customData);
            var cosas = new HashSet<ItemDrop.ItemData>(P.GetInventory().GetAllItems());
            Vector3 antes = P.transform.position;
            // devcommands toggles, so it is sent only when cheats are off.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            Character jabali = null;
            try
            {
                _mundo.Ejecutar("/goto -40 40", "mt_learn master", "/equip MT_VaritaAprendiz", "/wait 5");
                P.AddEitr(1000f);
                Spell sello = SpellBook.All.First(x => x.Id == "sello");
                _mundo.Ejecutar("/key K", "/click " + Escuelas.Name(sello.School), "/click " + sello.Name, "/click " + sello.Name, "/wait 0.5");
                jabali = _mundo.Poner<Character>("/spawn Boar 6");
                Tameable doma = jabali.GetComponent<Tameable>();
                ZDO zdo = jabali.GetComponent<ZNetView>().GetZDO();
                // No time left has been stored before the seal, so the default, the full taming
                // time, comes back.
                Assert.Equal(doma.m_tamingTime, zdo.GetFloat(ZDOVars.s_tameTimeLeft, doma.m_tamingTime));
                _mundo.Ejecutar("/key Mouse0", "/wait 4");
                // Still hungry means nothing was eaten, so any shortening comes from the seal
                // alone.
                Assert.True(doma.IsHungry());
                // The time left is at least 5 % shorter; the 0.01 allows for float rounding.
                Assert.True(zdo.GetFloat(ZDOVars.s_tameTimeLeft, doma.m_tamingTime) <= doma.m_tamingTime * 0.95f + 0.01f,
                    "time left " + zdo.GetFloat(ZDOVars.s_tameTimeLeft, doma.m_tamingTime));
                Assert.False(jabali.IsTamed());
            }
            finally
            {
                // A cast still running would carry into the next test.
                if (Caster.Instance != null && Caster.IsActiveCasting) Caster.CancelCurrentCast(P);
                if (jabali != null) ZNetScene.instance.Destroy(jabali.gameObject);
                foreach (var it in P.GetInventory().GetAllItems().ToList())
                    if (!cosas.Contains(it)) { if (it.m_equipped) P.UnequipItem(it, false); P.GetInventory().RemoveItem(it); }
                // Clearing first drops the keys that mt_learn added.
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                _mundo.Ejecutar($"/goto {antes.x:0} {antes.z:0}".Replace(',', '.'), "/wait 1");
            }
        }
    }
}
