/*
 * Registers three weapon-technique status effects with Jotunn's ItemManager and defines how each
 * rewrites incoming hits. Duration and icon come from the ArtesArma definitions at registration,
 * while damage reductions are looked up again on every hit. The spear guard scales only frontal
 * hits, the club stand scales damage and removes stagger and push, and the knife counter cancels
 * one nearby melee hit and then ends.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Los efectos de técnicas de arma viajan como SE para el RPC normal y se
    // espejan en cada cliente.
    public static class SE_Armas
    {
        public static void Registrar()
        {
            Registrar<SE_GuardiaPuas>("MT_ArmaGuardiaPuas", "arma_art_spear_guard", "arma_se_spear_guard", ArteArmaId.LanzaGuardia);
            Registrar<SE_Inamovible>("MT_ArmaInamovible", "arma_art_club_stand", "arma_se_club_stand", ArteArmaId.MazaInamovible);
            Registrar<SE_Contracorte>("MT_ArmaContracorte", "arma_art_knife_parry", "arma_se_knife_parry", ArteArmaId.DagaContra);
        }

        private static void Registrar<T>(string name, string nombre, string tooltip, ArteArmaId arte)
            where T : StatusEffect
        {
            DefArteArma d = ArtesArma.Def(arte);
            T e = ScriptableObject.CreateInstance<T>();
            e.name = name;
            e.m_name = Tr.Token(nombre);
            e.m_tooltip = Tr.Token(tooltip);
            // Without a definition the effect lasts 3 seconds and the icon name is just "arma_".
            e.m_ttl = d?.Duracion ?? 3f;
            e.m_icon = MTEspadaPlugin.Icon("arma_" + d?.Clave);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(e, false));
        }

        /// <summary>
        /// A missing definition gives 0, so Modify(1f) leaves damage unchanged.
        /// </summary>
        internal static float Reduccion(ArteArmaId id) { return ArtesArma.Def(id)?.Reduccion ?? 0f; }
    }

    public class SE_GuardiaPuas : StatusEffect
    {
        public const string Name = "MT_ArmaGuardiaPuas";
        public static readonly int Hash = Name.GetStableHashCode();

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (m_character == null || hit == null) return;
            // Uses the direction to the attacker, or the reverse of the hit direction when there
            // is no attacker.
            UnityEngine.Vector3 from = attacker != null ? attacker.transform.position - m_character.transform.position : -hit.m_dir;
            from.y = 0f;
            // Tiny vectors are skipped; a dot of at least 0.34 means the source lies within about
            // 70 degrees of where the character faces.
            if (from.sqrMagnitude < 0.01f || UnityEngine.Vector3.Dot(from.normalized, m_character.transform.forward) < 0.34f) return;
            // With a reduction of 0.6, damage is multiplied by 0.4.
            hit.m_damage.Modify(1f - SE_Armas.Reduccion(ArteArmaId.LanzaGuardia));
        }
    }

    public class SE_Inamovible : StatusEffect
    {
        public const string Name = "MT_ArmaInamovible";
        public static readonly int Hash = Name.GetStableHashCode();

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null) return;
            hit.m_damage.Modify(1f - SE_Armas.Reduccion(ArteArmaId.MazaInamovible));
            hit.m_staggerMultiplier = 0f;
            hit.m_pushForce = 0f;
        }
    }

    // Contracorte: anula sólo el primer golpe cuerpo a cuerpo dentro del
    // alcance y lanza el contraataque del jugador local.
    public class SE_Contracorte : StatusEffect
    {
        public const string Name = "MT_ArmaContracorte";
        public static readonly int Hash = Name.GetStableHashCode();
        /// <summary>
        /// Per-instance flag that limits the effect to a single cancelled hit.
        /// </summary>
        private bool _usado;

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (_usado || hit == null || hit.m_ranged || attacker == null || attacker.IsDead() || !(m_character is Player p)) return;
            DefArteArma d = ArtesArma.Def(ArteArmaId.DagaContra);
            // Compares squared distances; a reach of 2 allows up to 4.
            if (d == null || (attacker.transform.position - p.transform.position).sqrMagnitude > d.Alcance * d.Alcance) return;

            _usado = true;
            hit.m_damage.Modify(0f);
            hit.m_staggerMultiplier = 0f;
            hit.m_pushForce = 0f;
            // Moves elapsed time to the duration so the effect runs out.
            m_time = m_ttl;
            // Only the local player's client launches the counterattack; on other clients the hit
            // is still cancelled.
            if (p == Player.m_localPlayer) ArmasController.Instance?.Contracorte(p, attacker, d);
        }
    }
}
