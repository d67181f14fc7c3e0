using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using PRIRONOR.Core;
using static PRIRONOR.Core.Campos;
using static PRIRONOR.Core.CoreConfig;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Habilidades;

namespace PRIRONOR.Core.Touki
{
    /// <summary>El Ojo del Titán como arte más del tōki: la barra lo resuelve por su id (sin conocer al mod).</summary>
    public sealed class ArteTercerOjo : Habilidad
    {
        /// <summary>
        /// The id is both the key in the universal arts registry and the icon file name looked up
        /// under the Diario art folder.
        /// </summary>
        public const string Id = "tercer_ojo";
        /// <summary>
        /// Key in the character's custom data. Only its presence is read, so the notice runs once
        /// per character.
        /// </summary>
        private const string KeyAprendido = "MT.Core.TercerOjoAprendido";
        private static Sprite _icono;
        private static bool _iconoProbado;

        public static readonly ArteTercerOjo Instancia = new ArteTercerOjo();

        private ArteTercerOjo()
        {
            Clave = Id;
            Activacion = Habilidades.Activacion.Postura;
            // These 10 tōki and 15 mana are repeated as literals in Detalle, so change both
            // together.
            Toki = 10f;
            Mana = 15f;
            ModoToki = Habilidades.ModoToki.PorSegundo;
            Color = TercerOjo.Rojo;
        }

        public override string Familia { get { return "core"; } }
        public override string Nombre { get { return Tr.Get("core_third_eye"); } }
        public override string Descripcion { get { return Tr.Get("core_third_eye_d"); } }
        public override Sprite Icono { get { return IconoOjo(); } }

        public override string Detalle(Player p)
        {
            return Tr.Get("core_third_eye_cost", 10f, 15f, TercerOjoRules.Espera(GritoAgonico.Nivel(p)));
        }

        public override bool Conoce(Player p)
        {
            return TercerOjoRules.Conoce(GritoAgonico.Nivel(p));
        }

        public override float EnfriamientoPara(Player p)
        {
            return TercerOjoRules.Espera(GritoAgonico.Nivel(p));
        }

        protected override string TextoSinMana() { return Tr.Get("core_third_eye_no_strength"); }

        protected override string AvisoEspera(int segundos) { return null; }

        protected override bool Abierta(Player p) { return TercerOjo.Abierto(p); }

        protected override void Cerrar(Player p) { TercerOjo.Cerrar(p); }

        public override void Lanzar(Player p, bool conToki, Projectile flecha)
        {
            TercerOjo.Abrir(p, GritoAgonico.Nivel(p));
        }

        /// <summary>El icono del Ojo, de la carpeta de artes del Diario.</summary>
        private static Sprite IconoOjo()
        {
            // The first lookup is cached even when it yields null, so an empty folder or a missing
            // file is never retried this session.
            if (_iconoProbado) return _icono;
            _iconoProbado = true;
            if (!string.IsNullOrEmpty(Arte.Dir)) _icono = MTSkills.LoadIcon(Arte.Dir, Id);
            return _icono;
        }

        public static void Registrar()
        {
            ArtesUniversales.Registrar(Id, Instancia);
        }

        /// <summary>
        /// El aviso de «ya conoces el Tercer Ojo» y la entrada en la Crónica del
        /// Diario, una vez por personaje, cuando ya lo conoce.
        /// </summary>
        public static void Revisar(Player p)
        {
            if (p == null || p.m_customData.ContainsKey(KeyAprendido)) return;
            if (!Instancia.Conoce(p)) return;
            // The mark is written before the message and the chronicle entry, so a later tick
            // never shows them twice.
            p.m_customData[KeyAprendido] = "1";
            p.Message(MessageHud.MessageType.Center, Tr.Get("core_third_eye_learned", MTKeys.Rueda.Value), 0, null);
            Cronica.Anotar(p, "cronica_third_eye_learned");
        }
    }

    /// <summary>El tōki como multiplicador de daño: armas (por tipo) y puños propios.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class OutgoingDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var p = Player.m_localPlayer;
            // Runs for every damaged character but only acts on hits by the local player on
            // someone else. Self-hits are skipped.
            if (p == null || hit == null || ReferenceEquals(__instance, p) || !ReferenceEquals(hit.GetAttacker(), p)) return;

            int level = ToukiRules.Level(p);
            if (level <= 0) return;

            float weaponMult = WeaponMultiplier(hit);
            // Leaving here before the mantle block means weapons with no bonus never spend mantle
            // charge.
            if (weaponMult <= 0f) return;   // tipo de arma sin beneficio (magia, pico…)

            // La intensidad pasiva del tōki entra siempre; el manto suma la suya (pagando el
            // golpe si está activo) y entrena el dominio.
            float intensidad = SE_ToukiPasivo.Dano(level);
            float manto = Manto.Factor(p);
            // With the mantle inactive but a factor above zero, the bonus comes free. When active,
            // the hit must manage to spend charge, or it gets only the passive intensity.
            if (manto > 0f && (!Manto.Active || Manto.Spend(p, CostoGolpe.Value, true) > 0f))
            {
                intensidad += level * ToukiRules.Intensidad() * manto * DanoPorNivel.Value;
                intensidad += manto * DanoPorRangoEspada.Value * (Especialidades.Especialidades.RangoEspada?.Invoke(p) ?? 0);
                Manto.TrainDominio(p, DominioPorGolpe.Value);
            }

            // Bare fists get a bonus *blunt* hit that grows with tōki level and the Unarmed skill.
            if (hit.m_skill == Skills.SkillType.Unarmed && EsPunoDesnudo(p))
                hit.m_damage.m_blunt += level * (1.5f + 0.035f * p.GetSkillLevel(Skills.SkillType.Unarmed));

            // Only blunt, slash and pierce are scaled, and elemental damage is left as is.
            // Intensity 0.5 with bows (0.8) and PoderDano 1 gives a factor of 1.4.
            float factor = 1f + intensidad * weaponMult * Ritmo.PoderDano(p);
            hit.m_damage.m_blunt *= factor;
            hit.m_damage.m_slash *= factor;
            hit.m_damage.m_pierce *= factor;
        }

        /// <summary>
        /// Los puños *desnudos*: sin arma en mano, o con el arma de puños por defecto.
        /// </summary>
        private static bool EsPunoDesnudo(Player p)
        {
            var cur = p.GetCurrentWeapon();
            return cur == null || (p.m_unarmedWeapon != null && cur == p.m_unarmedWeapon.m_itemData);
        }

        private static float WeaponMultiplier(HitData hit)
        {
            switch (hit.m_skill)
            {
                case Skills.SkillType.Unarmed: return PunosExtra.Value;                                // bare-fist / claw punch → extra strength
                case Skills.SkillType.Axes:
                case Skills.SkillType.Swords:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Knives:                  return 1f;                              // blades & blunt → baseline
                case Skills.SkillType.Bows:                    return 0.8f;                            // bows → slightly less
                case Skills.SkillType.Crossbows:               return 0.6f;                            // crossbows → less
                default:                                       return 0f;                              // unlisted → no bonus
            }
        }
    }

    /// <summary>Tōki on tools: harvesting (trees/logs/rocks/ore) and damaging buildings/doors — plain weapons, no skill ladder.</summary>
    [HarmonyPatch]
    public static class ObjectDamagePatch
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var t in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible), typeof(WearNTear) })
            {
                var m = HarmonyLib.AccessTools.Method(t, "Damage", new[] { typeof(HitData) });
                // Types without a Damage(HitData) method are skipped rather than failing the
                // patch.
                if (m != null) yield return m;
            }
        }

        static void Prefix(object __instance, HitData hit)
        {
            var p = Player.m_localPlayer;
            // Unlike the character patch there is no self check. Only the attacker must be the
            // local player.
            if (p == null || hit == null || !ReferenceEquals(hit.GetAttacker(), p)) return;

            int level = ToukiRules.Level(p);
            if (level <= 0) return;
            // For buildings the config share is clamped to 0..1. At 0, tōki does nothing to them,
            // harvesting included.
            float factorConstr = __instance is WearNTear ? Mathf.Clamp01(TokiConstrucciones.Value) : 1f;
            if (factorConstr <= 0f) return;

            // Physical damage also harvests: the chop and pickaxe channels are raised to a capped share of it,
            // and the tool tier rises with the tōki level.
            float basePhysical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (basePhysical > 0f)
            {
                // The rate is capped at 1 before the building share applies. With base 0.2, 0.1
                // per level and level 3 the rate is 0.5, so 40 physical raises chop and pickaxe to
                // at least 20.
                float rate = Mathf.Min(1f, TalarBase.Value + level * TalarPorNivel.Value) * factorConstr;
                // Max keeps any higher tool damage the hit already had.
                hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, basePhysical * rate);
                hit.m_damage.m_pickaxe = Mathf.Max(hit.m_damage.m_pickaxe, basePhysical * rate);
                // Integer division means levels 1, 2, 3 and 4 give tiers 1, 2, 2 and 3. An
                // existing higher tier is kept.
                hit.m_toolTier = (short)Mathf.Max(hit.m_toolTier, 1 + level / 2);
            }

            float manto = Manto.Factor(p);
            if (manto <= 0f) return;                                      // sin manto, solo el talado

            // Con el manto activo el golpe paga medio coste; si no alcanza, no hay extra.
            if (Manto.Active && Manto.Spend(p, CostoGolpe.Value * 0.5f, true) <= 0f) return;

            // Applied after the harvest raise, so the raised chop and pickaxe are multiplied as
            // well.
            float mult = 1f + level * manto * DanoObjetosPorNivel.Value * factorConstr;
            hit.m_damage.m_chop *= mult;
            hit.m_damage.m_pickaxe *= mult;
            hit.m_damage.m_blunt *= mult;
            hit.m_damage.m_slash *= mult;
            hit.m_damage.m_pierce *= mult;
        }
    }
}
