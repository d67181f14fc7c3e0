/*
 * Registers five custom skills with Jotunn's SkillManager and stores the SkillType it returns for
 * each in static fields. Names and descriptions come from I18n tokens, and icons come from PNG
 * files in a folder. Until Register runs, those five fields hold the enum's default value.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Habilidades compartidas del universo Mushoku (reserva, control, dominio, aguante y meditación).</summary>
    public static class MTSkills
    {
        /// <summary>
        /// Assigned only by Register; other code reads them to level these skills.
        /// </summary>
        public static Skills.SkillType Reserva, Control, Dominio, Meditacion, Aguante;
        /// <summary>Las magias del juego con que sube cada escuela: la elemental y la de sangre.</summary>
        public static readonly Skills.SkillType Magia = Skills.SkillType.ElementalMagic, MagiaSangre = Skills.SkillType.BloodMagic;

        /// <summary>
        /// iconDir should hold one PNG per id; a skill whose file is missing is still registered,
        /// with a null icon.
        /// </summary>
        public static void Register(string iconDir)
        {
            Reserva = Add("reserva", I18n.Tr.Token("core_skill_reserva"), I18n.Tr.Token("core_skill_reserva_d"), iconDir);
            Control = Add("control", I18n.Tr.Token("core_skill_control"), I18n.Tr.Token("core_skill_control_d"), iconDir);
            Dominio = Add("dominio", I18n.Tr.Token("core_skill_dominio"), I18n.Tr.Token("core_skill_dominio_d"), iconDir);
            Aguante = Add("aguante", I18n.Tr.Token("core_skill_aguante"), I18n.Tr.Token("core_skill_aguante_d"), iconDir);
            Meditacion = Add("meditacion", I18n.Tr.Token("core_skill_meditacion"), I18n.Tr.Token("core_skill_meditacion_d"), iconDir);
        }

        /// <summary>
        /// The identifier joins a fixed prefix and the id, e.g. «mushokutensei.core.reserva»;
        /// IncreaseStep is 1 for all five.
        /// </summary>
        static Skills.SkillType Add(string id, string name, string description, string iconDir) =>
            SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "mushokutensei.core." + id, Name = name, Description = description,
                Icon = LoadIcon(iconDir, id), IncreaseStep = 1f
            });

        /// <summary>
        /// Public, so other code can load icons the same way; it returns null instead of failing
        /// when the file is absent.
        /// </summary>
        public static Sprite LoadIcon(string iconDir, string name)
        {
            string png = System.IO.Path.Combine(iconDir, name + ".png");
            // The File.Exists check keeps a missing path from ever reaching the sprite loader.
            return System.IO.File.Exists(png) ? Jotunn.Utils.AssetUtils.LoadSpriteFromFile(png) : null;
        }
    }
}
