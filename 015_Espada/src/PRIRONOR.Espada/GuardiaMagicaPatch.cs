/*
 * Runs before Character.RPC_Damage for hits on the local player that count as magic. When the
 * spell-cut passive applies, or the Remolino window is still open, all damage is zeroed and a cut
 * effect plays toward the source. Otherwise the Norte or Tormenta posture cuts the damage to 75%.
 */
using HarmonyLib;
using PRIRONOR.Core.Barra;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Guardia del espadachín contra la magia: Norte y Tormenta reducen el daño mágico, y el corte
    // de hechizo lo anula por completo.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class GuardiaMagicaPatch
    {
        /// <summary>
        /// The time before which the dispel message is not shown again; it allows at most one
        /// message every 1.5 s.
        /// </summary>
        static float _avisoListo;

        /// <summary>
        /// A hit counts as magic by skill, or when its elemental sum is positive and at least its
        /// physical total. For example, 20 fire and 10 slash is magic, but 10 fire and 20 slash is
        /// not.
        /// </summary>
        static bool EsMagia(HitData h)
        {
            if (h.m_skill == Skills.SkillType.ElementalMagic || h.m_skill == Skills.SkillType.BloodMagic)
                return true;
            var d = h.m_damage;
            float mag = d.m_fire + d.m_frost + d.m_lightning + d.m_spirit + d.m_poison;
            return mag > 0f && mag >= d.GetTotalPhysicalDamage();
        }

        static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Skips hits whose original method another prefix has already cancelled.
            if (!__runOriginal) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (__instance != p || hit is null || p.IsDead()) return;
            // Hits with no damage and hits the player caused are ignored.
            if (hit.GetTotalDamage() <= 0f || hit.GetAttacker() == p) return;
            if (!EsMagia(hit)) return;
            if (p.GetSEMan() is not SEMan se) return;
            bool estocada = PasivasEspada.CortaHechizo(p);
            // Poco después de un Remolino el hechizo también se anula.
            bool remolinoTardio = Time.time < RemolinoCargas.BloqueoHasta;
            if (estocada || remolinoTardio)
            {
                Character cTajo = hit.GetAttacker();
                // Points toward the attacker or, with none, against the hit direction. If that is
                // nearly zero, it uses the player's facing.
                Vector3 dirTajo = cTajo != null
                    ? cTajo.GetCenterPoint() - p.GetCenterPoint() : -hit.m_dir;
                if (dirTajo.sqrMagnitude < 0.01f) dirTajo = p.transform.forward;
                dirTajo.Normalize();
                Vector3 frente = p.GetCenterPoint() + dirTajo * 1.2f;
                // A factor of 0 clears every damage type. The return below keeps the posture
                // reduction from also applying.
                hit.m_damage.Modify(0f);
                TajoAnillo.HechizoCortado(frente, dirTajo, 1f);
                if (Time.time >= _avisoListo)
                {
                    _avisoListo = Time.time + 1.5f;
                    p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("espada_spell_dispelled"));
                }
                return;
            }
            if (se.HaveStatusEffect(SE_PosturaNorte.Hash) || se.HaveStatusEffect(SE_PosturaTormenta.Hash))
                hit.m_damage.Modify(0.75f);
        }
    }
}
