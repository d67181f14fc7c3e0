/*
 * A hidden status effect that makes sword attacks cost less stamina. Register creates it with no
 * name and no time limit and adds it through Jotunn. Apply adds it to a player who lacks it, and
 * the controller calls Apply every two seconds, so a removed copy comes back. The stamina cut
 * scales with the player's Espada style rank.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Efecto permanente de los estilos: reduce el aguante de los ataques con espada
    public class SE_Estilos : StatusEffect
    {
        public static readonly int Hash = "MT_Estilos".GetStableHashCode();
        public const string Name = "MT_Estilos";

        public static void Register()
        {
            SE_Estilos se = ScriptableObject.CreateInstance<SE_Estilos>();
            se.name = Name;
            se.m_name = "";
            se.m_ttl = 0f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }

        public static void Apply(Player p)
        {
            if (!p.GetSEMan().HaveStatusEffect(Hash))
            {
                p.GetSEMan().AddStatusEffect(Hash, resetTime: false);
            }
        }

        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            if (m_character is Player p && p.GetCurrentWeapon()?.m_shared.m_skillType == Skills.SkillType.Swords)
            {
                // Rank 2 gives a 9% cut (stamina × 0.91), and rank 6 gives 20%. The check applies
                // only while a sword is equipped.
                staminaUse *= 1f - Estilos.Scale(Estilos.BonusRank(p, Estilo.Espada), 0.03f, 0.12f, 0.20f);
            }
        }
    }
}
