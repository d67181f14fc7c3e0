using System;
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Especialidades
{
    /// <summary>Las especialidades del personaje: cada una tiene un nivel que sale de las habilidades que usa,
    /// un rango según ese nivel y un bono de aprendizaje sobre esas habilidades</summary>
    public static class Especialidades
    {
        // Otros módulos pueden registrar una función que aporte un nivel de magia de ataque o de soporte
        public static Func<Player, float> AttackMagicLevel;
        public static Func<Player, float> SupportMagicLevel;

        /// <summary>
        /// Built from the enum, so a new Especialidad automatically joins the bonus and rank
        /// checks. Any value not named in a switch below falls into the explorer branch.
        /// </summary>
        public static readonly Especialidad[] All = (Especialidad[])Enum.GetValues(typeof(Especialidad));

        // Las habilidades del juego que cuentan como magia de ataque y de soporte
        public static readonly List<Skills.SkillType> AttackMagic = new List<Skills.SkillType>
        {
            Skills.SkillType.ElementalMagic
        };

        public static readonly List<Skills.SkillType> SupportMagic = new List<Skills.SkillType>
        {
            Skills.SkillType.BloodMagic
        };

        // La Stamina extra por rango de espada, según la configuración
        public static Func<Player, int> RangoEspada;
        /// <summary>
        /// With no RangoEspada registered, this gives 0 extra Stamina. Example: rank 3 with 5 per
        /// rank gives 15.
        /// </summary>
        public static float StaminaEspada(Player p) => (RangoEspada?.Invoke(p) ?? 0) * CoreConfig.StaminaPorRangoEspada.Value;
        private static string[] Ranks => Rangos.Names;

        /// <summary>El nivel 0-100 de una especialidad, ponderando las habilidades que usa (de cada familia, la mejor)</summary>
        public static float Level(Player p, Especialidad e)
        {
            // De una familia de habilidades cuenta la MEJOR; sin ninguna, 0
            float Mejor(IEnumerable<Skills.SkillType> familias) => familias
                .Select(f => p.GetSkillLevel(f))
                .DefaultIfEmpty(0f).Max();

            float melee = Mejor(BodyLevel.MeleeWeapons);
            float level;
            switch (e)
            {
                // The weights in each branch add up to 1, so skills in 0-100 give a level in
                // 0-100. Example: melee 60, Dominio 40, Blocking 20 gives 30 + 12 + 4 = 46.
                case Especialidad.Espada:      level = 0.5f * melee + 0.3f * p.GetSkillLevel(MTSkills.Dominio) + 0.2f * p.GetSkillLevel(Skills.SkillType.Blocking); break;
                // The registered function competes with the best game skill. The larger of the two
                // counts; they are not added.
                case Especialidad.Magia:       level = 0.5f * Mathf.Max(Mejor(AttackMagic), AttackMagicLevel?.Invoke(p) ?? 0f) + 0.25f * p.GetSkillLevel(MTSkills.Reserva) + 0.25f * p.GetSkillLevel(MTSkills.Control); break;
                case Especialidad.Soporte:     level = 0.6f * Mathf.Max(Mejor(SupportMagic), SupportMagicLevel?.Invoke(p) ?? 0f) + 0.2f * p.GetSkillLevel(MTSkills.Control) + 0.2f * p.GetSkillLevel(MTSkills.Meditacion); break;
                case Especialidad.Tanque:      level = 0.5f * p.GetSkillLevel(Skills.SkillType.Blocking) + 0.25f * p.GetSkillLevel(MTSkills.Dominio) + 0.25f * melee; break;
                default:                       level = 0.25f * p.GetSkillLevel(Skills.SkillType.Run) + 0.15f * p.GetSkillLevel(Skills.SkillType.Jump) + 0.15f * p.GetSkillLevel(Skills.SkillType.Swim) + 0.2f * p.GetSkillLevel(Skills.SkillType.Sneak) + 0.25f * Mejor(BodyLevel.RangedWeapons); break;
            }
            // The clamp catches registered functions that return values outside 0-100.
            return Mathf.Clamp(level, 0f, 100f);
        }

        /// <summary>Qué habilidades cuenta una especialidad para el bono de aprendizaje</summary>
        public static bool Uses(Especialidad e, Skills.SkillType s)
        {
            // These skills must match the ones Level reads. Otherwise a skill raises the level
            // without earning its bonus, or the reverse.
            switch (e)
            {
                case Especialidad.Espada:      return Array.IndexOf(BodyLevel.MeleeWeapons, s) >= 0 || s == MTSkills.Dominio || s == Skills.SkillType.Blocking;
                case Especialidad.Magia:       return AttackMagic.Contains(s) || s == MTSkills.Reserva || s == MTSkills.Control;
                case Especialidad.Soporte:     return SupportMagic.Contains(s) || s == MTSkills.Control || s == MTSkills.Meditacion;
                case Especialidad.Tanque:      return s == Skills.SkillType.Blocking || s == MTSkills.Dominio || Array.IndexOf(BodyLevel.MeleeWeapons, s) >= 0;
                default:                       return s == Skills.SkillType.Run || s == Skills.SkillType.Jump || s == Skills.SkillType.Swim || s == Skills.SkillType.Sneak || Array.IndexOf(BodyLevel.RangedWeapons, s) >= 0;
            }
        }

        /// <summary>Bono de aprendizaje sobre las habilidades ligadas, según el nivel de la especialidad</summary>
        public static float XpBonus(float level)
        {
            // Example: level 45 gives 0.08, which is 8% more skill gain.
            if (level >= 70f) return 0.10f;
            if (level >= 40f) return 0.08f;
            if (level >= 10f) return 0.05f;
            return 0f;
        }

        public static int RankIndex(float level)
        {
            // From 0-14 the rank is 0, from 15-29 it is 1, and so on up to 75-89, which is 5; 90
            // or more is 6. Ranks therefore needs at least seven names. Example: 44 gives
            // floor(2.93) = 2.
            if (level >= 90f) return 6;
            return Mathf.Clamp(Mathf.FloorToInt(level / 15f), 0, 5);
        }

        public static string RankName(float level) => Ranks[RankIndex(level)];

        public static string Title(Especialidad e, float level)
        {
            string rank = RankName(level);
            switch (e)
            {
                case Especialidad.Tanque:   return Tr.Get("core_shield", rank);
                case Especialidad.Explorador: return Tr.Get("core_path", rank);
                default: return rank;
            }
        }

        public static string DisplayName(Especialidad e)
        {
            switch (e)
            {
                case Especialidad.Espada:   return Tr.Get("core_sword");
                case Especialidad.Magia:    return Tr.Get("core_magic");
                case Especialidad.Soporte:  return Tr.Get("core_support");
                case Especialidad.Tanque:   return Tr.Get("core_tank");
                default:                    return Tr.Get("core_explorer");
            }
        }
    }

    /// <summary>El bono de aprendizaje del jugador local: el mayor de las especialidades que usan la habilidad</summary>
    [HarmonyLib.HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    public static class SpecialtyXpPatch
    {
        /// <summary>
        /// The highest bonus among the specialties that use the skill wins; bonuses are not summed.
        /// Example: Blocking with Espada at 46 (0.08) and Tanque at 75 (0.10) multiplies factor by
        /// 1.10.
        /// </summary>
        private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            Player p = Player.m_localPlayer;
            // Skills belonging to other players or creatures keep their normal gain.
            if (p == null || (UnityEngine.Object)__instance.gameObject != (UnityEngine.Object)p.gameObject) return;
            float bono = 0f;
            foreach (Especialidad e in Especialidades.All)
            {
                if (Especialidades.Uses(e, skillType))
                    bono = Mathf.Max(bono, Especialidades.XpBonus(Especialidades.Level(p, e)));
            }
            factor *= 1f + bono;
        }
    }

    /// <summary>Cada 5 segundos avisa de las subidas de rango de cada especialidad.</summary>
    public class EspecialidadesController : MonoBehaviour
    {
        private float _timer;
        private readonly Dictionary<Especialidad, int> _lastRanks = new Dictionary<Especialidad, int>();
        private Player _player;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Clearing _player makes a player who comes back count as new, so ranks earned while
            // away are not announced.
            if (p == null) { _player = null; return; }
            _timer += Time.deltaTime;
            if (_timer < 5f) return;
            _timer = 0f;
            // On the first tick for a player, ranks are only recorded. This stops a freshly loaded
            // character from getting a message for every rank it already has.
            bool nuevoJugador = p != _player;
            _player = p;
            foreach (Especialidad e in Especialidades.All)
            {
                float lv = Especialidades.Level(p, e);
                int idx = Especialidades.RankIndex(lv);
                if (!nuevoJugador && _lastRanks.TryGetValue(e, out int prev) && idx > prev && lv >= 15f)
                    p.Message(MessageHud.MessageType.Center, Tr.Get("core_specialty_rank_up", Especialidades.DisplayName(e), Especialidades.Title(e, lv)));
                // The rank is stored even when it drops, so climbing back up is announced again.
                _lastRanks[e] = idx;
            }
            Gremio.Tick(p); // con la misma cadencia
        }
    }
}
