/*
 * Registers the sword's status effects with Jotunn: ten stances, eight passives and six debuffs.
 * It also puts a stance on the player when a technique fires and strips stances that should no
 * longer be active. AplicarPostura looks up the stance hash in the technique's definition and
 * takes the duration from that definition, falling back to the registered effect's ttl. It then
 * adds the effect and overwrites its ttl. Revisar is the counterpart that removes stances when the
 * player is unarmed, dead or the stance has no positive ttl. Every stance derives from
 * SE_PosturaBase, which adds a speed and physical-damage bonus while Manto is active.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Registra los status effects de las técnicas (posturas, pasivas y debuffs)
    /// y aplica posturas y marcas.
    /// </summary>
    public static class SE_Tecnicas
    {
        /// <summary>
        /// Custom-data keys on the player that Revisar deletes on every call, whatever the player's
        /// state.
        /// </summary>
        const string KeyOf = "mt_postura_of";
        const string KeyDef = "mt_postura_def";

        /// <summary>
        /// Each name string must equal the matching class's Name constant, because lookups use
        /// Name.GetStableHashCode(). For example, "MT_PosturaViento" is the string behind
        /// SE_PosturaViento.Hash. The stance ttl values here only matter when a technique's own
        /// Duracion is not positive (see Duracion).
        /// </summary>
        public static void Register()
        {
            RegisterSE<SE_PosturaViento>("MT_PosturaViento", Tr.Get("espada_postura_viento"), Tr.Get("espada_postura_viento_d"), ttl: 12f, icon: MTEspadaPlugin.Icon("tecnica_air_slash"));
            RegisterSE<SE_PosturaNorte>("MT_PosturaNorte", Tr.Get("espada_postura_norte"), Tr.Get("espada_postura_norte_d"), ttl: 14f, icon: MTEspadaPlugin.Icon("tecnica_north_whirl"));
            RegisterSE<SE_PosturaSupersonica>("MT_PosturaSupersonica", Tr.Get("espada_postura_supersonica"), Tr.Get("espada_postura_supersonica_d"), ttl: 12f, icon: MTEspadaPlugin.Icon("tecnica_supersonic"));
            RegisterSE<SE_PosturaAgua>("MT_PosturaAgua", Tr.Get("espada_postura_agua"), Tr.Get("espada_postura_agua_d"), ttl: 14f, icon: MTEspadaPlugin.Icon("tecnica_river_cut"));
            RegisterSE<SE_PosturaLuna>("MT_PosturaLuna", Tr.Get("espada_postura_luna"), Tr.Get("espada_postura_luna_d"), ttl: 14f, icon: MTEspadaPlugin.Icon("tecnica_crescent_moon"));
            RegisterSE<SE_PosturaLuz>("MT_PosturaLuz", Tr.Get("espada_postura_luz"), Tr.Get("espada_postura_luz_d"), ttl: 15f, icon: MTEspadaPlugin.Icon("tecnica_long_sword_light"));
            RegisterSE<SE_PosturaEstocada>("MT_PosturaEstocada", Tr.Get("espada_postura_estocada"), Tr.Get("espada_postura_estocada_d"), ttl: 12f, icon: MTEspadaPlugin.Icon("tecnica_wind_thrust"));
            RegisterSE<SE_PosturaCorteHechizo>("MT_PosturaCorteHechizo", Tr.Get("espada_postura_corte_hechizo"), Tr.Get("espada_postura_corte_hechizo_d"), ttl: 8f, icon: MTEspadaPlugin.Icon("tecnica_spell_cut"));
            RegisterSE<SE_PosturaCorriente>("MT_PosturaCorriente", Tr.Get("espada_postura_corriente"), Tr.Get("espada_postura_corriente_d"), ttl: 14f, icon: MTEspadaPlugin.Icon("tecnica_current_dance"));
            RegisterSE<SE_PosturaTormenta>("MT_PosturaTormenta", Tr.Get("espada_postura_tormenta"), Tr.Get("espada_postura_tormenta_d"), ttl: 14f, icon: MTEspadaPlugin.Icon("tecnica_steel_storm"));

            // Passives are registered with ttl 0, so they have no countdown, and Revisar would
            // remove any of them that appeared in the stance list.
            RegisterSE<SE_PasoViento>("MT_PasivaPasoViento", Tr.Get("espada_tech_wind_step"), Tr.Get("espada_tech_wind_step_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_wind_step"));
            RegisterSE<SE_FiloSangrante>("MT_PasivaFiloSangrante", Tr.Get("espada_tech_bleeding_edge"), Tr.Get("espada_tech_bleeding_edge_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_bleeding_edge"));
            RegisterSE<SE_Nagare>("MT_PasivaNagare", Tr.Get("espada_tech_flow"), Tr.Get("espada_tech_flow_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_flow"));
            RegisterSE<SE_RupturaMana>("MT_PasivaRupturaMana", Tr.Get("espada_tech_mana_break"), Tr.Get("espada_tech_mana_break_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_mana_break"));
            RegisterSE<SE_LuchaDesesperada>("MT_PasivaLuchaDesesperada", Tr.Get("espada_tech_last_stand"), Tr.Get("espada_tech_last_stand_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_last_stand"));
            RegisterSE<SE_GolpeCerteo>("MT_PasivaGolpeCerteo", Tr.Get("espada_tech_true_strike"), Tr.Get("espada_tech_true_strike_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_true_strike"));
            RegisterSE<SE_FiloAcero>("MT_PasivaFiloAcero", Tr.Get("espada_tech_steel_edge"), Tr.Get("espada_tech_steel_edge_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_steel_edge"));
            RegisterSE<SE_GuardiaHierro>("MT_PasivaGuardiaHierro", Tr.Get("espada_tech_iron_guard"), Tr.Get("espada_tech_iron_guard_d"), 0, icon: MTEspadaPlugin.Icon("tecnica_iron_guard"));

            // These two debuffs take the default ttl of 7 seconds.
            RegisterSE<SE_Desgarrado>("MT_Desgarrado", Tr.Get("espada_debuff_desgarrado"), Tr.Get("espada_debuff_desgarrado_d"));
            RegisterSE<SE_Desorientado>("MT_Desorientado", Tr.Get("espada_debuff_desorientado"), Tr.Get("espada_debuff_desorientado_d"));
            RegisterSE<SE_Concusion>("MT_Concusion", Tr.Get("espada_debuff_concusion"), Tr.Get("espada_debuff_concusion_d"), ttl: 6f);
            RegisterSE<SE_Torrente>("MT_Torrente", Tr.Get("espada_debuff_torrente"), Tr.Get("espada_debuff_torrente_d"), ttl: 8f);
            RegisterSE<SE_HendiduraLunar>("MT_HendiduraLunar", Tr.Get("espada_debuff_hendidura"), Tr.Get("espada_debuff_hendidura_d"), ttl: 8f);
            RegisterSE<SE_CegueraRadiante>("MT_CegueraRadiante", Tr.Get("espada_debuff_ceguera"), Tr.Get("espada_debuff_ceguera_d"), ttl: 10f);
        }

        /// <summary>
        /// Builds a fresh ScriptableObject of type T, fills in name, display text, tooltip, ttl and
        /// icon, and hands it to Jotunn's ItemManager.
        /// </summary>
        static void RegisterSE<T>(string name, string display, string tooltip, float ttl = 7f, Sprite icon = null) where T : StatusEffect
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = display;
            se.m_tooltip = tooltip;
            se.m_ttl = ttl;
            se.m_icon = icon;
            // fixReference: false tells Jotunn not to resolve mock references on this effect.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }

        /// <summary>El hash de la postura que da cada técnica.</summary>
        public static int HashDe(Tecnica t) => Tecnicas.Def(t)?.Postura ?? 0;

        /// <summary>
        /// Quita las posturas que ya no tocan: sin arma, muerto o sin tiempo.
        /// </summary>
        public static void Revisar(Player p)
        {
            if (p == null) return;
            SEMan man = p.GetSEMan();
            if (man == null) return;

            // The keys are cleared before the armed check, so they are gone even when the player
            // keeps their stance.
            p.m_customData.Remove(KeyOf);
            p.m_customData.Remove(KeyDef);

            // Stances are kept only while Maestria reports the player armed and the player is
            // alive.
            bool quiere = Maestria.Armed(p) && !p.IsDead();

            // Only techniques listed in Tecnicas.ConPostura are checked. A present stance is
            // removed if it is no longer wanted or its ttl is zero or negative. Otherwise it is
            // left to expire on its own timer.
            foreach (DefTecnica t in Tecnicas.ConPostura)
            {
                int hash = t.Postura;
                StatusEffect se = man.GetStatusEffect(hash);
                if (se != null && (!quiere || se.m_ttl <= 0f))
                    man.RemoveStatusEffect(hash, true);
            }
        }

        /// <summary>Vida de la postura: la de la técnica, o la de su status effect.</summary>
        public static float Duracion(Tecnica t)
        {
            // The definition's Duracion wins when it is positive. Otherwise the registered
            // effect's ttl from ObjectDB is used; for LunaCreciente that would be 14. The result
            // is 0 when neither exists, which makes AplicarPostura do nothing.
            DefTecnica tecnica = Tecnicas.Def(t);
            if (tecnica != null && tecnica.Duracion > 0f) return tecnica.Duracion;
            StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(HashDe(t)) : null;
            return se != null ? se.m_ttl : 0f;
        }

        public static void AplicarPostura(Player p, Tecnica t)
        {
            if (p == null || p.IsDead()) return;
            SEMan man = p.GetSEMan();
            if (man == null) return;

            // A hash of 0 means the technique has no definition or no stance.
            int hash = HashDe(t);
            if (hash == 0) return;
            float dur = Duracion(t);
            if (dur <= 0f) return;

            // The true argument asks SEMan to reset the time of an instance that is already
            // running, so recasting restarts the stance.
            StatusEffect nuevo = man.AddStatusEffect(hash, true, 0, 0f, -1);
            // Overwriting ttl on the returned instance makes the technique's duration win over the
            // registered default. If the add returns null, the ttl is left untouched.
            if (nuevo != null) nuevo.m_ttl = dur;

            // The effect is fetched again from the manager rather than taken from nuevo. Charges
            // are set only for RemolinoNorte, so SE_PosturaTormenta keeps Cargas at 0 and shows
            // seconds. The charge count drives both the icon text and the top-left message.
            if (t == Tecnica.RemolinoNorte && man.GetStatusEffect(hash) is SE_PosturaNorte norte)
            {
                int cargas = RemolinoCargas.Cargas(p);
                norte.Cargas = cargas;
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("espada_whirl_charged", cargas));
            }

            // The activation ring and swirl are drawn only when the technique has a definition and
            // the EfectosTajo config is on. They are centred one unit above the player's position.
            DefTecnica def = Tecnicas.Def(t);
            if (def != null && MTEspadaPlugin.EfectosTajo.Value)
            {
                Vector3 pecho = p.transform.position + Vector3.up * 1.0f;
                TajoAnillo.Onda(pecho, p.transform.forward, def.Color, 1.6f);
                TrazosViento.Giro(pecho, 1.3f, 5, 1f, Color.Lerp(def.Color, Color.white, 0.25f), 0.9f);
            }
        }

        /// <summary>
        /// Does nothing for a null or dead target. The swirl is shown first, then the definition's
        /// Marcar applies the debuff using the weapon damage. A null definition skips both.
        /// </summary>
        public static void AplicarDebuff(Character target, Tecnica t, float weaponDmg)
        {
            if (target == null || target.IsDead()) return;

            DefTecnica def = Tecnicas.Def(t);
            if (def != null && MTEspadaPlugin.EfectosTajo.Value)
                TrazosViento.Rizos(target.GetCenterPoint(), Vector3.up, 3, def.Color, 0.9f);

            def?.Marcar(target, weaponDmg);
        }
    }

    /// <summary>Postura de técnica. El icono marca los segundos que le quedan.</summary>
    public abstract class SE_PosturaBase : StatusEffect
    {
        /// <summary>
        /// Static and read from Manto.Active, so the bonus does not depend on which character holds
        /// the stance.
        /// </summary>
        protected static bool Toki => Manto.Active;
        protected abstract Tecnica Pasiva { get; }

        /// <summary>
        /// Shows whole seconds left, rounded up. With ttl 12 and m_time 10.2, 1.8 remains and the
        /// icon shows "2". It shows an empty string when there is no ttl or the time has run out.
        /// </summary>
        public override string GetIconText()
        {
            float resta = m_ttl > 0 ? m_ttl - m_time : 0;
            return resta > 0 ? Mathf.CeilToInt(resta).ToString() : "";
        }

        /// <summary>
        /// Subclasses call this first and then multiply. With Manto active, SE_PosturaViento gives
        /// 1.10 × 1.15 = 1.265 times speed.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (Toki) speed *= 1.10f;
        }

        /// <summary>
        /// Only the five physical damage types are scaled by 1.15. Elemental and spirit damage are
        /// unchanged, and nothing happens while Manto is inactive.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            if (!Toki) return;
            hitData.m_damage.m_blunt *= 1.15f;
            hitData.m_damage.m_slash *= 1.15f;
            hitData.m_damage.m_pierce *= 1.15f;
            hitData.m_damage.m_chop *= 1.15f;
            hitData.m_damage.m_pickaxe *= 1.15f;
        }
    }

    /// <summary>+15% velocidad.</summary>
    public class SE_PosturaViento : SE_PosturaBase
    {
        public const string Name = "MT_PosturaViento";
        /// <summary>
        /// Hash is the stable hash of Name, the same value ObjectDB uses for the effect registered
        /// under that name.
        /// </summary>
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.TajoAire;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            speed *= 1.15f;
        }
    }
    /// <summary>+15% velocidad.</summary>
    public class SE_PosturaEstocada : SE_PosturaViento
    {
        /// <summary>
        /// `new` hides the parent's constants, so each subclass has its own name and hash. It still
        /// inherits the parent's 15% speed bonus.
        /// </summary>
        public new const string Name = "MT_PosturaEstocada";
        public new static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.EstocadaViento;
    }
    /// <summary>+15% velocidad.</summary>
    public class SE_PosturaCorteHechizo : SE_PosturaViento
    {
        public new const string Name = "MT_PosturaCorteHechizo";
        public new static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.CorteHechizo;
    }

    /// <summary>Regeneración de estamina y esquiva mejoradas.</summary>
    public class SE_PosturaNorte : SE_PosturaBase
    {
        public const string Name = "MT_PosturaNorte";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.RemolinoNorte;

        /// <summary>Cargas del remolino que quedan.</summary>
        public int Cargas;

        /// <summary>
        /// Stamina regeneration is multiplied by 1.35 and dodge stamina cost is halved.
        /// </summary>
        public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= 1.35f;
        public override void ModifyDodgeStaminaUsage(float baseDodgeUse, ref float dodgeUse) => dodgeUse *= 0.5f;

        /// <summary>
        /// While charges remain, the icon shows the charge count instead of the seconds left.
        /// </summary>
        public override string GetIconText() => Cargas > 0 ? Cargas.ToString() : base.GetIconText();
    }
    /// <summary>Igual que la postura del Norte.</summary>
    public class SE_PosturaTormenta : SE_PosturaNorte
    {
        public new const string Name = "MT_PosturaTormenta";
        public new static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.TormentaAcero;
    }

    /// <summary>+8% velocidad.</summary>
    public class SE_PosturaSupersonica : SE_PosturaBase
    {
        public const string Name = "MT_PosturaSupersonica";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.Supersonica;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            // With Manto active this gives 1.10 × 1.08 = 1.188 times speed.
            speed *= 1.08f;
        }
    }

    /// <summary>Parry mejorado.</summary>
    public class SE_PosturaAgua : SE_PosturaBase
    {
        public const string Name = "MT_PosturaAgua";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.CorteRio;

        /// <summary>
        /// The timed-block bonus is multiplied by 1.6.
        /// </summary>
        public override void ModifyTimedBlockBonus(ref float bonus) => bonus *= 1.6f;
    }
    /// <summary>Igual que la postura del Agua.</summary>
    public class SE_PosturaCorriente : SE_PosturaAgua
    {
        public new const string Name = "MT_PosturaCorriente";
        public new static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.DanzaCorriente;
    }

    /// <summary>Cada golpe de la técnica carga el arma: +10% de daño por carga, hasta el 40%.</summary>
    public class SE_PosturaLuna : SE_PosturaBase
    {
        public const string Name = "MT_PosturaLuna";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.LunaCreciente;

        /// <summary>
        /// The charge count stays between 0 and 4 because RegistrarGolpe caps it.
        /// </summary>
        public int Cargas;
        float _timer;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _timer += dt;
        }

        /// <summary>Un golpe de la técnica carga el arma.</summary>
        public void RegistrarGolpe() => Cargas = Mathf.Min(Cargas + 1, 4);

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // Modify scales every damage type after the base bonus. With 3 charges and Manto
            // active, physical damage is multiplied by 1.15 × 1.3.
            if (Cargas > 0) hitData.m_damage.Modify(1f + (Cargas * 0.10f));
        }

        /// <summary>
        /// Shows charges as a percentage, for example "+30%" for 3 charges, and never the seconds
        /// left.
        /// </summary>
        public override string GetIconText() => Cargas > 0 ? $"+{Cargas * 10}%" : "";
    }

    /// <summary>Suma el 35% del daño físico como daño de espíritu.</summary>
    public class SE_PosturaLuz : SE_PosturaBase
    {
        public const string Name = "MT_PosturaLuz";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.LuzLarga;

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // Runs after the base bonus, so a boosted physical total feeds in. With 100 physical
            // damage and Manto active, 115 physical remains and 40.25 spirit is added.
            hitData.m_damage.m_spirit += hitData.GetTotalPhysicalDamage() * 0.35f;
        }
    }
}
