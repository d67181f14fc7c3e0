/*
 * Grants a permanent passive to a player, scaled by ToukiRules.Level and, while the mantle is
 * active, by an extra MantoLevel. Its overrides change regeneration, fall damage, skill XP, speed,
 * jump, stamina costs, stagger and elemental resistances from config values, and the tooltip
 * recomputes the same formulas for display. Flat healing for the local player builds up in
 * UpdateStatusEffect and is reduced during a combat window. That window uses the static
 * UltimoGolpe time, which the RPC_Damage postfix updates. Most static formulas share one shape:
 * zero at level zero or below, otherwise a base times Despertar() plus Fuerza(level) times a
 * per-level value.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    public class SE_ToukiPasivo : StatusEffect
    {
        public const string Name = "MT_ToukiPasivo";
        public static readonly int Hash = Name.GetStableHashCode();
        /// <summary>
        /// Time of the local player's last damaging hit; starting at -999 keeps EnCombate false
        /// until a real hit arrives.
        /// </summary>
        public static float UltimoGolpe = -999f;
        public static void Register(Sprite icon)
        {
            SE_ToukiPasivo se = ScriptableObject.CreateInstance<SE_ToukiPasivo>();
            se.name = Name;
            se.m_name = "Tōki";
            se.m_tooltip = PRIRONOR.Core.I18n.Tr.Token("core_se_toki_tt");
            se.m_icon = icon;
            se.m_ttl = 0f;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        public static void Apply(Player player)
        {
            SEMan man = player.GetSEMan();
            // The guard keeps a second copy from being added when Apply is called again.
            if (!man.HaveStatusEffect(Hash))
                man.AddStatusEffect(Hash);
        }

        public static void Remove(Player player)
        {
            player.GetSEMan().RemoveStatusEffect(Hash);
        }
        /// <summary>
        /// Healing carried between frames until it reaches at least 1 HP.
        /// </summary>
        private float _curaPendiente;
        private Player P { get { return m_character as Player; } }
        private int Level { get { return ToukiRules.Level(P); } }
        /// <summary>
        /// Extra strength from the mantle: Fuerza(Level) weighted by Manto.Factor, and 0 when the
        /// carrier is not a Player.
        /// </summary>
        private float MantoLevel { get { return P == null ? 0f : ToukiRules.Fuerza(Level) * Manto.Factor(P); } }

        public override string GetIconText()
        {
            string s = PRIRONOR.Core.I18n.Tr.Get("core_lv");
            // An active mantle is shown as a trailing "+" after the level.
            if (P != null && Manto.Active) return string.Format("{0} {1}+", s, Level);
            return s + " " + Level;
        }

        public override string GetTooltipString()
        {
            int l = Level;
            string s = m_tooltip
                + "\n\n" + PRIRONOR.Core.I18n.Tr.Get("core_toki_level") + string.Format(": <color=orange>{0}</color>\n", l)
                + PRIRONOR.Core.I18n.Tr.Get("core_fall_damage") + string.Format(": <color=orange>-{0:P0}</color> ", CaidaCut(l)) + PRIRONOR.Core.I18n.Tr.Get("core_mana_pays_rest") + "\n"
                + PRIRONOR.Core.I18n.Tr.Get("core_physical_skill_experience") + string.Format(": <color=orange>×{0:0.#}</color>\n", PRIRONOR.Core.CoreConfig.ToukiXpFisica.Value)
                + PRIRONOR.Core.I18n.Tr.Get("core_hits_from_behind") + string.Format(": <color=orange>-{0:P0}</color>\n", l * PRIRONOR.Core.CoreConfig.SorpresaPorNivel.Value)
                + PRIRONOR.Core.I18n.Tr.Get("core_max_health") + string.Format(": <color=orange>+{0:0}</color>\n", ToukiRules.Fuerza(l) * PRIRONOR.Core.CoreConfig.VidaMaxPorNivel.Value * Ritmo.Poder(P))
                + PRIRONOR.Core.I18n.Tr.Get("core_health_regeneration") + string.Format(": <color=orange>+{0:P0} · +{1:0.##} %/s</color>\n",
                    VidaRegenBonus(l), VidaRegenPlana(l) * 100f)
                + PRIRONOR.Core.I18n.Tr.Get("core_max_stamina") + string.Format(": <color=orange>+{0:0}</color>\n", ToukiRules.Fuerza(l) * PRIRONOR.Core.CoreConfig.StaminaPorNivelToki.Value)
                + PRIRONOR.Core.I18n.Tr.Get("core_stamina_regeneration") + string.Format(": <color=orange>+{0:P0}</color>\n", StaminaRegenBonus(l))
                + PRIRONOR.Core.I18n.Tr.Get("core_physical_damage") + string.Format(": <color=orange>+{0:P1}</color>\n", Dano(l))
                + PRIRONOR.Core.I18n.Tr.Get("core_speed") + string.Format(": <color=orange>+{0:P0}</color>\n", Velocidad(l))
                + PRIRONOR.Core.I18n.Tr.Get("core_swim_speed") + string.Format(": <color=orange>+{0:P0}</color>\n",
                    l <= 0 ? 0f : PRIRONOR.Core.CoreConfig.NadoTokiBase.Value + l * PRIRONOR.Core.CoreConfig.NadoTokiPorNivel.Value)
                + PRIRONOR.Core.I18n.Tr.Get("core_jump") + string.Format(": <color=orange>+{0:P1}</color>\n", Salto(l))
                + PRIRONOR.Core.I18n.Tr.Get("core_stamina_cost_run_attack_block") + string.Format(": <color=orange>-{0:P0}</color>\n", Gasto(l))
                + PRIRONOR.Core.I18n.Tr.Get("core_stagger_when_hit") + string.Format(": <color=orange>-{0:P1}</color>\n", l * PRIRONOR.Core.CoreConfig.TambaleoPorNivel.Value)
                + PRIRONOR.Core.I18n.Tr.Get("core_max_weight") + string.Format(": <color=orange>+{0:0}</color>\n", l * PRIRONOR.Core.CoreConfig.CargaPorToki.Value)
                + PRIRONOR.Core.I18n.Tr.Get("core_magic_resistance") + string.Format(": <color=orange>-{0:P0}</color>\n", ToukiRules.Fuerza(l) * PRIRONOR.Core.CoreConfig.ResistenciaMagicaPorNivel.Value)
                + PRIRONOR.Core.I18n.Tr.Get("core_frost_resistance") + ": <color=orange>" + TextoFrio(Frio(l, Manto.Active)) + "</color>";
            // The mantle section is added only when its factor is positive; the label depends on
            // whether the mantle is actively on.
            if (P != null && Manto.Factor(P) > 0f)
            {
                string origen = Manto.Active ? PRIRONOR.Core.I18n.Tr.Get("core_toki_mantle") : PRIRONOR.Core.I18n.Tr.Get("core_natural_toki");
                string d = (MantoLevel * PRIRONOR.Core.CoreConfig.DanoPorNivel.Value * Ritmo.PoderDano(P)).ToString("P0"),
                    v = (MantoLevel * PRIRONOR.Core.CoreConfig.VelocidadPorNivel.Value).ToString("P0"),
                    j = (MantoLevel * PRIRONOR.Core.CoreConfig.SaltoPorNivel.Value).ToString("P0"),
                    a = (MantoLevel * PRIRONOR.Core.CoreConfig.StaminaCorrerPorNivel.Value).ToString("P0"),
                    ga = (MantoLevel * PRIRONOR.Core.CoreConfig.StaminaAtaquePorNivel.Value).ToString("P0"),
                    am = (MantoLevel * PRIRONOR.Core.CoreConfig.AmortiguarPorNivel.Value).ToString("P1");
                s += "\n\n" + PRIRONOR.Core.I18n.Tr.Get("core_adds_up_damage_run_speed", origen, d, v, j, a, ga, am);
            }
            return s;
        }


        /// <summary>
        /// Returns a frost tier of 0, 1 or 2; a threshold of zero or less turns that tier off, and
        /// tier 2 needs the mantle. With thresholds 8, 4 and 6, level 5 gives 1 with the mantle and
        /// 0 without, and level 8 with the mantle gives 2.
        /// </summary>
        public static int Frio(int nivel, bool manto)
        {
            if (nivel <= 0) return 0;
            float muyRes = PRIRONOR.Core.CoreConfig.FrioNivelMuyResistente.Value;
            float manSolo = PRIRONOR.Core.CoreConfig.FrioNivelManto.Value;
            float pasSolo = PRIRONOR.Core.CoreConfig.FrioNivelPasivo.Value;

            if (manto && muyRes > 0 && nivel >= muyRes) return 2;
            if (manto && manSolo > 0 && nivel >= manSolo) return 1;
            if (pasSolo > 0 && nivel >= pasSolo) return 1;
            return 0;
        }
        /// <summary>
        /// Tier 2 and tier 1 map to localized resistance labels; anything else shows a dash.
        /// </summary>
        private static string TextoFrio(int f) { return f == 2 ? PRIRONOR.Core.I18n.Tr.Localize("$inventory_veryresistant") : (f == 1 ? PRIRONOR.Core.I18n.Tr.Localize("$inventory_resistant") : "—"); }
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            base.ModifyDamageMods(ref modifiers);
            int l = Level;
            if (l <= 0) return;
            bool manto = P != null && Manto.Active;
            int frio = Frio(l, manto);
            if (frio > 0)
            {
                HitData.DamageModifier quiere = frio == 2 ? HitData.DamageModifier.VeryResistant : HitData.DamageModifier.Resistant;
                MejorarModificador(ref modifiers.m_frost, quiere);
            }
            // Fire, lightning, poison and spirit tier: with the mantle 2 from level 6 and 1 from
            // level 2; without it 2 from level 8 and 1 from level 4. Level 7 gives 2 with the
            // mantle and 1 without.
            int otros = manto && l >= 6 ? 2 : (manto && l >= 2 ? 1 : (l >= 8 ? 2 : (l >= 4 ? 1 : 0)));
            if (otros > 0)
            {
                HitData.DamageModifier quiere = otros == 2 ? HitData.DamageModifier.VeryResistant : HitData.DamageModifier.Resistant;
                MejorarModificador(ref modifiers.m_fire, quiere);
                MejorarModificador(ref modifiers.m_lightning, quiere);
                MejorarModificador(ref modifiers.m_poison, quiere);
                MejorarModificador(ref modifiers.m_spirit, quiere);
            }
        }
        /// <summary>
        /// Only improves a modifier: Normal, Weak and VeryWeak are replaced, Resistant is raised
        /// only to VeryResistant, and every other value is left as it was.
        /// </summary>
        private static void MejorarModificador(ref HitData.DamageModifier ahora, HitData.DamageModifier quiero)
        {
            if (ahora == HitData.DamageModifier.Normal || ahora == HitData.DamageModifier.Weak
                || ahora == HitData.DamageModifier.VeryWeak || (ahora == HitData.DamageModifier.Resistant && quiero == HitData.DamageModifier.VeryResistant))
                ahora = quiero;
        }

        /// <summary>
        /// The cut is capped at 0.9, so at least 10% of fall damage remains; base 0.1 and 0.05 per
        /// level give 0.3 at level 4.
        /// </summary>
        public static float CaidaCut(int l) { return l <= 0 ? 0f : Mathf.Min(0.9f, PRIRONOR.Core.CoreConfig.CaidaBase.Value + l * PRIRONOR.Core.CoreConfig.CaidaPorNivel.Value); }
        public override void ModifyFallDamage(float baseDamage, ref float damage)
        { damage = damage * (1f - CaidaCut(Level)); }

        public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
        {
            // The XP multiplier applies only to skills that BodyLevel counts as physical, and only
            // from level 1.
            if (Level > 0 && BodyLevel.IsPhysical(skill)) value = value * PRIRONOR.Core.CoreConfig.ToukiXpFisica.Value;
        }

        public static float StaminaRegenBonus(int level)
        { return level <= 0 ? 0f : PRIRONOR.Core.CoreConfig.StaminaRegenBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(level) * PRIRONOR.Core.CoreConfig.StaminaRegenPorNivel.Value; }
        public static float VidaRegenBonus(int level)
        { return level <= 0 ? 0f : PRIRONOR.Core.CoreConfig.VidaRegenBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(level) * PRIRONOR.Core.CoreConfig.VidaRegenPorNivel.Value; }

        public override void ModifyStaminaRegen(ref float staminaRegen)
        { staminaRegen = staminaRegen * (1f + StaminaRegenBonus(Level)); }
        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            regenMultiplier = regenMultiplier * (1f + VidaRegenBonus(Level));
            // For the local player, running with the mantle active scales regeneration by the
            // clamped RegenCorriendoManto factor.
            if (P != null && P == Player.m_localPlayer) regenMultiplier = regenMultiplier * RegenCorriendo(P);
        }
        public static float VidaRegenPlana(int level)
        { return level <= 0 ? 0f : PRIRONOR.Core.CoreConfig.VidaRegenPlanaBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(level) * PRIRONOR.Core.CoreConfig.VidaRegenPlanaPorNivel.Value; }

        /// <summary>
        /// The player counts as in combat for a configured number of seconds after the last
        /// damaging hit.
        /// </summary>
        public static bool EnCombate { get { return Time.time - UltimoGolpe < PRIRONOR.Core.CoreConfig.VidaRegenCombateSegundos.Value; } }
        /// <summary>
        /// The flat rate, as a fraction of max health per second, is scaled during combat, doubled
        /// but capped while meditating, and unchanged otherwise.
        /// </summary>
        public static float VidaRegenAhora(int level)
        {
            float b = VidaRegenPlana(level);
            if (EnCombate) return b * PRIRONOR.Core.CoreConfig.VidaRegenEnCombate.Value;
            if (PRIRONOR.Core.Mana.Meditacion.Active) return Mathf.Min(b * 2f, PRIRONOR.Core.CoreConfig.VidaRegenMeditandoTope.Value);
            return b;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Player p = P;
            // Flat healing runs only for the living local player.
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
            float max = p.GetMaxHealth();
            // At full health the pending amount is dropped, so it cannot burst out after the next
            // hit.
            if (p.GetHealth() >= max) { _curaPendiente = 0f; return; }
            // Max 200, rate 0.005/s and dt 0.02 add 0.02 HP per frame, so about 50 frames pass
            // before 1 HP is healed.
            _curaPendiente += max * VidaRegenAhora(Level) * dt * RegenCorriendo(p);
            if (_curaPendiente >= 1f)
            {
                p.Heal(_curaPendiente, false);
                _curaPendiente = 0f;
            }
        }
        public static float Dano(int l) { return l <= 0 ? 0f : PRIRONOR.Core.CoreConfig.PasivaDanoBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(l) * PRIRONOR.Core.CoreConfig.PasivaDano.Value; }
        public static float Velocidad(int l) { return l <= 0 ? 0f : PRIRONOR.Core.CoreConfig.PasivaVelocidadBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(l) * PRIRONOR.Core.CoreConfig.PasivaVelocidad.Value; }
        public static float Salto(int l) { return l <= 0 ? 0f : PRIRONOR.Core.CoreConfig.PasivaSaltoBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(l) * PRIRONOR.Core.CoreConfig.PasivaSalto.Value; }
        public static float Gasto(int l) { return l <= 0 ? 0f : PRIRONOR.Core.CoreConfig.PasivaStaminaBase.Value * ToukiRules.Despertar() + ToukiRules.Fuerza(l) * PRIRONOR.Core.CoreConfig.PasivaStamina.Value; }
        private static float RegenCorriendo(Player p)
        { return Manto.Active && p.IsRunning() ? Mathf.Clamp01(PRIRONOR.Core.CoreConfig.RegenCorriendoManto.Value) : 1f; }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            float v = Velocidad(Level);
            // Running adds the mantle speed share, capped at 0.5, on top of the passive bonus.
            if (character.IsRunning()) v += Mathf.Min(0.5f, MantoLevel * PRIRONOR.Core.CoreConfig.VelocidadPorNivel.Value);
            speed = speed * (1f + v);
        }

        /// <summary>
        /// The total cut is clamped to 0–0.75, so a cost never drops below 25%. The default of 0
        /// leaves only the passive Gasto, which is what swimming, sneaking and home items get.
        /// </summary>
        private float StaminaCut(float mantoPerLevel = 0f)
        { return Mathf.Clamp(Gasto(Level) + MantoLevel * mantoPerLevel, 0f, 0.75f); }

        /// <summary>
        /// Running and dodging use the run rate per mantle level; attacking and blocking use the
        /// attack rate.
        /// </summary>
        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        { drain = drain * (1f - StaminaCut(PRIRONOR.Core.CoreConfig.StaminaCorrerPorNivel.Value)); }

        public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
        { staminaUse = staminaUse * (1f - StaminaCut(PRIRONOR.Core.CoreConfig.StaminaAtaquePorNivel.Value)); }

        public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
        { staminaUse = staminaUse * (1f - StaminaCut(PRIRONOR.Core.CoreConfig.StaminaAtaquePorNivel.Value)); }

        public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
        { staminaUse = staminaUse * (1f - StaminaCut(PRIRONOR.Core.CoreConfig.StaminaCorrerPorNivel.Value)); }

        public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
        { staminaUse = staminaUse * (1f - StaminaCut()); }

        public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
        { staminaUse = staminaUse * (1f - StaminaCut()); }

        public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
        { staminaUse = staminaUse * (1f - StaminaCut()); }

        /// <summary>
        /// Clamped to 0–1 so a high level can neither flip stagger negative nor increase it.
        /// </summary>
        public override void ModifyStagger(float baseValue, ref float use)
        { use = use * Mathf.Clamp01(1f - ToukiRules.Fuerza(Level) * PRIRONOR.Core.CoreConfig.TambaleoPorNivel.Value); }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            // Below level 1 the jump is untouched and no mantle cost is charged.
            if (Level <= 0) return;
            jump = jump * (1f + Salto(Level) + MantoLevel * PRIRONOR.Core.CoreConfig.SaltoPorNivel.Value);
            // Each adjusted jump spends the configured mantle cost while the mantle is active.
            if (Manto.Active) Manto.Spend(P, PRIRONOR.Core.CoreConfig.CostoSalto.Value, true);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class UltimoGolpePatch
    {
        static void Postfix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Skipped when another prefix stopped the original; only hits on the local player with
            // positive total damage restart the combat window.
            if (!__runOriginal) return;
            if (__instance == Player.m_localPlayer && hit != null && hit.GetTotalDamage() > 0f)
                SE_ToukiPasivo.UltimoGolpe = Time.time;
        }
    }
}
