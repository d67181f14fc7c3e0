using System;
using System.Linq;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// <para>Cómo crece el repertorio: hechizos al azar que el jugador aún no conoce, el despertar
    /// de la magia al fabricar la varita aprendiz y (opcional) un hechizo al azar al subir de rango
    /// practicando.</para>
    /// <para>Todo esto avisa con un mensaje.</para>
    /// </summary>
    public static class Aprendizaje
    {
        private const string DespiertaKey = "MT.Magia.Despierta";

        /// <summary>
        /// Hechizo al azar del catálogo dentro del rango (y escuela) que el jugador aún no conoce, sin
        /// la escuela Gravedad. Si no queda ninguno, null.
        /// </summary>
        public static Spell Random(Player p, int minRank, int maxRank, Escuela? school = null)
        {
            var known = Pergaminos.Known(p);
            // Gravedad is never offered by any random pick here.
            var pool = SpellBook.All.Where(s =>
                !known.Contains(s.Id) && s.School != Escuela.Gravedad
                && s.Rank >= minRank && s.Rank <= maxRank && (!school.HasValue || s.School == school.Value)).ToList();
            // Uniform choice, or null when every candidate is already known.
            return pool.Count == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>Hechizo aleatorio entre los que no conoce, preferiblemente en la escuela indicada.</summary>
        public static Spell Nuevo(Player p, Escuela? school, int minRank, int maxRank)
        {
            // The search widens step by step: the exact range in the school, then lower ranks in
            // the school, then any school up to maxRank, then ranks 0–6. The result is still null
            // once everything is known.
            return Random(p, minRank, maxRank, school)
                ?? Random(p, 0, maxRank, school)
                ?? Random(p, 0, maxRank)
                ?? Random(p, 0, 6);
        }

        public static void Teach(Player p, Spell s, string como)
        {
            Pergaminos.Learn(p, s.Id);
            DiarioMagia.HechizoAprendido(p, s);
            string msg = como + "\n«" + s.Name + "»";
            // Checked after learning, so spells above the player's current ability still get
            // taught, with a note.
            if (!Pergaminos.CanCast(p, s)) msg += "\n" + Tr.Get("magia_learned_cannot_cast_yet");
            p.Message(MessageHud.MessageType.Center, msg);
        }

        // ---------- Al despertar la magia ----------

        /// <summary>
        /// ¿Ya se ha despertado la magia de este personaje? Vale la marca de despertar o conocer
        /// algún hechizo.
        /// </summary>
        public static bool MagiaDespierta(Player p)
            => p != null && (p.m_customData.ContainsKey(DespiertaKey) || Pergaminos.Known(p).Count > 0);

        public static void Despertar(Player p)
        {
            if (p == null || p.m_customData.ContainsKey(DespiertaKey)) return;
            // Marked first, so later calls are no-ops even if nothing else below runs.
            p.m_customData[DespiertaKey] = "1";
            // La lámina del Diario de mago dedicada al primer mana.
            PRIRONOR.Core.Diario.Laminas.Desbloquear(p, "pagina_mana");
            // The mana page unlocks either way. The message and chronicle entry only appear when
            // no spell is known.
            if (Pergaminos.Known(p).Count > 0) return;   // ya sabía algo: no toca más
            p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mana_awakened_no_spell"));
            PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p, "magia_despierta", "cronica_magic_awakened");
        }

        // Al fabricar la varita aprendiz (VaritaCraftPatch): despierta la magia.
        public static void AlFabricarVarita(Player p)
        {
            Despertar(p);
        }

        /// <summary>Practicando: al subir de rango en una escuela, hechizo aleatorio de esa escuela.</summary>
        public static void AlSubirRango(Player p, Escuela e, int rank)
        {
            if (!MTMagiaPlugin.AprenderRango.Value) return;
            // Any spell of that school from rank 0 up to the new rank, or another school through
            // Nuevo's fallback. Nothing happens on null.
            Spell s = Nuevo(p, e, 0, rank);
            if (s != null) Teach(p, s, Tr.Get("magia_practice_pays_off_discover_new"));
        }
    }

    /// <summary>Al fabricar (no mejorar) la varita aprendiz y tener una más en el inventario,
    /// despierta la magia.</summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class VaritaCraftPatch
    {
        /// <summary>
        /// Static count handed from Prefix to Postfix, so it assumes one craft at a time.
        /// </summary>
        private static int _antes;

        private static void Prefix(InventoryGui __instance, out bool __state)
        {
            Traverse t = Traverse.Create(__instance);
            Recipe recipe = t.Field("m_craftRecipe").GetValue<Recipe>();
            ItemDrop.ItemData upgrade = t.Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
            // Upgrades are excluded; only a fresh craft with no upgrade item counts.
            __state = upgrade == null && recipe != null && recipe.m_item != null
                      && recipe.m_item.name == "MT_VaritaAprendiz";
            if (__state) _antes = Contar(Player.m_localPlayer);
        }

        private static int Contar(Player p)
            => p == null ? 0 : p.GetInventory().GetAllItems()
                .Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MT_VaritaAprendiz");

        private static void Postfix(bool __state)
        {
            Player p = Player.m_localPlayer;
            // Awakens only when the wand count actually grew, so a craft that added no wand does
            // nothing.
            if (__state && p != null && Contar(p) > _antes)
                Aprendizaje.AlFabricarVarita(p);
        }
    }
}
