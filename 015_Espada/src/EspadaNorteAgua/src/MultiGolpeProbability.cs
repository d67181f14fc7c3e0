/*
 * Adds style-based combat effects for the local player by patching the game's damage, block and
 * equip methods. Before each qualifying outgoing hit, OutgoingStylePatch sums the Sword, Water and
 * North bonuses, caps the total at 3 and scales the damage. It can then queue delayed extra hits
 * and run several passive hooks. BlockPatch widens the perfect-block window and may launch a Water
 * counter slash; it also stores the parry time that WaterGod reads on the next hit.
 * IncomingStylePatch and WeaponSwitchPatch record timestamps in CombatState that the bonus methods
 * compare against Time.time, while the _extraHit and EnTecnica flags stop hits made by this code
 * from re-entering the outgoing prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRIRONOR.Core;
using Touki = PRIRONOR.Core.Touki;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Runs before Damage on every character, so the early returns below narrow it to hits the
    /// local player deals to someone else.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class OutgoingStylePatch
    {
        /// <summary>
        /// True only while ExtraHits is applying a follow-up hit, so that hit gets no second round
        /// of bonuses and cannot start another multi-hit chain.
        /// </summary>
        private static bool _extraHit;
        /// <summary>
        /// Set by BlockPatch around its counter-slash Damage calls for the same reason: technique
        /// damage skips every bonus and hook in Prefix.
        /// </summary>
        public static bool EnTecnica;

        private static void Prefix(Character __instance, HitData hit)
        {
            if (_extraHit || EnTecnica) return;
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || __instance == p || hit.GetAttacker() != p) return;

            // Ranged is decided by the weapon skill, not by hit.m_ranged, so a melee-skill hit
            // flagged ranged still takes the melee path below.
            bool ranged = hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
            bool valida = ranged || Array.IndexOf(Touki.BodyLevel.MeleeWeapons, hit.m_skill) >= 0;
            if (!valida) return;   // arcos, ballestas o armas cuerpo a cuerpo
            // Zero-damage hits return here, before Maestria.Reset, so they leave no trace.
            if (!Maestria.Hostile(p, __instance) || hit.GetTotalDamage() <= 0f) return;

            Maestria.Reset(p);

            if (ranged)
            {
                // Ranged hits get only the North bonus, with secondary forced false, capped at 3
                // (at most ×4); e.g. ng 0.4 gives ×1.4. NorthGod also raises the backstab bonus
                // and stagger multiplier directly, and those changes are outside this cap.
                float ng = Mathf.Min(NorthGod(p, __instance, hit, false), 3f);
                if (ng > 0f) hit.m_damage.Modify(1f + ng);
                // Ranged hits train only at 25 m or more or against a staggering target, then
                // return, so they never trigger multi-hits, repairs or the other hooks.
                if (Vector3.Distance(p.transform.position, __instance.transform.position) >= 25f || __instance.IsStaggering())
                    Maestria.Train(p, Estilo.Norte, 2);
                return;
            }

            Character target = __instance;
            // Read once and passed to both SwordGod and NorthGod so both see the same attack type.
            bool secondary = Campos.AtaqueSecundario(p);

            // Apilamos todos los bonos de daño porcentuales y los limitamos a un máximo del 300%.
            float dmgMul = 0f;
            // Example: Sword 0.6 + Water 2.1 + North 0.5 = 3.2, capped to 3, so damage is
            // multiplied by 4.
            if (hit.m_skill == Skills.SkillType.Swords) dmgMul += SwordGod(p, target, hit, secondary);
            // Contraataque de Agua tras un parry (no desarmado).
            if (hit.m_skill != Skills.SkillType.Unarmed) dmgMul += WaterGod(p, target, hit);
            dmgMul += NorthGod(p, target, hit, secondary);

            // Unarmed hits skip WaterGod, so an unarmed hit does not consume a pending parry
            // counter.
            if (hit.m_skill == Skills.SkillType.Unarmed) Logros.Add(p, Logro.Desarmado, 1);

            dmgMul = Mathf.Min(dmgMul, 3f);
            if (dmgMul > 0f) hit.m_damage.Modify(1f + dmgMul);

            // Golpe enérgico y defensa ofensiva
            MultiGolpe(p, target, hit);
            // These hooks run after the multiplier, so they see the boosted damage.
            PasivasNuevas.AlGolpear(p, target, hit);
            DurabilidadPatch.RepararAlGolpear(p);
            PasivasNuevas.RomperAtaque(p, target, hit);
            // Updated only after SwordGod has compared against the previous hit's time; moving
            // this earlier would make the combo check always see a gap of zero.
            CombatState.LastHitTime = Time.time;

            if (hit.m_skill == Skills.SkillType.Swords)
            {
                EntrenamientoEspada.Contact(p, true);
                EstiloVfx.Burst(p, Estilo.Espada, hit.m_point);
                (p.GetSEMan()?.GetStatusEffect(SE_PosturaLuna.Hash) as SE_PosturaLuna)?.RegistrarGolpe();
            }

            // The dodge window here is the same 2 s that NorthGod uses for its stagger boost.
            if (secondary || target.IsStaggering() || Time.time - CombatState.LastDodgeStart < 2f)
                Maestria.Train(p, Estilo.Norte, 3);
            else if (hit.m_ranged && Vector3.Distance(p.transform.position, target.transform.position) >= 25f)
                Maestria.Train(p, Estilo.Norte, 2);
        }

        // Dios Espada: bonos de daño de la espada.
        private static float SwordGod(Player p, Character target, HitData hit, bool secondary)
        {
            int bonus = Estilos.BonusRank(p, Estilo.Espada);  // espíritus de héroes, bonus de sesión
            int rank = Estilos.Rank(p, Estilo.Espada);         // rango real
            // Base bonus from the real rank, e.g. rank 4 gives 0.1.
            float add = 0.025f * rank;
            // A combo of 0 skips both the stack update and the Lago technique below; the value is
            // also published on ComboHit.
            int combo = EntrenamientoEspada.Session.CombatHit(Time.time, CombatState.LastDamagedTime);
            EntrenamientoEspada.ComboHit = combo;

            float approach = Movilidad.UltimoPaso;
            // A clean entry is a target at 99.9% health or more, a hit within 1 s of the last
            // Movilidad step, or a hit inside Iai's first-hit window.
            bool entradaLimpia = target.GetHealth() >= target.GetMaxHealth() * 0.999f
                || Time.time - approach < 1f
                || Time.time < Iai.PrimerGolpeHasta;
            if (entradaLimpia)
            {
                add += Estilos.Scale(bonus, 0.05f, 0.12f, 0.2f);
                // The threshold is the smaller of 20% of max health and 40; e.g. 500 max health
                // gives 40 and 100 gives 20.
                if (hit.GetTotalDamage() >= Mathf.Min(target.GetMaxHealth() * 0.2f, 40f))
                    Logros.Add(p, Logro.PrimerGolpe, 1);
            }
            // Runs on every sword hit, whether or not the entry was clean.
            CombatState.NoteFirstHit(target);
            if (p.IsRunning())
            {
                add += Estilos.Scale(bonus, 0f, 0.05f, 0.1f);
                // CorridosYa counts the running-hit achievement once per target; weak keys let
                // removed characters be collected without cleanup.
                if (!CorridosYa.TryGetValue(target, out _))
                {
                    CorridosYa.Add(target, new object());
                    Logros.Add(p, Logro.GolpeCorriendo, 1);
                }
            }

            Attack atk = Campos.AtaqueActual(p);
            // A full chain means the current chain index is at the last level, e.g. index 2 or
            // more when there are 3 levels.
            if (atk != null && atk.m_attackChainLevels > 1 && Campos.AtaqueCadena(atk) >= atk.m_attackChainLevels - 1)
                Logros.Add(p, Logro.CadenaCompleta, 1);

            // Flujo del Espada: golpes encadenados aumentan el daño.
            if (rank >= 4)
            {
                if (combo > 0)
                {
                    // Chaining needs the previous hit within 3 s and no damage taken since that
                    // hit; otherwise stacks drop to 0. Stacks top out at 5 (+0.25), and existing
                    // stacks still apply on hits where combo is 0.
                    bool encadena = Time.time - CombatState.LastHitTime < 3f
                                    && CombatState.LastDamagedTime < CombatState.LastHitTime;
                    CombatState.ComboStacks = encadena ? Mathf.Min(CombatState.ComboStacks + 1, 5) : 0;
                }
                add += 0.05f * CombatState.ComboStacks;
            }

            // Lago inmóvil completo: toki + quieto + técnica lista.
            if (combo != 0 && rank >= 5
                && target.GetVelocity().magnitude < 0.5f
                && CombatState.LagoReady(target)
                && PayToki(p, 25f))
            {
                // Reached only after PayToki succeeds; it is checked last so nothing is spent when
                // the other conditions fail. Adds 0.25 and triples stagger on top of any earlier
                // multiplier.
                CombatState.UseLago(target);
                add += 0.25f;
                hit.m_staggerMultiplier *= 3f;
                TajoPasivo.VisualHazaña(p, target, Estilo.Espada);
            }

            // Returned uncapped; Prefix applies the cap of 3 to the sum.
            return add;
        }

        // Golpe doble o triple desde rango 5 o 6 en cualquier estilo.
        private static void MultiGolpe(Player p, Character target, HitData hit)
        {
            // Manda el mayor rango de los tres estilos.
            int rank = Mathf.Max(Estilos.Rank(p, Estilo.Espada), Mathf.Max(Estilos.Rank(p, Estilo.Agua), Estilos.Rank(p, Estilo.Norte)));
            if (rank < 5) return;   // multigolpe desde rango 5
            bool triple = rank >= 6;
            // The roll uses Random.value in [0,1] against the config value, so a value of 1 always
            // procs; rank 6 uses the triple probability instead of the double one.
            if (UnityEngine.Random.value > (triple ? MTEspadaPlugin.ProbTripleGolpe.Value : MTEspadaPlugin.ProbDobleGolpe.Value)) return;

            // Triple gives 2 follow-ups at 50% each; double gives 1 at 40%.
            int count = triple ? 2 : 1;   // hits extra además del original
            float share = triple ? 0.5f : 0.4f;
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get(triple ? "espada_triple_strike" : "espada_double_strike"));
            // Runs as a coroutine on the player, so the follow-ups stop if that component is
            // destroyed or disabled.
            p.StartCoroutine(ExtraHits(p, target, hit, count, share));
        }

        private static System.Collections.IEnumerator ExtraHits(Player p, Character target, HitData hit, int count, float share)
        {
            // Snapshot of the already-multiplied damage; each iteration clones it again because
            // Modify mutates in place.
            HitData.DamageTypes dmg = hit.m_damage.Clone();
            for (int i = 0; i < count; i++)
            {
                // Hits land about 0.12 s apart, at 0.12 and 0.24 s for a triple.
                yield return new WaitForSeconds(0.12f);
                // Stops the chain if the local player changed or died, the target died, or the
                // target is more than 5 m away.
                if (p == null || p != Player.m_localPlayer || p.IsDead()
                    || target == null || target.IsDead()
                    || Vector3.Distance(p.transform.position, target.transform.position) > 5f) yield break;
                HitData extra = new HitData
                {
                    m_damage = dmg.Clone(), m_point = target.GetCenterPoint(),
                    m_dir = (target.transform.position - p.transform.position).normalized,
                    m_skill = hit.m_skill, m_pushForce = hit.m_pushForce * 0.3f,
                    m_toolTier = hit.m_toolTier
                };
                // Example: a boosted 100-damage hit on a triple becomes two extra hits of 50.
                extra.m_damage.Modify(share);
                extra.SetAttacker(p);
                // The finally block clears the flag even if Damage throws, so later real hits are
                // never skipped.
                _extraHit = true;
                try { target.Damage(extra); TajoPasivo.VisualMultiGolpe(p, target, i); }
                finally { _extraHit = false; }
            }
        }

        private static readonly ConditionalWeakTable<Character, object> CorridosYa =
            new ConditionalWeakTable<Character, object>();

        // Haz de Agua: dmg x(1 + value)
        private static float WaterGod(Player p, Character target, HitData hit)
        {
            // LastParryTime is set by BlockPatch.Postfix on a perfect block.
            if (Time.time - CombatState.LastParryTime > 1.5f) return 0f;   // ventana generosa

            float add = Estilos.Scale(Estilos.BonusRank(p, Estilo.Agua), 0.1f, 0.4f, 0.7f);
            Logros.Add(p, Logro.Contraataque, 1);
            Maestria.Train(p, Estilo.Agua, 6);
            EstiloVfx.Burst(p, Estilo.Agua, hit.m_point);
            TajoPasivo.VisualHazaña(p, target, Estilo.Agua);

            // Contracorriente: el contraataque siempre lleva tambaleo.
            if (Artes.Has(p, Arte.Contracorriente)) target.Stagger(hit.m_dir);

            // Privación del agua: contraataque perfecto con el arte dominado.
            if (CombatState.LastParryPerfect && Artes.HasPrivacion(p) && Time.time >= CombatState.PrivacionReadyAt)
            {
                // 30 s internal cooldown; the +2 usually pushes the combined bonus into the cap of
                // 3.
                CombatState.PrivacionReadyAt = Time.time + 30f;
                add += 2f;
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("espada_sword_deprivation"));
                TajoPasivo.VisualHazaña(p, target, Estilo.Agua);
            }
            // Pushes the parry time far into the past so one parry boosts only one hit.
            CombatState.LastParryTime = -999f;
            return add;
        }

        // Dios Norte: dmg x(1 + value)
        private static float NorthGod(Player p, Character target, HitData hit, bool secondary)
        {
            int bonus = Estilos.BonusRank(p, Estilo.Norte); // por espíritus de héroes
            int rank = Estilos.Rank(p, Estilo.Norte);       // rango real
            float add = 0f;

            // Bono por la espalda según el rango con bonus.
            hit.m_backstabBonus += Estilos.Scale(bonus, 0.05f, 0.2f, 0.35f);
            // A dot product above 0.5 means the hit travels within 60° of the target's facing,
            // that is, from behind. The backstab bonus above is added whether or not this holds.
            bool back = Vector3.Dot(target.transform.forward, hit.m_dir) > 0.5f;
            if (back) Logros.Add(p, Logro.Espalda, 1);

            // Enemigo tambaleando: más bonus.
            if (target.IsStaggering())
            {
                add += Estilos.Scale(bonus, 0.05f, 0.12f, 0.2f);
                if (rank >= 6) add += 0.15f;
                if (rank >= 5 && back) hit.m_backstabBonus += 0.15f;   // rango 5: extra por la espalda
                Logros.Add(p, Logro.Tambaleado, 1);
            }
            // Ataque secundario
            if (secondary) { add += Estilos.Scale(bonus, 0.03f, 0.12f, 0.2f); Logros.Add(p, Logro.Secundario, 1); }

            // Tras esquivar: más tambaleo.
            if (rank >= 3 && Time.time - CombatState.LastDodgeStart < 2f)
                hit.m_staggerMultiplier *= 1f + Estilos.Scale(rank, 0f, 0.3f, 0.6f);

            // Arma recién cambiada en combate: bono con enfriamiento.
            if (rank >= 4 && Time.time - CombatState.LastWeaponSwitch < 5f && Time.time >= CombatState.GuardReadyAt)
            {
                // After a weapon swap within 5 s, the +0.15 can fire at most once every 10 s.
                CombatState.GuardReadyAt = Time.time + 10f;   // CD interno
                add += 0.15f;
            }

            // Variedad: daño por armas distintas usadas.
            int variety = CombatState.DistinctWeapons(hit.m_skill);
            // Variety is capped at 4 weapons, so this adds at most 0.2.
            if (rank >= 5) add += 0.05f * Mathf.Min(variety, 4);

            return add;
        }

        // Paga toki del manto, o stamina si el toki está apagado. Devuelve false si no puede.
        private static bool PayToki(Player p, float cost)
        {
            // With toki off, stamina pays the raw cost.
            if (Touki.ToukiRules.Apagado(p))
            {
                if (!p.HaveStamina(cost)) return false;
                p.UseStamina(cost);
                return true;
            }
            // The check compares charge against the cost scaled by CostMultiplier, and fails if
            // the manto is not active.
            if (!Touki.Manto.Active || Touki.Manto.Charge < cost * Touki.Manto.CostMultiplier(p)) return false;
            Touki.Manto.Spend(p, cost, true);
            return true;
        }
    }

    // Parry: ventana perfecta ampliada y contraataque de Agua.

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    public static class BlockPatch
    {
        /// <summary>
        /// Carried from Prefix to Postfix through Harmony's __state; Active left false makes
        /// Postfix do nothing.
        /// </summary>
        public struct State
        {
            public bool Active, Perfect, DirFlipped;
            public float Interval, Damage;
            public Vector3 Dir;
        }

        /// <summary>
        /// Throttles counter slashes to one per 0.22 s.
        /// </summary>
        private static float _lastCounterTime;

        // Intervalo de parry perfecto del juego, si existe.
        private static readonly System.Reflection.FieldInfo PerfectInterval =
            AccessTools.Field(typeof(Humanoid), "m_perfectBlockInterval");

        /// <summary>
        /// Reads the game's perfect-block interval by reflection whether it is a constant or a
        /// static field, and falls back to 0.25 if the field is absent.
        /// </summary>
        private static float BaseInterval()
        {
            return PerfectInterval == null
                ? 0.25f
                : Convert.ToSingle(PerfectInterval.IsLiteral
                    ? PerfectInterval.GetRawConstantValue()
                    : PerfectInterval.GetValue(null));
        }

        private static void Prefix(Humanoid __instance, HitData hit, Character attacker, out State __state)
        {
            // Default state leaves Active false for every early return.
            __state = default;
            Player p = Player.m_localPlayer;
            if (p == null || __instance != p || hit == null || !Maestria.Armed(p)
                || !Maestria.Hostile(p, attacker)) return;

            int bonus = Estilos.BonusRank(p, Estilo.Agua);
            __state.Active = true;
            __state.Interval = BaseInterval();
            __state.Damage = hit.GetTotalDamage();

            float extra = Estilos.Scale(bonus, 0.05f, 0.25f, 0.5f);
            bool jefe = attacker != null && attacker.IsBoss();
            if (jefe && Artes.Has(p, Arte.EspejoDelAgua)) extra += 0.25f;
            // Example: base 0.25 with extra 0.5 + 0.25 (boss with EspejoDelAgua) gives 0.4375.
            float interval = __state.Interval * (1f + extra);

            // Aguas quietas: tras 1 s quieto, el bloqueo vuelve a ser perfecto.
            if (Artes.Has(p, Arte.AguasQuietas))
            {
                // Zeroing the block timer makes this block land inside any perfect window.
                if (Time.time - CombatState.StillSince >= 1f) Campos.TiempoBloqueo(p) = 0f;
            }
            float t = Campos.TiempoBloqueo(p);
            // A negative timer never counts as perfect.
            __state.Perfect = t >= 0f && t < interval;
            // Si sólo entra en la ventana ampliada, el timer queda a media
            // ventana base para que el juego también lo tome como perfecto.
            if (__state.Perfect && t >= __state.Interval)
                Campos.TiempoBloqueo(p) = __state.Interval * 0.5f;

            // Espejo del Agua: un golpe por la espalda se bloquea como frontal.
            if (Artes.Has(p, Arte.EspejoDelAgua) && Vector3.Dot(hit.m_dir, p.transform.forward) > 0f)
            {
                // The original direction is saved so Postfix can restore it.
                __state.Dir = hit.m_dir;
                __state.DirFlipped = true;
                // A positive dot product means the hit comes from behind; flipping it makes the
                // game treat it as a frontal hit.
                hit.m_dir = -p.transform.forward;
            }

            // Damage reduction is applied before the game resolves the block.
            hit.m_damage.Modify(1f - Estilos.Scale(bonus, 0.03f, 0.12f, 0.2f));
        }

        private static void Postfix(Humanoid __instance, HitData hit, Character attacker,
                                    bool __result, State __state)
        {
            if (!__state.Active) return;
            // Restored before the result check, so a failed block also gets its original direction
            // back.
            if (__state.DirFlipped) hit.m_dir = __state.Dir;
            if (!__result) return;

            Player p = (Player)__instance;
            int bonus = Estilos.BonusRank(p, Estilo.Agua);
            int rank = Estilos.Rank(p, Estilo.Agua);
            PasivasNuevas.AlBloquear(p, attacker, __state.Damage);

            // A counter needs the config toggle, the 0.22 s throttle and a successful probability
            // roll.
            if (MTEspadaPlugin.ContraataqueAgua.Value
                && Time.time - _lastCounterTime > 0.22f
                && UnityEngine.Random.value < ProbContraataque(p, rank, __state.Perfect))
            {
                _lastCounterTime = Time.time;
                EjecutarContraataqueAgua(p, attacker, hit, __state.Damage, __state.Perfect, rank);
            }

            // Non-perfect blocks only train and return; they set no parry time, so WaterGod gets
            // no counter window.
            if (!__state.Perfect)
            {
                Maestria.Train(p, Estilo.Agua, 3);
                return;
            }

            CombatState.LastParryTime = Time.time;
            CombatState.LastParryPerfect = true;
            PasivasNuevas.AlPararPerfecto(p, attacker);

            if (rank >= 4) VoluntadAcero.Limpiar(p);
            // From rank 5, a perfect block of a ranged hit returns half the blocked damage as
            // slash.
            if (rank >= 5 && hit.m_ranged && attacker != null && !attacker.IsDead())
            {
                HitData counter = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_slash = __state.Damage * 0.5f },
                    m_point = attacker.GetCenterPoint(),
                    m_dir = (attacker.transform.position - p.transform.position).normalized,
                    m_skill = Skills.SkillType.Blocking
                };
                counter.SetAttacker(p);
                attacker.Damage(counter);
                Tajo.SpawnAt(p.GetCenterPoint() + p.transform.forward, p.transform.forward,
                             Tecnicas.Agua, 2.5f, 0.25f, 0f);
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("espada_water_reflect"));
            }

            Logros.Add(p, Logro.ParryPerfecto, 1);
            Maestria.Train(p, Estilo.Agua, 8);
            EstiloVfx.Burst(p, Estilo.Agua, p.GetCenterPoint() + p.transform.forward);
            // Stamina gained is 50 × Scale; e.g. a scale of 0.2 gives 10.
            p.AddStamina(10f * Estilos.Scale(bonus, 0.05f, 0.2f, 0.35f) * 5f);

            // Remolino del Agua: todos alrededor se tambalean.
            if (Artes.Has(p, Arte.Remolino))
            {
                foreach (var c in Character.GetAllCharacters())
                    if (Maestria.Hostile(p, c) && Vector3.Distance(c.transform.position, p.transform.position) < 4f)
                        c.Stagger(c.transform.position - p.transform.position);
            }
        }

        /// <summary>
        /// c weights the best of Blocking or weapon skill (out of 100) and rank/6 equally; e.g.
        /// skill 50 and rank 3 give c = 0.5, so 0.65 on perfect blocks and 0.35 otherwise.
        /// </summary>
        internal static float ProbContraataque(Player p, int rank, bool perfect)
        {
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            float skill = Mathf.Clamp01(Mathf.Max(p.GetSkillLevel(Skills.SkillType.Blocking),
                                                  w != null ? p.GetSkillLevel(w.m_shared.m_skillType) : 0f) / 100f);
            float c = 0.5f * skill + 0.5f * Mathf.Clamp01(rank / 6f);
            return perfect ? Mathf.Lerp(0.4f, 0.9f, c) : Mathf.Lerp(0.15f, 0.55f, c);
        }

        private static void EjecutarContraataqueAgua(Player p, Character attacker, HitData hit,
                                                     float blockedDamage, bool perfect, int rank)
        {
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            Vector3 dir = p.transform.forward;
            if (attacker != null)
            {
                // Aims horizontally at the attacker; closer than 0.1 m it keeps the player's
                // facing.
                Vector3 toTarget = attacker.transform.position - p.transform.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.01f) dir = toTarget.normalized;
            }
            float sBlocking = p.GetSkillLevel(Skills.SkillType.Blocking);
            float sWeapon = w != null ? p.GetSkillLevel(w.m_shared.m_skillType) : 0f;
            float skill = Mathf.Clamp01(Mathf.Max(sBlocking, sWeapon) / 100f);
            float rf = rank / 6f;
            // Flujo chance is the config base + 0.35 × skill + 0.35 × rank/6, clamped; it only
            // applies to perfect blocks.
            float flujoProb = Mathf.Clamp01(MTEspadaPlugin.ProbFlujoTotal.Value + skill * 0.35f + rf * 0.35f);
            bool flujoTotal = perfect && UnityEngine.Random.value < flujoProb;

            // Example: rank 4 gives size 4.2, or 5.4 with flujo.
            float size = 3.2f + 0.25f * rank + (flujoTotal ? 1.2f : 0f);
            float phase = UnityEngine.Random.Range(-25f, 25f);
            Tajo.SpawnAt(p.GetCenterPoint() + dir * 1.2f, dir, Tecnicas.Agua, size, 0.28f, phase);
            EstiloVfx.Burst(p, Estilo.Agua, p.GetCenterPoint() + dir * 1f);

            float weaponDamage = w != null ? w.GetDamage().GetTotalPhysicalDamage() : 25f;
            // No weapon, or a weapon under 15 physical damage, is treated as 25.
            if (weaponDamage < 15f) weaponDamage = 25f;
            float outDamage;
            if (flujoTotal)
            {
                // Example: weapon 40 at rank 6 gives 40 × 1.98 = 79.2, plus a share of the blocked
                // damage.
                outDamage = weaponDamage * (0.9f + 0.18f * rank) + blockedDamage * Estilos.Scale(rank, 0.25f, 0.5f, 0.9f);
                Logros.Add(p, Logro.Contraataque, 1);
            }
            else
            {
                // Example: a perfect block at rank 4 with weapon 40 and 20 blocked gives 40 × 0.95
                // + 5 = 43.
                float mul = perfect ? (0.55f + 0.1f * rank) : (0.35f + 0.08f * rank);
                outDamage = weaponDamage * mul + blockedDamage * (perfect ? 0.25f : 0.15f);
            }

            HitData outHit = new HitData
            {
                m_damage = new HitData.DamageTypes
                {
                    m_slash = outDamage * 0.75f,
                    m_blunt = outDamage * 0.25f
                },
                m_point = attacker != null ? attacker.GetCenterPoint() : (p.GetCenterPoint() + dir * 1.5f),
                m_dir = dir,
                m_pushForce = flujoTotal ? (14f + 2f * rank) : (perfect ? 8f : 5f),
                m_skill = w != null ? w.m_shared.m_skillType : Skills.SkillType.Swords
            };
            outHit.SetAttacker(p);
            // Only hits an attacker within 4.8 m.
            if (attacker != null && !attacker.IsDead() &&
                Vector3.Distance(p.transform.position, attacker.transform.position) <= 4.8f)
            {
                OutgoingStylePatch.EnTecnica = true;
                try { attacker.Damage(outHit); }
                finally { OutgoingStylePatch.EnTecnica = false; }
                if (flujoTotal || (perfect && Artes.Has(p, Arte.Contracorriente))) attacker.Stagger(dir);
            }

            // El tajo alcanza también a otros enemigos cercanos por delante.
            foreach (var other in Character.GetAllCharacters())
            {
                if (other == p || other == attacker || !Maestria.Hostile(p, other)) continue;
                Vector3 d = other.transform.position - p.transform.position;
                d.y = 0f;
                // Others must be within 3.8 m horizontally and in front of the player's facing,
                // not dir, with a dot product above 0.35.
                if (d.magnitude > 3.8f || Vector3.Dot(p.transform.forward, d.normalized) <= 0.35f) continue;
                HitData h = outHit.Clone();
                // Secondary targets take 60% of the counter's damage.
                h.m_damage.Modify(0.6f);
                h.m_point = other.GetCenterPoint();
                h.m_dir = d.normalized;
                OutgoingStylePatch.EnTecnica = true;
                try { other.Damage(h); }
                finally { OutgoingStylePatch.EnTecnica = false; }
            }
        }
    }

    // === Reacción del modo Espada y Norte & Agua al recibir golpes ===
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class IncomingStylePatch
    {
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Does nothing when another prefix has already cancelled the original method.
            if (!__runOriginal) return;
            Player p = Player.m_localPlayer;
            if (p == null || __instance != p || hit == null) return;
            // Hits with damage set LastDamagedTime, except falls and hits during dodge
            // invulnerability; this timestamp breaks sword combo chains and marks combat for
            // weapon swaps.
            if (hit.GetTotalDamage() > 0f && hit.m_hitType != HitData.HitType.Fall && !p.IsDodgeInvincible())
                CombatState.LastDamagedTime = Time.time;
            // Corriente: los proyectiles se pueden bloquear.
            if (hit.m_ranged && Artes.Has(p, Arte.Corriente)) hit.m_blockable = true;

            // Rewards dodging through a hostile, dodgeable hit while armed, only when more than 2
            // s have passed since Maestria.UltimaEvasion.
            if (p.IsDodgeInvincible() && hit.m_dodgeable && Maestria.Hostile(p, hit.GetAttacker()) && Maestria.Armed(p) && Time.time - Maestria.UltimaEvasion > 2f)
            {
                Logros.Add(p, Logro.EsquivaLimite, 1);
                Maestria.Train(p, Estilo.Norte, 6);
            }
        }
    }

    // === Cambio de arma en combate ===
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    public static class WeaponSwitchPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            Player p = Player.m_localPlayer;
            if (!__result || p == null || __instance != p || item == null) return;
            // Sólo armas cuerpo a cuerpo.
            if (Array.IndexOf(Touki.BodyLevel.MeleeWeapons, item.m_shared.m_skillType) < 0) return;
            // Counts as combat only within 10 s of the last hit dealt or taken.
            if (Time.time - Mathf.Max(CombatState.LastHitTime, CombatState.LastDamagedTime) > 10f) return; // en combate (< 10s)
            // NorthGod reads this time for its 5 s post-swap bonus.
            CombatState.LastWeaponSwitch = Time.time;
            Logros.Add(p, Logro.CambioArma, 1);
        }
    }
}
