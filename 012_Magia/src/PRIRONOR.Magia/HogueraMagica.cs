using HarmonyLib;
using PRIRONOR.Core.Habilidades;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Magical Campfire: the Campfire you can move anywhere and that keeps burning by itself.</summary>
    public static class HogueraMagica
    {
        /// <summary>ZDO key that identifies a fire created by the spell (and it is saved with the world).</summary>
        public const string Flag = "MT_HogueraMagica";
        private const float CostoExtra = 10f;
        private const float Espera = 60f;
        private static float _listaEn;

        /// <summary>Firewood the campfire starts with: one plus the fire school rank.</summary>
        public static float Lena(Player p)
        {
            // Example: fire rank 2 gives 3 firewood.
            return 1f + Escuelas.Rank(p, Escuela.Fuego);
        }

        /// <summary>Extra cost and a minute between uses.</summary>
        public static bool PuedeCrear(Player p)
        {
            // The cooldown is a single static value for the whole game session, not one per
            // player.
            if (Time.time < _listaEn)
            {
                p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("magia_campfire_wait", Mathf.CeilToInt(_listaEn - Time.time)));
                return false;
            }
            if (p.GetEitr() < CostoExtra)
            {
                p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("magia_campfire_no_mana"));
                return false;
            }
            // Eitr is spent and the cooldown started only after both checks pass.
            p.UseEitr(CostoExtra);
            _listaEn = Time.time + Espera;
            return true;
        }

        public static void Marcar(GameObject go, Fireplace fp, Player p)
        {
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            // Objects without a network view or ZDO are left unmarked and keep normal behaviour.
            if (zdo == null) return;
            zdo.Set(Flag, true);
            // The starting firewood is capped at the fireplace's maximum fuel.
            if (fp != null) zdo.Set(ZDOVars.s_fuel, Mathf.Min(fp.m_maxFuel, Lena(p)));
            PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p, "hoguera_magica", "cronica_campfire_created");
        }
    }

    /// <summary>A destroyed magical Campfire doesn't drop the materials of the Campfire.</summary>
    [HarmonyPatch(typeof(Piece), "DropResources")]
    public static class HogueraMagicaSinMaterialesPatch
    {
        private static bool Prefix(Piece __instance)
        {
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // Returning false skips the original DropResources, so flagged pieces drop nothing;
            // pieces without a ZDO or flag drop as usual.
            return zdo == null || !zdo.GetBool(HogueraMagica.Flag);
        }
    }
}
