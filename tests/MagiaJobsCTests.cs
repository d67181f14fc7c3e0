using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRIRONOR.Magia;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Magia jobs that need the mouse wheel, the look up and down and the hoe's terrain pieces: spells on the
    /// skill bar (keys 1–4, Alt + wheel), Kindle Fire's campfire on the ground looked at, and Sculpt Terrain.</summary>
    [Collection("Mundo")]
    public class MagiaJobsCTests
    {
        private readonly Mundo _mundo;
        public MagiaJobsCTests(Mundo mundo) { _mundo = mundo; }

        // A mage with every spell and a wand: the player's saved data, bag, effects, health, mana reserve, look and view come back as they were.
        private void ComoMago(Action<Player> prueba)
        {
            Player p = Player.m_localPlayer;
            var datos = new Dictionary<string, string>(p.m_customData);
            var antes = new HashSet<Character>(Character.GetAllCharacters());
            var estados = new HashSet<int>(p.GetSEMan().GetStatusEffects().Select(se => se.NameHash()));
            Inventory bolsa = p.GetInventory();
            // Loose items leave the bag for the test and come back at the end, so the test starts
            // with only the worn gear.
            var guardados = bolsa.GetAllItems().Where(i => !i.m_equipped).ToList();
            foreach (var it in guardados) bolsa.RemoveItem(it);
            // Whatever is in the bag now is the worn gear; anything not in this set at the end was
            // added by the test and is removed.
            var puestos = new HashSet<ItemDrop.ItemData>(bolsa.GetAllItems());
            float reserva = p.GetSkillLevel(PRIRONOR.Core.MTSkills.Reserva);
            float distancia = GameCamera.instance.m_distance;
            // Only when off, because devcommands toggles cheats and a second run would switch them
            // off again.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            try
            {
                _mundo.Ejecutar("mt_learn master", "/equip MT_VaritaAprendiz", "/look 0");
                prueba(p);
            }
            finally
            {
                // Keys are released even after a failed assertion, so Alt or the mouse button is
                // never left held for the next test.
                _mundo.Ejecutar("/release LeftAlt", "/release Mouse0", "/look 0");
                // P toggles the Packs window, so it is pressed only when the window is still open.
                if (PRIRONOR.Core.Barra.VentanaPacks.Abierta) _mundo.Ejecutar("/key P");
                if (Caster.Instance != null && Caster.IsActiveCasting) Caster.CancelCurrentCast(p);
                // A copy is walked, because destroying characters changes the game's list; players
                // are never destroyed.
                foreach (Character c in Character.GetAllCharacters().ToList())
                    if (!antes.Contains(c) && c != null && !(c is Player)) ZNetScene.instance.Destroy(c.gameObject);
                foreach (var it in bolsa.GetAllItems().ToList())
                    if (!puestos.Contains(it)) { if (it.m_equipped) p.UnequipItem(it, false); bolsa.RemoveItem(it); }
                foreach (var it in guardados) bolsa.AddItem(it);
                foreach (var se in p.GetSEMan().GetStatusEffects().ToList())
                    if (!estados.Contains(se.NameHash())) p.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
                // Cleared first, so keys the test added go as well as changed ones coming back.
                p.m_customData.Clear();
                foreach (var kv in datos) p.m_customData[kv.Key] = kv.Value;
                // Invariant culture keeps the decimal point a '.', so a level of 12.5 is sent as
                // "12.5" and not "12,5".
                _mundo.Ejecutar("mt_level reserve " + reserva.ToString(CultureInfo.InvariantCulture));
                GameCamera.instance.m_distance = distancia;
                p.SetHealth(p.GetMaxHealth());
                _mundo.Ejecutar("/goto 0 0", "/wait 2");
            }
        }

        // The player picks the spell in the grimoire (K): its school's tab, then a double click on it.
        private void Elegir(string id)
        {
            Spell s = SpellBook.All.First(x => x.Id == id);
            // Two clicks on the name make the double click.
            _mundo.Ejecutar("/key K", "/click " + Escuelas.Name(s.School), "/click " + s.Name, "/click " + s.Name, "/wait 0.5");
        }

        [Fact]
        public void Mag02_LasTeclas1a4EligenLosHechizosDeLaBarraYAltRuedaLosRecorreSinZoom()
        {
            ComoMago(p =>
            {
                // The Packs window (P): two spells dragged into the group's first two slots.
                string salida = _mundo.Ejecutar("/key P",
                    "/mouse Fireball", "/hold Mouse0", "/mouse +", "/release Mouse0",
                    "/mouse Water Bullet", "/hold Mouse0", "/mouse +", "/release Mouse0", "/key P");
                Assert.Contains("Water Bullet assigned to slot 2.", salida);

                // The frames let the key press be handled before the chosen spell is read.
                _mundo.Ejecutar("/key Alpha2", "/frames 3");
                Assert.Equal("bala_agua", Caster.Elegido(p).Id);
                Assert.Contains("HUD_SpellName: Water Bullet", _mundo.Ejecutar("/screen"));
                _mundo.Ejecutar("/key Alpha1", "/frames 3");
                Assert.Equal("bola_fuego", Caster.Elegido(p).Id);

                // Alt + wheel walks the bar's ready spells and the view does not zoom; the wheel alone zooms.
                float distancia = GameCamera.instance.m_distance;
                // Alt is held across both wheel steps: -1 moves from slot 1 to slot 2 and +1 moves
                // back.
                _mundo.Ejecutar("/hold LeftAlt", "/wheel -1", "/frames 3");
                Assert.Equal("bala_agua", Caster.Elegido(p).Id);
                _mundo.Ejecutar("/wheel 1", "/frames 3");
                Assert.Equal("bola_fuego", Caster.Elegido(p).Id);
                // Exact equality: any zoom while Alt is held fails here.
                Assert.Equal(distancia, GameCamera.instance.m_distance);
                // With Alt released the same wheel step zooms in and leaves the chosen spell
                // alone.
                _mundo.Ejecutar("/release LeftAlt", "/wheel 1", "/frames 3");
                Assert.Equal("bola_fuego", Caster.Elegido(p).Id);
                Assert.True(GameCamera.instance.m_distance < distancia);
            });
        }

        [Fact]
        public void Mag05_EncenderConCargaCompletaPoneUnaFogataDondeMiraElJugador()
        {
            ComoMago(p =>
            {
                // Away from the start, where other tests leave things standing in the way.
                _mundo.Ejecutar("/goto -60 -40", "mt_level reserve 100", "/wait 1", "mt_mana");
                Elegir("encender");
                // The campfires already standing are recorded, so the new one is the only campfire
                // not in this set.
                var antes = new HashSet<Fireplace>(UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None));
                Fireplace fogata = null;
                try
                {
                    // Looking down at the ground a few metres ahead, a full charge (1 s) and the release.
                    string salida = _mundo.Ejecutar("/look 30", "/hold Mouse0", "/wait 1.5", "/release Mouse0", "/wait 1");
                    Assert.Contains("Campfire ready: release to make it", salida);
                    fogata = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None).FirstOrDefault(f => !antes.Contains(f));
                    Assert.True(fogata != null, salida);
                    Assert.True(fogata.IsBurning());
                    Vector3 donde = fogata.transform.position;
                    // Compared to one decimal place: the campfire sits on the ground, not floating
                    // or buried.
                    Assert.Equal(ZoneSystem.instance.GetGroundHeight(donde), donde.y, 1);
                    Assert.InRange(Vector3.Distance(donde, p.transform.position), 2f, 6f);
                }
                finally { if (fogata != null) ZNetScene.instance.Destroy(fogata.gameObject); }
            });
        }

        [Fact]
        public void Mag08_EsculpirSubeElSueloDondeApunta()
        {
            ComoMago(p =>
            {
                _mundo.Ejecutar("/goto -60 -40");
                TerrainComp cambios = Heightmap.FindHeightmap(p.transform.position).GetAndCreateTerrainCompiler();
                // New operations start at this index; the finally removes only those.
                int hechos = cambios.m_operaciones.Count;
                try
                {
                    Elegir("esculpir");
                    string salida = _mundo.Ejecutar("/key Mouse0", "/wait 1");
                    Assert.Contains("Ground raised", salida);
                    // The hoe's raise_v2 went where the player aims, some metres ahead: the ground there stands higher than the land's own.
                    Assert.True(cambios.m_operaciones.Count > hechos, "no terrain operation");
                    Vector3 punto = cambios.m_operaciones[hechos].m_posicion;
                    // Only the horizontal distance counts, so the height of the raise does not
                    // change it.
                    Assert.InRange(Vector3.Distance(new Vector3(punto.x, 0f, punto.z), new Vector3(p.transform.position.x, 0f, p.transform.position.z)), 3f, 12f);
                    // The generator's height is the unmodified land; the ground must stand more
                    // than 0.4 m above it.
                    Assert.True(ZoneSystem.instance.GetGroundHeight(punto) > WorldGenerator.instance.GetHeight(punto.x, punto.z) + 0.4f, "the ground did not rise");
                }
                finally { cambios.m_operaciones.RemoveRange(hechos, cambios.m_operaciones.Count - hechos); }
            });
        }
    }
}
