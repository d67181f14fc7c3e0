using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// Sleepless status: present from the first missed night, the icon shows the
    /// count. Optionally lowers skill gain, and from the third night lowers
    /// stamina regeneration.
    /// </summary>
    public class SE_Trasnochado : StatusEffect
    {
        public const string Name = "MT_Trasnochado";
        /// <summary>
        /// Must come from the same Name used at registration, or lookup and removal miss the
        /// effect.
        /// </summary>
        public static readonly int Hash = Name.GetStableHashCode();
        public int Noches; // missed nights (the icon counter reads from here)

        public static void Register(Sprite icon)
        {
            var se = ScriptableObject.CreateInstance<SE_Trasnochado>();
            se.name = Name;
            se.m_name = I18n.Tr.Token("core_se_trasnochado");
            se.m_tooltip = I18n.Tr.Token("core_se_trasnochado_tt");
            se.m_icon = icon;
            se.m_ttl = 0f; // no expiry: removed when the missed nights reset
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }

        /// <param name="noches">0 = no missed night → status off</param>
        public static void Actualizar(Player p, int noches)
        {
            var sem = p.GetSEMan();
            var se = sem.GetStatusEffect(Hash) as SE_Trasnochado;
            if (noches <= 0)
            {
                if (se != null) sem.RemoveStatusEffect(Hash, true);
                return;
            }
            if (se == null)
            {
                // The warning appears only when the status is first added, not on each refresh.
                se = sem.AddStatusEffect(Hash, true, 0, 0f, -1) as SE_Trasnochado;
                if (se != null) p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("core_no_rest_warning"));
            }
            // DescansoNocturno refreshes this every second, so the icon count follows the missed
            // nights.
            if (se != null) se.Noches = noches;
        }

        /// <summary>Skill gain is scaled down by missed nights (config toggle).</summary>
        public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
        {
            if (CoreConfig.TrasnochadoExperiencia.Value) value *= PhysicalTrainingRules.TiredEffortMult(Noches);
        }

        // The icon shows the number of missed nights.
        public override string GetIconText() => Noches > 0 ? Noches.ToString() : "";

        public override void ModifyStaminaRegen(ref float staminaRegen)
        {
            // For example, a TrasnochadoRegen of 0.3 leaves 70% of stamina regeneration.
            if (Noches >= 3) staminaRegen *= 1f - CoreConfig.TrasnochadoRegen.Value;
        }
    }
}
