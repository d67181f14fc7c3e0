/*
 * Defines the spell catalogue and the code behind each spell. Build clears All and runs the
 * per-school builders, which register spells through Add with a cast delegate. It then
 * reclassifies schools and roles, rebalances mana and cooldowns, marks which spells charge and
 * their area radii, attaches the NPC delegates, applies per-spell sustain overrides and registers
 * the list with the shared ability catalogue. Players cast through each spell's Cast delegate,
 * while NPCs go through RecitarNpc, CastNpc and CancelarNpc, which share a per-character recital
 * turn. Shared helpers build damage, targeting, procedural rock columns and walls, and the
 * sustained steps for Pilar de Tierra and the electric beam, and DamagePreview repeats the damage
 * formulas for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using I18n = PRIRONOR.Core.I18n;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// All state here is static and lives for the whole process: the spell list, the NPC recital
    /// turns, and the throttles and caches declared further down. Build must run before any lookup
    /// by id. The sustained steps keep their progress in single static fields, so each of them
    /// tracks one sustain at a time.
    /// </summary>
    public static class SpellBook
    {
        // Turno de recitado en curso de cada personaje.
        static readonly Dictionary<Character, int> Recitando = new Dictionary<Character, int>();
        /// <summary>
        /// Increasing counter handed out by RecitarNpc. Each recital stores its own value in
        /// Recitando, so a delayed abort can tell whether it still belongs to the latest recital of
        /// that character.
        /// </summary>
        static int _turnoRecitado;
        // All spells.
        public static readonly List<Spell> All = new List<Spell>();
        // Relámpago: próximo momento en que puede volver a tambalear.
        static float _relampagoStagger;
        // Daño base por nivel (poder 1).
        static readonly float[] Base = { 20f, 30f, 45f, 70f, 95f, 130f, 180f };

        const SpellType I = SpellType.Instantaneo, C = SpellType.Canalizado;

        /// <summary>
        /// Main school and optional second school, applied by Reclasificar over whatever schools
        /// Add was given.
        /// </summary>
        sealed class Escuelas2 { public Escuela Main; public Escuela? Second;
            public Escuelas2(Escuela m, Escuela? s) { Main = m; Second = s; } }

        /// <summary>
        /// Overrides are applied after all builders have run. For example, barro_profundo is added
        /// as Agua with second school Tierra and ends up as Tierra with Agua; electric goes from
        /// Agua/Viento to Viento/Agua; cortina_vapor goes from Fuego/Agua to Agua/Fuego.
        /// </summary>
        static readonly Dictionary<string, Escuelas2> Clasificacion = new Dictionary<string, Escuelas2> {
            { "electric", new Escuelas2(Escuela.Viento, Escuela.Agua) },
            { "cumulonimbus", new Escuelas2(Escuela.Agua, Escuela.Viento) },
            { "cortina_vapor", new Escuelas2(Escuela.Agua, Escuela.Fuego) },
            { "barro_profundo", new Escuelas2(Escuela.Tierra, Escuela.Agua) }
        };
        /// <summary>
        /// Reclasificar checks the role sets in this order: Defensivos, Apoyos, Utilidades, with
        /// Ofensivo as the fallback. An id that appears in more than one set takes the first match,
        /// so muro_tierra and fortaleza_tierra, listed here and in Utilidades, end up Defensivo.
        /// </summary>
        static readonly HashSet<string> Defensivos = new HashSet<string> {
            "escudo_menor", "barrera_flechas", "perturbar_magia", "destello", "escudo_grupo", "barrera_sagrada",
            "barrera_reflectante", "fortaleza_divina", "escudo_sangre", "muro_tierra", "fortaleza_tierra",
            "resistencia", "inmunidad", "paso_atras", "piel_piedra", "cortina_viento", "muralla_llamas"
        };
        /// <summary>
        /// No id in this set also appears in Defensivos, so every spell listed here gets Rol.Apoyo.
        /// That includes summons and healing, which MarkCharge also treats as non-charging by
        /// school or by prefix.
        /// </summary>
        static readonly HashSet<string> Apoyos = new HashSet<string> {
            "curar", "curacion_mayor", "curacion_area", "regeneracion", "curacion_total", "santuario", "renacer",
            "aura_sagrada", "antidoto", "purificar", "purificacion_area", "sangre_templada", "purga_absoluta",
            "llamada_enjambre", "raiz_guardiana", "pacto_sangre", "senor_sangre",
            "paso_viento", "invocar_lobo", "espiritus_fuego", "invocar_bestia", "invocar_asksvin",
            "invocar_alce", "invocar_golem", "invocar_draken", "invocar_dragon", "alzar_muertos", "invocar_troll",
            "sueno_reparador"
        };
        /// <summary>
        /// The utility role only applies to ids not already claimed by Defensivos or Apoyos. The
        /// two wall spells listed here are therefore classified as Defensivo. Despejar_cielo,
        /// cortina_vapor and the movement spells end up Utilidad.
        /// </summary>
        static readonly HashSet<string> Utilidades = new HashSet<string> {
            "muro_tierra", "fortaleza_tierra", "espiritu_guia", "levitar", "aligerar", "impulso_viento",
            "encender", "pilar_tierra", "esculpir", "lavar", "despejar_cielo", "cortina_vapor", "salto_enjambre"
        };
        // Sólo se cargan los hechizos de destrucción. Los de apoyo (sanación,
        // invocación, buffs, protección de aliados) se lanzan al mantener el clic.
        static readonly HashSet<string> NoCharge = new HashSet<string> {
            "muro_tierra", "fortaleza_tierra", "espiritu_guia", "levitar", "aligerar", "atraer", "paso_viento",
            "pilar_tierra", "esculpir", "lavar", "pacto_sangre", "senor_sangre", "escudo_sangre",
            "alzar_muertos", "paso_atras", "piel_piedra", "perturbar_magia", "destello", "invocar_troll",
            "cortina_vapor", "cumulonimbus", "diluvio", "ventisca", "pantano", "barro_profundo"
        };
        // Hechizos de área: radio en metros y si se centran en quien lanza.
        struct Area { public float R; public bool Self; public Area(float r, bool self) { R = r; Self = self; } }
        /// <summary>
        /// MarkCharge copies R into Spell.Radius and Self into RadiusOnSelf for each listed id.
        /// Self marks an area centred on the caster rather than on the aim point. For example,
        /// nova_hielo hits enemies within 7 m of the player, while explosion hits 6 m around the
        /// aimed point.
        /// </summary>
        static readonly Dictionary<string, Area> Radius = new Dictionary<string, Area> {
            { "pilar_fuego", new Area(3.5f, false) }, { "explosion", new Area(6f, false) },
            { "infierno", new Area(8f, false) }, { "sol_negro", new Area(12f, false) },
            { "nova_hielo", new Area(7f, true) }, { "cero_absoluto", new Area(15f, true) },
            { "lanzas_tierra", new Area(5f, false) }, { "terremoto", new Area(15f, true) },
            { "tornado", new Area(4f, false) }, { "huracan", new Area(18f, true) }, { "lava", new Area(4f, false) },
            { "hemorragia", new Area(8f, true) }, { "tormenta_fuego", new Area(9f, false) }, { "relampago", new Area(2.5f, false) },
            { "canon_piedra", new Area(3f, false) }, { "tormenta_electrica", new Area(20f, true) },
            { "presion_gravitatoria", new Area(6f, false) }, { "pozo_gravitatorio", new Area(8f, false) },
            { "peso_cielo", new Area(12f, false) }, { "gravedad_cero", new Area(10f, false) }
        };

        /// <summary>
        /// Gives support spells an NPC version that needs no Player. Where the player version acts
        /// on the caster and nearby allies, these use actor and objetivo, fall back to the actor
        /// when there is no target, and pass null instead of a player to Fx.AlliesInRadius. This
        /// must run after the builders, because Npc looks up each id in All.
        /// </summary>
        static void ConectarApoyoNpc()
        {
            // Heals the target or, when there is none, the caster, by 50 per unit of power. For
            // example, poder 1.5 heals 75.
            Npc("curacion_mayor", (actor, objetivo, poder) => Heal(objetivo ?? actor, 50f * poder));
            Npc("curacion_area", (actor, objetivo, poder) => {
                // The ally search is centred on the actor's position. The heal is 35 × poder per
                // ally, the same as the player version.
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 8f)) Heal(aliado, 35f * poder);
            });
            Npc("regeneracion", (actor, objetivo, poder) => {
                // The caster always receives regeneration. The target gets a second application
                // only when it is a different character, so the actor is not given two stacks.
                Fx.AddSE(actor, "MT_Regeneracion", 4f * poder);
                if (objetivo != null && objetivo != actor) Fx.AddSE(objetivo, "MT_Regeneracion", 4f * poder);
            });
            Npc("curacion_total", (actor, objetivo, poder) => {
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 10f)) {
                    // NPCs give a fixed 35 vigor. The player version raises it to 45 or 55 with
                    // Sanación rank.
                    Fx.AddSE(aliado, "MT_Vigor", 35f);
                    // Healing by the maximum health fills the bar whatever the current health is.
                    Heal(aliado, aliado.GetMaxHealth());
                    Fx.AddSE(aliado, "MT_Regeneracion", 4f * poder);
                }
            });
            Npc("santuario", (actor, objetivo, poder) => {
                // The centre is captured once, so the 20 s zone stays where it was cast even if
                // the NPC moves.
                Vector3 centro = actor.transform.position;
                TotemSantuario.Crear(centro, 8f, 20f);
                // Every second for 20 s, allies within 8 m heal 8 × poder, for example 12 per tick
                // at poder 1.5. This calls Character.Heal directly, so it skips the larger effects
                // that the Heal helper plays.
                SpellRunner.Repeat(1f, 20f, () => {
                    foreach (Character aliado in Fx.AlliesInRadius(null, centro, 8f)) {
                        aliado.Heal(8f * poder, true);
                        Vfx.Heal(aliado, Vfx.Verde, false, 1f, false);
                    }
                });
            });
            Npc("escudo_grupo", (actor, objetivo, poder) => {
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 8f)) Fx.AddSE(aliado, "MT_EscudoMagico", 25f * poder);
            });
            Npc("barrera_sagrada", (actor, objetivo, poder) => {
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 6f)) Fx.AddSE(aliado, "MT_ReduccionDano", 0f);
            });
            Npc("escudo_menor", (actor, objetivo, poder) => {
                // The caster gets a shield absorbing 30 × poder. A different target gets the same
                // amount as well.
                Fx.AddSE(actor, "MT_EscudoMagico", 30f * poder);
                if (objetivo != null && objetivo != actor) Fx.AddSE(objetivo, "MT_EscudoMagico", 30f * poder);
            });
            // Stone skin lasts 30 s and absorbs 300 × poder on the target or the caster. Unlike
            // the player path, it does not scale with Tierra rank.
            Npc("piel_piedra", (actor, objetivo, poder) => PielPiedra.Dar(objetivo ?? actor, 30f, 300f * poder));
            Npc("resistencia", (actor, objetivo, poder) => {
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 8f)) Fx.AddSE(aliado, "MT_Resistencia", 0f);
            });
            Npc("inmunidad", (actor, objetivo, poder) => {
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 8f)) Fx.AddSE(aliado, "MT_Inmunidad", 0f);
            });
            // NPC cleansing goes through Purify.Send, as the player area cleanses do. The player's
            // single-target antidote calls Purify.Local instead.
            Npc("antidoto", (actor, objetivo, poder) => Purify.Send(objetivo ?? actor));
            Npc("purificacion_area", (actor, objetivo, poder) => {
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 8f)) Purify.Send(aliado);
            });
            // Same values as the player aura_sagrada: allies within 8 m of the actor get a 40 ×
            // poder shield and 4 × poder regeneration.
            Npc("aura_sagrada", (actor, objetivo, poder) => {
                foreach (Character aliado in Fx.AlliesInRadius(null, actor.transform.position, 8f)) {
                    Fx.AddSE(aliado, "MT_EscudoMagico", 40f * poder);
                    Fx.AddSE(aliado, "MT_Regeneracion", 4f * poder);
                }
            });
        }

        /// <summary>
        /// Attaches an NPC delegate to a spell that has already been added. An unknown id only logs
        /// a warning and attaches nothing, so CastNpc later returns false for that id.
        /// </summary>
        static void Npc(string id, Action<Character, Character, float> lanzar)
        {
            Spell spell = All.Find(s => s.Id == id);
            if (spell != null) spell.CastNpc = lanzar;
            else MTMagiaPlugin.Log?.LogWarning("[PRIRONOR] Hechizo de apoyo sin definir para NPC: " + id);
        }

        /// <summary>
        /// Damage profile for casters that may be NPCs. Players go through D, which also applies
        /// the local player's rhythm factor. NPCs only get the global magic multiplier. For
        /// example, an NPC with poder 2, MagiaDanoMult 1.5 and blunt 20 deals 60 blunt.
        /// </summary>
        static HitData.DamageTypes DActor(Character actor, float poder, float blunt = 0f, float pierce = 0f,
            float fire = 0f, float frost = 0f)
        {
            if (actor is Player) return D(poder, blunt: blunt, pierce: pierce, fire: fire, frost: frost);
            poder *= MTMagiaPlugin.MagiaDanoMult.Value;
            return new HitData.DamageTypes { m_blunt = blunt * poder, m_pierce = pierce * poder, m_fire = fire * poder, m_frost = frost * poder };
        }

        /// <summary>
        /// Stone bullet shared by players and NPCs. Only players get the charge and the Tierra rank
        /// bonuses.
        /// </summary>
        static void PiedraHumanoide(Character actor, Vector3 objetivo, float poder)
        {
            Player jugador = actor as Player;
            // The charge multiplier is read from Fx only for players. NPCs use 1, so their speed
            // stays at 35 and the argument after the skill stays at 30.
            float carga = jugador != null ? Fx.ChargeMult : 1f;
            // Tierra rank 2 multiplies power by 1.3 and the 30 × charge argument by 1.5. At charge
            // 4 that argument goes from 120 to 180.
            bool ancha = jugador != null && At(jugador, Escuela.Tierra, 2);
            // Players fire from StoneBullet.Origin and NPCs from CargaCompartida.OrigenVista. The
            // direction is aimed from that origin at the target point, so the bullet passes
            // through the point it was aimed at.
            Vector3 origen = jugador != null ? StoneBullet.Origin(jugador) : CargaCompartida.OrigenVista(actor);
            Vector3 dir = (objetivo - origen).normalized;
            // Speed grows with the square root of charge, so charge 4 doubles it from 35 to 70.
            // Damage per power is 20 blunt and 10 pierce, from Base[0]. The last numeric argument
            // becomes 10 instead of 1 at Tierra rank 4.
            Fx.Projectile(actor, "MT_BalaPiedra", dir, 35f * Mathf.Sqrt(carga),
                DActor(actor, poder * (ancha ? 1.3f : 1f), blunt: Base[0], pierce: Base[0] * 0.5f), Sk(Escuela.Tierra),
                30f * carga * (ancha ? 1.5f : 1f), origen, null, MTMagiaPlugin.BalaPiedraTamano.Value, 0f,
                (jugador != null && At(jugador, Escuela.Tierra, 4)) ? 10f : 1f, false, false);
        }

        /// <summary>
        /// The Character overload aims at the target's centre point. With no target, it aims 30 m
        /// straight ahead of the actor's centre.
        /// </summary>
        static void PiedraHumanoide(Character actor, Character objetivo, float poder) =>
            PiedraHumanoide(actor, objetivo != null ? objetivo.GetCenterPoint() : actor.GetCenterPoint() + actor.transform.forward * 30f, poder);

        /// <summary>
        /// Fireball for players and NPCs. Damage per power is 3 blunt plus 14 fire (Base[0] × 0.7),
        /// scaled by BolaFuegoCarga, which adds 0.43 × clamp((charge − 1) / 4, 0, 1). Charge 3
        /// gives ×1.215, charge 5 or more gives ×1.43, and NPCs always use charge 1, so ×1.
        /// </summary>
        static void FuegoHumanoide(Character actor, Vector3 dir, float poder)
        {
            Player jugador = actor as Player;
            // At Fire rank 3 the projectile gets 2.5 in the argument slot where lluvia_brasas
            // passes its 3.5 m burst; otherwise it gets 0.
            Fx.Projectile(actor, "staff_fireball_projectile", dir, 30f,
                DActor(actor, poder * BolaFuegoCarga(jugador != null ? Fx.ChargeMult : 1f), blunt: 3f, fire: Base[0] * 0.7f), Sk(Escuela.Fuego), 0f,
                null, null, 1f, (jugador != null && At(jugador, Escuela.Fuego, 3)) ? 2.5f : 0f, 1f, false, false);
        }

        /// <summary>
        /// Ice lance: 22.5 pierce and 45 frost per power, from Base[2], with no charge or rank
        /// adjustment. Of the three shared projectiles, it is the only one passing true as the
        /// final argument.
        /// </summary>
        static void HieloHumanoide(Character actor, Vector3 dir, float poder) =>
            Fx.Projectile(actor, "dragon_ice_projectile", dir, 35f,
                DActor(actor, poder, pierce: Base[2] * 0.5f, frost: Base[2]), Sk(Escuela.Agua), 0f, null, null, 1f, 0f, 1f, false, true);

        /// <summary>
        /// Entry point for NPC casts. It returns false with no side effects if the actor is missing
        /// or dead, a given target is dead, this client does not own the actor, the target is
        /// neither an enemy nor an untamed member of the actor's faction, or the spell has no NPC
        /// delegate.
        /// </summary>
        public static bool CastNpc(string id, Character actor, Character objetivo, float poder)
        {
            if (actor == null || actor.IsDead() || (objetivo != null && objetivo.IsDead())) return false;
            ZNetView zn = actor.GetComponent<ZNetView>();
            // Requiring ownership of the actor's ZNetView means only the client that simulates the
            // actor runs the cast.
            if (zn == null || !zn.IsValid() || !zn.IsOwner()) return false;
            // A target that is not an enemy is accepted only if it shares the actor's faction and
            // is not tamed. A null target or the actor itself always passes this test.
            if (objetivo != null && objetivo != actor && !BaseAI.IsEnemy(actor, objetivo) &&
                (actor.m_faction != objetivo.m_faction || objetivo.IsTamed())) return false;
            // Linear search over All by id; the first spell with that id is used.
            Spell spell = All.Find(s => s.Id == id);
            if (spell == null || spell.CastNpc == null) return false;
            // HeatOverride is global. It is set to the actor's heat only for the duration of the
            // delegate and restored in finally, so an exception inside the spell cannot leave the
            // override in place for later casts.
            float? previo = Fx.HeatOverride;
            Fx.HeatOverride = CargaCompartida.Calor(actor);
            try { spell.CastNpc(actor, objetivo, poder); }
            finally { Fx.HeatOverride = previo; }
            // After the spell fires, the shared charge is ended and the recital entry is removed.
            // Without the entry, the delayed abort scheduled by RecitarNpc finds no matching turn
            // and does nothing.
            CargaCompartida.Terminar(actor);
            Recitando.Remove(actor);
            // Aborting the channel pose comes first. The release trigger is set 0.05 s later, and
            // only if the actor still exists and is alive.
            CortarCanalizar(actor);
            ZSyncAnimation zanim = actor.GetComponent<ZSyncAnimation>();
            string golpe = Caster.LanzarAnim();
            // The trigger is set only when the animator has a trigger parameter of that name, so
            // creatures without it simply skip the animation.
            if (zanim != null && !string.IsNullOrEmpty(golpe) && zanim.HasParameter(golpe, AnimatorControllerParameterType.Trigger))
                SpellRunner.After(0.05f, () => { if (actor != null && !actor.IsDead()) zanim.SetTrigger(golpe); });
            // A short burst of recital letters (0.6 s, 6 letters) in the school's colour marks the
            // moment of casting.
            LetrasRecitado.MostrarEn(actor, Caster.SchoolColor(spell.School), 0.6f, 6);
            return true;
        }

        /// <summary>
        /// Starts an NPC recital of the given length: letters, shared charge tracking, the sustain
        /// animation and an event with the localized spell name. Casting is done separately through
        /// CastNpc. It returns false for a missing or dead actor or an unknown id.
        /// </summary>
        public static bool RecitarNpc(string id, Character actor, float segundos)
        {
            if (actor == null || actor.IsDead()) return false;
            Spell spell = All.Find(s => s.Id == id);
            if (spell == null) return false;
            // The letter count grows with the duration: 4 + 5 × seconds, rounded. A 2 s recital
            // shows 14 letters.
            LetrasRecitado.MostrarEn(actor, Caster.SchoolColor(spell.School), segundos, Mathf.RoundToInt(4f + segundos * 5f));
            // Starts shared charge tracking for this NPC and spell. CastNpc later reads the heat
            // from it and ends it.
            CargaCompartida.EmpezarNpc(actor, id, segundos);
            ZSyncAnimation zanim = actor.GetComponent<ZSyncAnimation>();
            string sostener = Caster.SustainAnim();
            if (zanim != null && !string.IsNullOrEmpty(sostener) && zanim.HasParameter(sostener, AnimatorControllerParameterType.Trigger))
                zanim.SetTrigger(sostener);
            // Announces the cast to NPC event listeners, passing the localized spell name token.
            Core.Npc.EventosNpc.Lanzo(actor, I18n.Tr.Token("magia_spell_" + id));
            // Each recital takes a new turn. The abort scheduled 0.6 s after the recital only
            // fires if the stored turn is still this one. If the NPC starts recital 6 while
            // recital 5's timer is pending, or casts or cancels (which remove the entry), the old
            // timer finds another turn or none and leaves the animation alone.
            int turno = ++_turnoRecitado;
            Recitando[actor] = turno;
            SpellRunner.After(segundos + 0.6f, () => {
                if (actor != null && Recitando.TryGetValue(actor, out int actual) && actual == turno) {
                    Recitando.Remove(actor);
                    CortarCanalizar(actor);
                }
            });
            return true;
        }

        /// <summary>
        /// Cancels an NPC recital. It drops the turn so any pending timer does nothing, ends the
        /// shared charge and stops the channel animation.
        /// </summary>
        public static void CancelarNpc(Character actor)
        {
            Recitando.Remove(actor);
            CargaCompartida.Terminar(actor);
            CortarCanalizar(actor);
        }

        /// <summary>
        /// Stops channelling on the animator by firing attack_abort and clearing attack_rapidfire.
        /// It does nothing when the actor or its ZSyncAnimation is missing.
        /// </summary>
        static void CortarCanalizar(Character actor)
        {
            ZSyncAnimation zanim = actor != null ? actor.GetComponent<ZSyncAnimation>() : null;
            if (zanim == null) return;
            zanim.SetTrigger("attack_abort");
            zanim.SetBool("attack_rapidfire", false);
        }

        // Magic damage: profiled by level, element and charge.
        static HitData.DamageTypes D(float power, float blunt = 0f, float slash = 0f, float pierce = 0f, float fire = 0f,
            float frost = 0f, float lightning = 0f, float poison = 0f, float spirit = 0f)
        {
            // Most spell damage passes through here. Power is multiplied by the configured magic
            // damage multiplier (1 if the entry is null) and by the local player's rhythm power,
            // then each type is its base times that power. For example, D(2, fire: 45) with both
            // factors at 1 gives 90 fire and zero of every other type.
            power *= ((MTMagiaPlugin.MagiaDanoMult?.Value ?? 1f)
                     * Core.Ritmo.Poder(Player.m_localPlayer));
            return new HitData.DamageTypes {
                m_blunt = blunt * power, m_slash = slash * power, m_pierce = pierce * power, m_fire = fire * power, m_frost = frost * power,
                m_lightning = lightning * power, m_poison = poison * power, m_spirit = spirit * power
            };
        }

        /// <summary>
        /// Creates a spell, appends it to All and returns it, so callers can chain assignments such
        /// as CastNpc. Mana and cooldown are raw values: Balance and the long-cooldown pass in
        /// Build change them later, and Reclasificar may replace school and school2.
        /// </summary>
        static Spell Add(string id, string name, Escuela school, int rank, SpellType type, float mana, float cooldown,
            string description, Action<Player, float> cast, bool destructive = false, Escuela? school2 = null, float health = 0f, float healthFraction = 0f)
        {
            Spell spell = new Spell { Id = id, Name = name, School = school, Rank = rank, Type = type, Mana = mana, Enfriamiento = cooldown,
                Description = description, Cast = cast, Destructive = destructive, School2 = school2, Vida = health, HealthFraction = healthFraction };
            All.Add(spell);
            return spell;
        }

        /// <summary>
        /// Skill type trained by damage from a school, taken from Escuelas.Skill.
        /// </summary>
        static Skills.SkillType Sk(Escuela e) => Escuelas.Skill(e);
        /// <summary>
        /// True when the player's rank in the school is at least the given value; the comparison is
        /// inclusive.
        /// </summary>
        static bool At(Player p, Escuela e, int rank) => Escuelas.Rank(p, e) >= rank;

        // Rangos superiores: abanico de proyectiles.
        static void Fan(Player p, int count, float step, Action<Vector3> shoot)
        {
            // Spreads count directions symmetrically around the aim direction, turning about the
            // world up axis. With count 3 and step 6 the offsets are −6°, 0° and 6°. With count 1
            // the single shot uses the aim direction itself.
            Vector3 dir = Fx.AimDir(p);
            for (int i = 0; i < count; i++) shoot(Quaternion.AngleAxis((i - (count - 1) / 2f) * step, Vector3.up) * dir);
        }

        /// <summary>
        /// Returns the closest living ally within the radius, other than the player, measured
        /// between transforms. Returns null when no ally qualifies.
        /// </summary>
        static Character NearestAlly(Player p, float radius) =>
            Fx.AlliesInRadius(p, p.transform.position, radius).Where(a => a != p && !a.IsDead())
              .OrderBy(a => Vector3.Distance(a.transform.position, p.transform.position)).FirstOrDefault();

        /// <summary>
        /// Rebuilds the whole catalogue, and the order matters. Reclasificar needs every spell
        /// present and must precede Balance, which keys on the final schools. MarkCharge sets
        /// Chargeable and radii before the per-spell overrides below, which then win; for example,
        /// pilar_tierra ends up non-chargeable. ConectarApoyoNpc needs the spells in All. Role and
        /// Sustained must be final before Activacion is chosen, and registration comes last.
        /// </summary>
        public static void Build()
        {
            // Clearing first means Build can be run again without duplicating spells.
            All.Clear();
            BuildFuego();
            BuildViento();
            BuildTierra();
            BuildSanacion();
            BuildUtilidad();
            BuildCombinada();
            Reclasificar();
            Escuelas.ReiniciarKills();
            // Example of the cost chain. Cumulonimbus, reclassified as Agua (a strong school),
            // goes from mana 60 and cooldown 60 to 81 and 75 here. The long-cooldown pass below
            // then cuts 75 to round(45) = 45.
            Balance();
            MarkCharge();
            ConectarApoyoNpc();
            // Relámpago: mantenido, carga y chupa maná igual que el resto de magia sostenida.
            foreach (Spell s in All) if (s.Id == "relampago") { s.Sustained = true; s.SustainMax = 2.5f; s.SustainCost = 0.15f; s.SustainRamp = 2f; }
            // Menos enfriamiento a los hechizos largos (salvo Renacer y Relámpago).
            foreach (Spell s in All) if (s.Enfriamiento >= 10f && s.Id != "renacer" && s.Id != "relampago") s.Enfriamiento = Mathf.Round(s.Enfriamiento * 0.6f);
            // Electric becomes a sustained spell with a 0.12 s tick and 0.12 cost, and
            // SustainPower 0.3. DamagePreview shows its damage per tick when sustaining.
            // ElectricStep only acts on every fourth call.
            foreach (Spell s in All) {
                if (s.Id == "electric") {
                    s.Sustained = true; s.SustainTick = 0.12f; s.SustainCost = 0.12f; s.SustainPower = 0.3f;
                }
            }
            // Pilar de Tierra: no se carga — se mantiene y te levanta hasta soltar.
            foreach (Spell s in All) if (s.Id == "pilar_tierra") { s.Sustained = true; s.SustainTick = 0.1f; s.SustainCost = 0.08f; s.Chargeable = false; }
            // Color por escuela; activación sostenida para los mantenidos y los ofensivos.
            foreach (Spell s in All) {
                // Colour follows the main school after reclassification. Sustained and offensive
                // spells get the Elegida activation; all others get Instantanea.
                s.Color = Caster.SchoolColor(s.School);
                s.Activacion = s.Sustained || s.Rol == Rol.Ofensivo
                    ? PRIRONOR.Core.Habilidades.Activacion.Elegida : PRIRONOR.Core.Habilidades.Activacion.Instantanea;
            }
            // Registers the finished list with the shared ability catalogue. It then installs a
            // predicate that reports offensive magic in progress whenever the caster's main spell
            // has the Ofensivo role; the player argument is not consulted.
            PRIRONOR.Core.Habilidades.Catalogo.Registrar(All);
            PRIRONOR.Core.Habilidades.Habilidad.OfensivoMagiaEnMarcha =
                p => Caster.Principal != null && Caster.Principal.Rol == Rol.Ofensivo;
        }
        /// <summary>
        /// Applies the school overrides from Clasificacion and gives each spell a role. See the
        /// role sets above for which set takes precedence.
        /// </summary>
        static void Reclasificar() {
            foreach (Spell s in All) {
                Escuelas2 v;
                if (Clasificacion.TryGetValue(s.Id, out v)) { s.School = v.Main; s.School2 = v.Second; }
                s.Rol = Defensivos.Contains(s.Id) ? Rol.Defensivo : Apoyos.Contains(s.Id) ? Rol.Apoyo : Utilidades.Contains(s.Id) ? Rol.Utilidad : Rol.Ofensivo;
            }
        }
        /// <summary>
        /// Decides which spells charge while the button is held and copies area radii. A spell
        /// counts as support by school (Sanación, Desintoxicación, Barrera, Invocación) or by the
        /// invocar and espiritus prefixes. Support spells never charge except sello, and a NoCharge
        /// id never charges. For example, impulso_viento (Viento, not listed) charges, while
        /// cumulonimbus is blocked by NoCharge.
        /// </summary>
        static void MarkCharge() {
            foreach (Spell s in All) {
                // Sólo las destrucciones se cargan. Apoyo (sanación, invocación, buffs y
                // protección de aliados) y los de la lista NoCharge se lanzan sin carga.
                bool apoyo = s.School == Escuela.Sanacion || s.School == Escuela.Desintoxicacion || s.School == Escuela.Barrera
                    || s.School == Escuela.Invocacion || s.Id.StartsWith("invocar") || s.Id.StartsWith("espiritus");
                s.Chargeable = (s.Id == "sello" || !apoyo) && !NoCharge.Contains(s.Id);
                Area a; if (Radius.TryGetValue(s.Id, out a)) { s.Radius = a.R; s.RadiusOnSelf = a.Self; }
            }
        }
        /// <summary>
        /// Raises costs for every school except Fire. Agua, Viento, Tierra and Sangre pay 35 % more
        /// mana (rounded) and get a 25 % longer cooldown; every other school pays 20 % and 10 %.
        /// For example, curar (Sanación, 10 mana, 2 s) becomes 12 mana and 2.2 s.
        /// </summary>
        static void Balance() {
            foreach (Spell s in All) {
                if (s.School == Escuela.Fuego) continue;
                bool fuerte = s.School == Escuela.Agua || s.School == Escuela.Viento || s.School == Escuela.Tierra || s.School == Escuela.Sangre;
                s.Mana = Mathf.Round(s.Mana * (fuerte ? 1.35f : 1.2f)); s.Enfriamiento = s.Enfriamiento * (fuerte ? 1.25f : 1.1f);
            }
        }
        /// <summary>
        /// Returns enemies within range whose direction from the player lies within acos(minDot) of
        /// the flattened aim: 0.6 is about 53°, 0.5 is 60° and 0.45 about 63°. Only the aim is
        /// flattened; the offset to each enemy keeps its height, which lowers the dot product for
        /// enemies well above or below.
        /// </summary>
        static IEnumerable<Character> Cone(Player p, float range, float minDot)
        {
            Vector3 fwd = Fx.AimDir(p); fwd.y = 0; fwd.Normalize();
            return Fx.EnemiesInRadius(p, p.transform.position, range)
                .Where(c => Vector3.Dot(fwd, (c.transform.position - p.transform.position).normalized) >= minDot);
        }
        /// <summary>
        /// Returns enemies along the camera ray, nearest first. An enemy qualifies if its centre
        /// lies in front of the camera and within width of the ray; the camera forward is a unit
        /// vector, so the cross product's magnitude is that perpendicular distance. Candidates are
        /// gathered within range + 5 m of the player, not of the camera.
        /// </summary>
        static IEnumerable<Character> Line(Player p, float range, float width)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            Vector3 origin = cam.position, dir = cam.forward;
            return Fx.EnemiesInRadius(p, p.transform.position, range + 5f).Select(c => new { c, v = c.GetCenterPoint() - origin })
                .Where(x => Vector3.Dot(x.v, dir) > 0f && Vector3.Cross(dir, x.v).magnitude <= width)
                .OrderBy(x => x.v.magnitude).Select(x => x.c);
        }

        // Pilar de Tierra: base, polvo y columna en curso.
        static Vector3 _pilarStart; static float _pilarPolvo;

        /// <summary>
        /// Natural stone prefabs tried in order for a material to copy. The first one with a
        /// MeshRenderer and a material wins.
        /// </summary>
        static readonly string[] PilarRocas = { "rock4_forest", "Rock_3", "rock1_mountain", "rock4_coast", "stone_wall_4x2" };
        /// <summary>
        /// Column raised by the current Pilar de Tierra sustain. A new sustain, or a column that no
        /// longer exists, makes PilarStep build a fresh one.
        /// </summary>
        static Transform _pilar;
        /// <summary>
        /// PilarAncho is the column width in metres. PilarSeguridad is the rise, 80 m, at which the
        /// sustain ends; the explosion spell also passes this constant. PilarSalida is the
        /// horizontal drift, 1.3 m, allowed from the base.
        /// </summary>
        const float PilarAncho = 2.6f, PilarSeguridad = 80f, PilarSalida = 1.3f;
        /// <summary>
        /// Layers that count as ground when finding the pillar base under the player.
        /// </summary>
        static readonly int MascaraSuelo = UnityEngine.LayerMask.GetMask("terrain", "Default", "static_solid", "piece");

        /// <summary>
        /// Meshes built once and reused by every column and spike.
        /// </summary>
        static Mesh _rockColumn;
        static Mesh _spike;
        /// <summary>
        /// Demister ball prefab, searched for once. _bolaBuscada records that the search has run,
        /// even when nothing was found, so the warning is logged once.
        /// </summary>
        static GameObject _bolaNiebla;
        static bool _bolaBuscada;
        /// <summary>
        /// Reused buffer holding the projectile snapshot that Cortina de Viento takes on each tick.
        /// </summary>
        static readonly List<Projectile> _cortina = new List<Projectile>();
        /// <summary>
        /// Earliest time at which a new electric beam may paralyse again.
        /// </summary>
        static float _paralisisNext;
        /// <summary>
        /// Counts ElectricStep calls so that only one call in four does any work.
        /// </summary>
        static int _electricTick;
        /// <summary>
        /// Travel speed of the visual bolt in m/s. Impact delays are distance divided by this
        /// value, so 16 m takes 0.5 s.
        /// </summary>
        const float RayoVelocidad = 32f;
        static readonly Color VientoLineas = new Color(0.95f, 0.95f, 1f, 0.5f);
        const float AlcanceAliento = 9f;

        // Pilar de Tierra: alza la columna bajo el jugador mientras se mantiene.
        static void PilarStep(Player p, float pw)
        {
            // A new sustain, or a missing column, resets the base to the ground under the player.
            // It then registers a displacement whose release lets the pillar go, and checks ward
            // access within 3 m; without access the sustain ends before anything is built.
            if (Caster.SustainStarted || _pilar == null) {
                _pilarStart = SueloBajo(p.transform.position);
                Core.Habilidades.Desplazamiento.Empezar("pilar", () => Caster.SoltarPilar(p));
                if (!PrivateArea.CheckAccess(_pilarStart, 3f, true)) {
                    p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_can_t_raise_ground_here"), 0, null);
                    Caster.StopSustain();
                    return;
                }
                _pilar = NewPillar(_pilarStart);
                // MT_CaidaTierra is removed and added again so its duration restarts with each new
                // column.
                p.GetSEMan().RemoveStatusEffect("MT_CaidaTierra".GetStableHashCode());
                p.GetSEMan().AddStatusEffect("MT_CaidaTierra".GetStableHashCode(), true, 0, 0f); Particulas.Tierra(_pilarStart, 1.2f, 1.5f);
            }
            // Drifting more than 1.3 m horizontally from the base ends the sustain, and so does
            // rising 80 m or more above it. Both tests run on every step, before the column is
            // resized.
            Vector3 desvio = p.transform.position - _pilarStart;
            desvio.y = 0f;
            if (desvio.sqrMagnitude > PilarSalida * PilarSalida) {
                Caster.StopSustain();
                return;
            }
            float subida = p.transform.position.y - _pilarStart.y;
            if (subida >= PilarSeguridad) {
                Caster.StopSustain();
                return;
            }
            // The column top follows the player's feet. The unit mesh spans −0.5 to 0.5, so a
            // scale of newHeight + 2 centred at start + (newHeight − 2) / 2 puts the top at start
            // + newHeight and the bottom 2 m underground. For a 3 m rise, newHeight is 2.95, the
            // scale 4.95, and the top sits 5 cm below the feet.
            float newHeight = Mathf.Max(0.3f, subida - 0.05f);
            _pilar.localScale = new Vector3(PilarAncho, newHeight + 2f, PilarAncho);
            _pilar.position = new Vector3(_pilarStart.x, _pilarStart.y + (newHeight - 2f) / 2f, _pilarStart.z);
            MeshRenderer mr = _pilar.GetComponent<MeshRenderer>();
            // The texture repeats vertically by height over width, so the rock pattern does not
            // stretch as the column grows.
            if (mr != null && mr.sharedMaterial != null) {
                mr.sharedMaterial.mainTextureScale = new Vector2(1f, (newHeight + 2f) / PilarAncho);
            }
            // Dust bursts at most once every 0.3 s while the column rises.
            if (Time.time >= _pilarPolvo) {
                _pilarPolvo = Time.time + 0.3f;
                Particulas.Tierra(_pilarStart + UnityEngine.Random.insideUnitSphere * 0.6f, 1f, 0.5f);
            }
            // Each step applies an upward push of 4.5, so the player keeps rising with the column.
            p.ForceJump(Vector3.up * 4.5f, false);
        }
        static Vector3 SueloBajo(Vector3 punto)
        {
            // Casts a ray from 0.5 m above the point straight down for 40 m, ignoring triggers. If
            // nothing is hit, the point itself is returned as the ground.
            if (!Physics.Raycast(punto + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 40f, MascaraSuelo, QueryTriggerInteraction.Ignore)) return punto;
            return hit.point;
        }
        static Mesh RockColumnMesh()
        {
            // The mesh is built once and cached. The fixed seed 7 makes every run produce the same
            // jagged shape.
            if (_rockColumn != null) return _rockColumn;
            System.Random rnd = new System.Random(7);
            List<Vector3> verts = new List<Vector3>(); List<int> tris = new List<int>();
            // Nine sides and five bands give 6 × 9 = 54 side vertices, plus a top and a bottom
            // centre, 56 in all. Ring radius narrows from 0.56 at the bottom to 0.46 at the top,
            // and each vertex is jittered by a factor between 0.85 and 1.15.
            const int sides = 9; const int rings = 5;
            for (int k = 0; k <= rings; k++) {
                float y = (-0.5f + k / (float)rings);
                float radius = Mathf.Lerp(0.56f, 0.46f, k / (float)rings);
                for (int s = 0; s < sides; s++) {
                    float a = s / (float)sides * 2f * Mathf.PI;
                    float r = radius * (0.85f + 0.3f * (float)rnd.NextDouble());
                    verts.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                }
            }
            // Two triangles per side quad join ring k to ring k + 1. The modulo wraps the last
            // side back to the first vertex of the ring.
            for (int k = 0; k < rings; k++) for (int s = 0; s < sides; s++) {
                int i0 = k * sides + s, i1 = k * sides + (s + 1) % sides, j0 = i0 + sides, j1 = i1 + sides;
                tris.AddRange(new[] { i0, j0, i1, i1, j0, j1 });
            }
            // The top and bottom caps are fans around centre vertices at y = ±0.5. The bottom uses
            // the reverse winding of the top so the two caps face opposite ways.
            int top = rings * sides; int center = verts.Count; verts.Add(new Vector3(0, 0.5f, 0));
            for (int s = 0; s < sides; s++) tris.AddRange(new[] { top + s, center, top + (s + 1) % sides });
            int bottom = verts.Count; verts.Add(new Vector3(0, -0.5f, 0));
            for (int s = 0; s < sides; s++) tris.AddRange(new[] { s, (s + 1) % sides, bottom });
            _rockColumn = new Mesh { name = "MT_ColumnaRoca" };
            _rockColumn.SetVertices(verts); _rockColumn.SetTriangles(tris, 0); _rockColumn.RecalculateNormals(); _rockColumn.RecalculateBounds();
            // UV cilíndricas: ángulo alrededor del eje y altura.
            Vector2[] uvs = new Vector2[verts.Count];
            // Cylindrical UVs: u is the angle mapped from −π..π to 0..1, and v is the height
            // mapped from −0.5..0.5 to 0..1.
            for (int k = 0; k < verts.Count; k++) uvs[k] = new Vector2(Mathf.Atan2(verts[k].z, verts[k].x) / (2f * Mathf.PI) + 0.5f, verts[k].y + 0.5f);
            _rockColumn.uv = uvs;
            return _rockColumn;
        }
        /// <summary>
        /// Places a column whose top is height above the ground under at, with its base 1 m
        /// underground: scale height + 1, centred at ground + (height − 1) / 2. For lanza_tierra's
        /// 2.6 m spike, the mesh runs from ground − 1 to ground + 2.6. With pointed set, the spike
        /// mesh replaces both the filter and collider mesh, and RocaMagia marks the object.
        /// </summary>
        public static Transform RockColumn(Vector3 at, float width, float height, bool pointed = false)
        {
            float ground = GroundY(at);
            Transform t = NewPillar(new Vector3(at.x, ground, at.z));
            if (t == null) return null;
            t.localScale = new Vector3(width, height + 1f, width);
            t.position = new Vector3(at.x, ground + (height - 1f) / 2f, at.z);
            if (pointed) {
                MeshFilter mf = t.GetComponent<MeshFilter>();
                mf.sharedMesh = SpikeMesh();
                MeshCollider mc = t.GetComponent<MeshCollider>();
                if (mc != null) mc.sharedMesh = mf.sharedMesh;
                RocaMagia.MarcarPunta(t.gameObject);
            }
            MeshRenderer mr = t.GetComponent<MeshRenderer>();
            // La textura se escala en V con la altura para que no se estire.
            if (mr != null && mr.sharedMaterial != null) mr.sharedMaterial.mainTextureScale = new Vector2(1f, (height + 1f) / Mathf.Max(0.3f, width));
            return t;
        }
        static Mesh SpikeMesh()
        {
            // The spike is built from the column mesh. Each vertex's horizontal offset shrinks
            // from full width at the bottom (y = −0.5) to 5 % at the top (y = 0.5), so a vertex
            // halfway up keeps 52.5 % of its radius. Triangles and UVs are copied from the column.
            if (_spike != null) return _spike;
            Mesh basico = RockColumnMesh();
            Vector3[] puntos = basico.vertices;
            for (int i = 0; i < puntos.Length; i++) {
                float arriba = Mathf.Clamp01(1f - (puntos[i].y + 0.5f));
                puntos[i] = new Vector3(puntos[i].x * Mathf.Lerp(0.05f, 1f, arriba), puntos[i].y, puntos[i].z * Mathf.Lerp(0.05f, 1f, arriba));
            }
            _spike = new Mesh { name = "MT_PuaRoca" };
            _spike.vertices = puntos;
            _spike.triangles = basico.triangles;
            _spike.uv = basico.uv;
            _spike.RecalculateNormals();
            _spike.RecalculateBounds();
            return _spike;
        }

        // Highest solid surface under a point (terrain, pieces, Default rock).
        static float GroundY(Vector3 at)
        {
            // The ray starts 6 m above the point and reaches 30 m, so it finds surfaces from 6 m
            // above down to 24 m below. On a miss it uses the zone system's ground height, or the
            // point's own height if there is no zone system.
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            if (Physics.Raycast(at + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 30f, mask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
        }

        // Muro de piedra que sube piso a piso; con relleno añade piezas bajo la base
        // si el suelo baja. baseFija fija una base común para que los muros contiguos
        // arranquen a la misma altura y se encadenen.
        static void StoneWall(Vector3 at, Quaternion rot, int pisos, bool relleno = true,
            float? baseFija = null, Vector3? fortaleza = null, int lado = -1)
        {
            // Samples the ground at five points 1 m apart across the wall's width, from −2 to 2 m,
            // to find the highest and lowest ground.
            Vector3 lateral = rot * Vector3.right;
            float alto = float.MinValue, bajo = float.MaxValue;
            for (int k = -2; k <= 2; k++) {
                float suelo = GroundY(at + lateral * k);
                alto = Mathf.Max(alto, suelo); bajo = Mathf.Min(bajo, suelo);
            }
            // A shared baseFija wins. Otherwise, with fill the wall starts 0.1 m below the highest
            // sample; without fill it starts 0.2 m below the lowest sample.
            float y = baseFija ?? (relleno ? alto - 0.1f : bajo - 0.2f);
            FortalezaRefugio.Marcar(Temporary.Spawn("stone_wall_4x2", new Vector3(at.x, y, at.z), rot, 0f), fortaleza, lado);
            MuroEmerge.Subir(new Vector3(at.x, y, at.z), true);
            // Extra floors stack 2 m apart above the base. Each one rises through MuroEmerge and
            // is marked with the same fortress centre and side.
            for (int p = 1; p < pisos; p++) {
                FortalezaRefugio.Marcar(Temporary.Spawn("stone_wall_4x2", new Vector3(at.x, y + 2f * p, at.z), rot, 0f), fortaleza, lado);
                MuroEmerge.Subir(new Vector3(at.x, y + 2f * p, at.z), false);
                Particulas.Tierra(new Vector3(at.x, y + 2f * p, at.z), 2f, 0.7f);
            }
            Particulas.Tierra(at - lateral * 1.8f, 1.2f, 1f);
            Particulas.Tierra(at + lateral * 1.8f, 1.2f, 1f);
            // Fill: while the base is more than 0.15 m above the lowest sample, up to four more
            // pieces go in, 2 m lower each. For example, with highest ground 10 and lowest 7 the
            // base is 9.9. Pieces are added at 7.9 and 5.9, and then 5.9 − 7 is negative, so the
            // loop stops.
            for (int n = 0; n < 4 && relleno && y - bajo > 0.15f; n++) {
                y -= 2f;
                FortalezaRefugio.Marcar(Temporary.Spawn("stone_wall_4x2", new Vector3(at.x, y, at.z), rot, 0f), fortaleza, lado);
                MuroEmerge.Subir(new Vector3(at.x, y, at.z), false);
            }
            Fx.Visual("vfx_RockDestroyed", at);
        }
        // Terremoto: ground wave of stone and dust.
        static void OndaTerremoto(Vector3 c, float r)
        {
            // Draws a ring shockwave at ground height, then six dust puffs evenly spaced around
            // the circle. Adding r to the angle rotates the puff pattern, so waves of different
            // radius don't line up.
            FuegoVfx.Onda(new Vector3(c.x, GroundY(c) + 0.1f, c.z), r, 0.5f, new Color(0.55f, 0.45f, 0.32f), new Color(0.32f, 0.25f, 0.18f));
            for (int i = 0; i < 6; i++) {
                float a = i * 60f * Mathf.Deg2Rad + r; Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                Particulas.Tierra(new Vector3(p.x, GroundY(p), p.z), 0.8f, 0.5f);
            }
            Fx.Visual("sfx_rock_destroyed", c);
        }

        // Cortina de Viento: aparta la niebla de las Tierras Nubladas con una copia
        // local de la bola de luz (Demister) de Valheim, de mayor alcance, que se
        // destruye al terminar.
        static void AbrirNiebla(Player p, float segundos)
        {
            // On first use, looks through ObjectDB's status effects for a Demister that has a ball
            // prefab.
            if (!_bolaBuscada && ObjectDB.instance != null) {
                _bolaBuscada = true;
                foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects) {
                    if (effect is SE_Demister demister && demister.m_ballPrefab != null) {
                        _bolaNiebla = demister.m_ballPrefab;
                        break;
                    }
                }
                if (_bolaNiebla == null) MTMagiaPlugin.Log.LogWarning("Cortina de Viento: no se encontró la bola de luz (Demister) de Valheim");
            }
            if (_bolaNiebla == null || p == null) return;
            // The copy is parented to the player, 2.2 m above them. Kinematic rigidbodies keep it
            // following the parent, its ZNetView components are destroyed, and its particle force
            // fields reach 80 % further. The delayed Destroy removes it after the given seconds.
            GameObject bola = UnityEngine.Object.Instantiate(_bolaNiebla, p.transform.position + Vector3.up * 2.2f, Quaternion.identity, p.transform);
            foreach (Rigidbody rb in bola.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
            foreach (ZNetView zn in bola.GetComponentsInChildren<ZNetView>()) UnityEngine.Object.Destroy(zn);
            foreach (ParticleSystemForceField campo in bola.GetComponentsInChildren<ParticleSystemForceField>()) campo.endRange *= 1.8f;
            UnityEngine.Object.Destroy(bola, segundos);
        }

        // ¿El bicho está envenenado o quemándose?
        static bool EnvenenadoOArdiendo(Character c)
        {
            // A null character, SE manager or effect list counts as not affected. Otherwise the
            // function matches status effects whose names begin with Poison or Burning.
            List<StatusEffect> efectos = c?.GetSEMan()?.GetStatusEffects();
            if (efectos == null) return false;
            foreach (StatusEffect efecto in efectos) {
                if (efecto == null) continue;
                string nombre = efecto.name;
                if (nombre != null && (nombre.StartsWith("Poison") || nombre.StartsWith("Burning"))) return true;
            }
            return false;
        }

        // Polvo de piedras y polvo oscuro que sube del área alrededor del Poder de la Gravedad.
        static void PresionVisual(Vector3 c, float radius) => PresionGravedadVfx.Lanzar(c, radius);

        // Stone material taken from the game's own natural rocks. Without it the
        // column is gray; with it, it matches the biome's stone.
        public static Material RockMaterial()
        {
            // Copies the first natural rock material it finds, so later tiling changes don't touch
            // the prefab's own material. Otherwise it copies the Club material, or builds one from
            // the first shader found, tinted white when KeepStones is set and brown otherwise. It
            // returns null when none of these is available.
            foreach (string prefabName in PilarRocas) {
                Material shared = Fx.Prefab(prefabName)?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
                if (shared != null) return new Material(shared);
            }
            Material madera = Fx.Prefab("Club")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            Shader sh = Shader.Find("Custom/Piece") ?? Shader.Find("Custom/Lit") ?? Shader.Find("Sprites/Default");
            Material m = madera != null ? new Material(madera) : (sh != null ? new Material(sh) : null);
            if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", MTMagiaPlugin.KeepStones() ? Color.white : new Color(0.42f, 0.36f, 0.3f));
            return m;
        }

        // Quita una roca: por red si está registrada, si no en local.
        static void Retirar(Transform t)
        {
            // Networked rocks are claimed first so this client can destroy them through ZNetScene.
            // Anything else is destroyed locally, and a null transform is ignored.
            if (t == null) return;
            ZNetView zn = t.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid() && ZNetScene.instance != null) {
                zn.ClaimOwnership(); ZNetScene.instance.Destroy(t.gameObject);
            } else UnityEngine.Object.Destroy(t.gameObject);
        }

        /// <summary>
        /// Creates a rock through RocaMagia at the point with a low starting scale of 2.6 × 0.3 ×
        /// 2.6 and plays rock-break effects. Callers resize it afterwards.
        /// </summary>
        static Transform NewPillar(Vector3 at)
        {
            GameObject pilar = RocaMagia.Crear(at);
            pilar.transform.position = at;
            pilar.transform.localScale = new Vector3(PilarAncho, 0.3f, PilarAncho);
            Fx.Visual("vfx_RockDestroyed", at, 0.8f); Fx.Visual("sfx_rock_destroyed", at);
            return pilar.transform;
        }

        // Viste un objeto como roca: malla, renderer, collider convexo y material.
        public static void VestirRoca(GameObject go, bool punta)
        {
            // Si ya lleva nuestra malla no se vuelve a vestir.
            MeshFilter ya = go.GetComponent<MeshFilter>();
            // Both generated meshes have names starting with MT_, which marks an object that has
            // already been dressed, so it is left as it is.
            if (ya != null && ya.sharedMesh != null && ya.sharedMesh.name.StartsWith("MT_")) return;
            // Existing renderers, filters and colliders are removed immediately rather than at the
            // end of the frame, so a new MeshFilter and MeshRenderer can be added to the same
            // object straight away.
            foreach (Renderer old in go.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(old);
            foreach (MeshFilter old in go.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(old);
            foreach (Collider old in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(old);
            Mesh mesh = punta ? SpikeMesh() : RockColumnMesh();
            MeshFilter mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            MeshCollider mc = go.AddComponent<MeshCollider>();
            // The collider uses the same mesh as the filter and is set to convex.
            mc.sharedMesh = mesh; mc.convex = true;
            int capa = LayerMask.NameToLayer("static_solid");
            if (capa >= 0) go.layer = capa; // Same physics layer as the natural stones.
            Material mat = null;
            // Searches for a rock material the same way RockMaterial does. Its fallback also
            // whitens the main texture and drops the normal map before tinting.
            foreach (string prefabName in PilarRocas) { mat = Fx.Prefab(prefabName)?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial; if (mat != null) break; }
            if (mat != null) mat = new Material(mat); else {
                Material madera = Fx.Prefab("Club")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
                Shader sh = Shader.Find("Custom/Piece") ?? Shader.Find("Custom/Lit") ?? Shader.Find("Sprites/Default");
                mat = madera != null ? new Material(madera) : (sh != null ? new Material(sh) : null);
                if (mat != null) {
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                    if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", MTMagiaPlugin.KeepStones() ? Color.white : new Color(0.42f, 0.36f, 0.3f));
                }
            }
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }
        // Escala la roca y encoge proporcionalmente la textura (no se estira de lado a lado).
        public static void EscalarRoca(Transform t, Vector3 escala)
        {
            // Sets the scale and repeats the texture vertically by height over width, with width
            // clamped to at least 0.3. A scale of (2, 6, 2) gives a vertical tiling of 3.
            t.localScale = escala;
            MeshRenderer mr = t.GetComponent<MeshRenderer>();
            if (mr != null && mr.sharedMaterial != null) mr.sharedMaterial.mainTextureScale = new Vector2(1f, escala.y / Mathf.Max(0.3f, escala.x));
        }

        // Rayo eléctrico: continuo desde el bastón hasta lo que se apunte, salta en
        // cadena a los enemigos cercanos y paraliza. El impacto se retrasa a la
        // llegada del rayo viajero a cada punto.
        static void ElectricStep(Player p, float pw)
        {
            // A new sustain resets the counter so its first call fires. After that, only calls 0,
            // 4, 8 and so on do any work.
            if (Caster.SustainStarted) _electricTick = 0;
            if (_electricTick++ % 4 != 0) return;
            // Aims from the staff tip at the point 60 m along the aim, falling back to the
            // player's forward when the two nearly coincide. PuntoRayo then ends the 30 m beam at
            // the first surface it meets.
            Vector3 desde = Fx.StaffTip(p), dir = Fx.AimPoint(p, 60f) - desde;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward;
            Vector3 hasta = PuntoRayo(p, desde, dir, 30f);
            // Snaps the end point to the centre of the enemy nearest to it within 2.5 m, so near
            // misses still land on a target.
            Character blanco = null; float mejor = 2.5f;
            foreach (Character c in Fx.EnemiesInRadius(p, hasta, 2.5f)) {
                float d = Vector3.Distance(hasta, c.GetCenterPoint());
                if (d < mejor) { mejor = d; blanco = c; }
            }
            if (blanco != null) hasta = blanco.GetCenterPoint();
            Fx.Visual("sfx_staff_lightning_fire", desde);
            RayoViajero.Lanzar(desde, hasta, Rayo.Azul, RayoVelocidad);
            // Paralysis is allowed on a new sustain, or once 2 s have passed since the last
            // paralysing beam.
            bool paraliza = Caster.SustainStarted || Time.time >= _paralisisNext;
            if (paraliza) _paralisisNext = Time.time + 2f;
            float poder = pw * 4f;
            // Damage lands when the travelling bolt arrives, after distance / 32 seconds; a 24 m
            // beam hits after 0.75 s. The impact uses four times the step's power.
            SpellRunner.After(Vector3.Distance(desde, hasta) / RayoVelocidad, () => ImpactoRayo(p, hasta, poder, paraliza));
        }
        static Vector3 PuntoRayo(Player p, Vector3 desde, Vector3 dir, float alcance)
        {
            // RaycastAll does not return hits in any guaranteed order, so the loop keeps the
            // nearest hit and skips colliders belonging to the casting player. With no hit, the
            // point at full range is used.
            int mascara = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "vehicle");
            Vector3 punto = desde + dir * alcance; float corta = alcance;
            foreach (RaycastHit hit in Physics.RaycastAll(desde, dir, alcance, mascara, QueryTriggerInteraction.Ignore)) {
                if (hit.distance >= corta) continue;
                if (p != null && hit.collider.GetComponentInParent<Player>() == p) continue;
                corta = hit.distance; punto = hit.point;
            }
            return punto;
        }

        // Onda del ciervo del trueno; `escala` cambia su tamaño.
        static void OndaCiervo(Player p, Vector3 punto, float escala = 1f)
        {
            // The shockwave faces horizontally from the player toward the point. It uses the
            // identity rotation when the two coincide or there is no player. Its colliders are
            // removed so it only shows, and it is destroyed after 2 s.
            Vector3 hacia = punto - (p != null ? p.transform.position : punto); hacia.y = 0f;
            GameObject fx = Fx.LocalCopy(Fx.Prefab("fx_eikthyr_forwardshockwave"), punto, hacia.sqrMagnitude > 0.01f ? Quaternion.LookRotation(hacia) : Quaternion.identity);
            if (fx == null) return;
            fx.transform.localScale *= escala;
            foreach (Collider col in fx.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
            UnityEngine.Object.Destroy(fx, 2f);
        }

        // Daño del rayo y, al llegar, la onda del ciervo, el impacto, la paralización
        // y los rebotes en cadena.
        static void ImpactoRayo(Player p, Vector3 punto, float poder, bool paraliza)
        {
            // The impact hits enemies within 1.5 m for 22.5 lightning per power (Base[2] × 0.5),
            // paralyses them when allowed, damages objects within 1.2 m, and then chains.
            if (p == null) return;
            Fx.Visual("sfx_weapons_lightning_impact", punto);
            OndaCiervo(p, punto);
            HashSet<Character> golpeados = new HashSet<Character>(Fx.EnemiesInRadius(p, punto, 1.5f));
            foreach (Character c in golpeados) {
                Fx.Damage(p, c, D(poder, lightning: Base[2] * 0.5f), Escuelas.Skill(Escuela.Viento), stagger: 0.5f);
                if (paraliza) Fx.AddSE(c, "MT_Paralisis");
            }
            Fx.DamageObjects(p, punto, 1.2f, D(poder, lightning: Base[2] * 0.5f));
            // Cadena: cada rebote sale de donde acabó el anterior, se lanza cuando éste
            // llega y pierde un 25 % de fuerza.
            Vector3 desde = punto; float atenuacion = 0.35f, retraso = 0f;
            // Up to four jumps, each to the nearest not-yet-hit enemy within 8 m of the previous
            // point. The factor starts at 0.35 and loses a quarter per jump: 0.35, 0.26, 0.20 and
            // 0.15 of Base[2], which is 15.8, 11.8, 8.9 and 6.6 lightning per power. The hit set
            // stops any enemy being struck twice.
            for (int i = 0; i < 4; i++) {
                Character sig = null; float mejor = 8f;
                foreach (Character c in Fx.EnemiesInRadius(p, desde, 8f)) {
                    if (golpeados.Contains(c)) continue;
                    float d = Vector3.Distance(desde, c.GetCenterPoint());
                    if (d < mejor) { mejor = d; sig = c; }
                }
                if (sig == null) break;
                golpeados.Add(sig);
                // Copies into locals, so each delayed closure keeps this jump's origin, target and
                // factor instead of the values after the loop has moved on.
                Vector3 origen = desde, objetivo = sig.GetCenterPoint(); Character elegido = sig; float eco = atenuacion;
                float viaje = Vector3.Distance(origen, objetivo) / RayoVelocidad;
                SpellRunner.After(retraso, () => RayoViajero.Lanzar(origen, objetivo, Rayo.Azul, RayoVelocidad));
                // Delays accumulate, so each bolt leaves when the previous one lands and its
                // damage comes when it arrives. A dead or destroyed target is skipped at that
                // moment.
                retraso += viaje;
                SpellRunner.After(retraso, () => {
                    if (elegido == null || elegido.IsDead()) return;
                    OndaCiervo(p, elegido.transform.position, 0.6f);
                    Fx.Damage(p, elegido, D(poder, lightning: Base[2] * eco), Escuelas.Skill(Escuela.Viento), stagger: 0.5f);
                });
                desde = objetivo; atenuacion *= 0.75f;
            }
        }

        /// <summary>
        /// A lightning strike drawn from 30 m above the point, with flashes and sparks, followed by
        /// area damage with stagger 2 that trains the Viento skill.
        /// </summary>
        static void Strike(Player p, Vector3 point, float radius, HitData.DamageTypes damage)
        {
            // Bolt: brief white flash at the strike point.
            Fx.Visual("fx_Lightning", point);
            Rayo.Bolt(point + Vector3.up * 30f, point, Rayo.Azul, 1.6f, 0.35f);
            Fx.Visual("fx_chainlightning_hit", point);
            FuegoVfx.Destello(point, 30f, 7f, 0.35f, new Color(0.6f,0.75f,1f));
            Rayo.Sparks(point, Rayo.Azul, 8, 1.4f);
            Fx.DamageArea(p, point, radius, damage, Sk(Escuela.Viento), stagger: 2f);
        }
        // Ondas, destello y viento al invocar un clima.
        static void ClimaInvocado(Player p, Color a, Color b)
        {
            // Two expanding rings in the given colours, the second one smaller and with the
            // colours swapped 0.3 s later, plus a flash and an upward column of wind.
            Vector3 pos = p.transform.position;
            FuegoVfx.Onda(pos, 10f, 0.9f, a, b);
            SpellRunner.After(0.3f, () => FuegoVfx.Onda(pos, 6f, 0.7f, b, a));
            FuegoVfx.Destello(pos, 18f, 3f, 1f, a);
            Vfx.Wind(pos + Vector3.up * 0.5f, Vector3.up, 20f, 30f, new Color(b.r, b.g, b.b, 0.6f));
        }
        // Point on the ground at random between two radii around the caster.
        static Vector3 SueloAlAzar(Player p, float min, float max)
        {
            // Picks a random horizontal direction times a random distance between min and max,
            // then sets the height to the ground there.
            Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(min, max);
            Vector3 pos = p.transform.position + new Vector3(r.x, 0f, r.y);
            pos.y = GroundY(pos); return pos;
        }

        // One bolt on a random enemy; if there's nobody, on the ground in a ring.
        static void StrikeRandom(Player p, float radius, HitData.DamageTypes damage)
        {
            // Picks a random enemy within the radius of the player. With none, it strikes the
            // ground somewhere 6 m to radius away. Either way it makes a 2 m strike plus the
            // Eikthyr visual.
            List<Character> cerca = Fx.EnemiesInRadius(p, p.transform.position, radius);
            Vector3 punto = cerca.Count > 0 ? cerca[UnityEngine.Random.Range(0, cerca.Count)].transform.position : SueloAlAzar(p, 6f, radius);
            Strike(p, punto, 2f, damage);
            Rayo.EikthyrStrike(punto, 0.8f);
        }
        /// <summary>
        /// Every second for the duration, shows tar and dust inside the area. It applies Tared and
        /// a 0.6 MT_Lento to enemies within the radius of the fixed centre.
        /// </summary>
        static void Swamp(Player p, Vector3 center, float radius, float duration)
        {
            SpellRunner.Repeat(1f, duration, () => {
                Fx.Visual("fx_blobtar_tarball_hit", center + UnityEngine.Random.insideUnitSphere * radius * 0.6f);
                Particulas.Tierra(center + UnityEngine.Random.insideUnitSphere * radius * 0.6f, 0.8f, 0.4f);
                foreach (Character c in Fx.EnemiesInRadius(p, center, radius)) {
                    Fx.AddSE(c, "Tared");
                    Fx.AddSE(c, "MT_Lento", 0.6f);
                }
            });
        }

        // Nube de humo blanco: mientras estés dentro, los enemigos que te
        // perseguían pierden el objetivo.
        static void Smoke(Player p, Vector3 center, float radius, float duration)
        {
            // Particle count grows with the radius: a 12 m cloud bursts 144 particles and then
            // emits 168 per second, capped at 2500.
            Particulas.Spawn(center + Vector3.up * 1.2f, new Particulas.Config {
                ColorA = new Color(1f, 1f, 1f, 0.75f), ColorB = new Color(0.9f, 0.93f, 0.96f, 0.6f),
                LifeMin = 3f, LifeMax = 5f, SpeedMin = 0.05f, SpeedMax = 0.4f, SizeMin = 2.5f, SizeMax = 4.5f,
                Radius = radius, Hemisphere = true, Additive = false, Burst = (int)(radius * 12f), Rate = radius * 14f,
                Duration = duration, FadeIn = 0.25f, Grow = 1.4f, Gravity = -0.01f, Max = 2500
            });
            Fx.Visual("vfx_steam", center);
            // Humo records the cloud. Every 0.5 s, if Humo reports the player inside smoke,
            // monsters within radius + 25 m whose AI target is the player lose that target and
            // their alert.
            Humo.Add(center, radius, duration);
            SpellRunner.Repeat(0.5f, duration, () => {
                if (p == null || !Humo.Inside(p.transform.position)) return;
                foreach (Character c in Fx.EnemiesInRadius(p, center, radius + 25f)) {
                    MonsterAI monster = c.GetComponent<MonsterAI>();
                    if (monster == null || Core.Campos.ObjetivoIA(monster) != p) continue;
                    Core.Campos.ObjetivoIA(monster) = null; Core.Campos.Alertar(monster, false);
                }
            });
        }

        // Remolino que avanza durante 8 s, golpea, empuja y daña estructuras.
        // fire = versión de fuego.
        static void Whirlwind(Player p, float power, Vector3 start, HitData.DamageTypes tick, bool fire = false)
        {
            // Direction and start time are captured once. The funnel moves in a straight line
            // along the player's facing at cast time at 1.5 m/s, so after 8 s it is 12 m from its
            // start.
            Vector3 dir = p.transform.forward;
            float t0 = Time.time;
            TornadoVfx embudo = TornadoVfx.Crear(start, 8f, fire);
            SpellRunner.Repeat(0.5f, 8f, () => {
                Vector3 pos = start + dir * ((Time.time - t0) * 1.5f);
                if (embudo != null) embudo.Mover(pos);
                if (fire) FuegoVfx.Brasas(pos, 1f, 12, 0.8f);
                else Vfx.Leaves(pos + Vector3.up * 0.5f, Vector3.up, 4f, 8);
                // Structures take twice the tick's blunt plus fire damage on each tick. If D
                // returned 7 blunt for the tornado, structures take 14.
                Fx.DamageStructures(p, pos, 4f, (tick.m_blunt + tick.m_fire) * 2f);
                foreach (Character c in Fx.EnemiesInRadius(p, pos, 4f)) {
                    // Enemies within 4 m of the funnel get a hit whose direction points toward its
                    // centre, with push 40 and stagger multiplier 1.5. The HitData is built
                    // directly rather than through Fx.Damage.
                    HitData hit = new HitData { m_damage = tick, m_point = c.GetCenterPoint(), m_dir = (pos - c.transform.position).normalized,
                        m_skill = Sk(Escuela.Viento), m_pushForce = 40f, m_staggerMultiplier = 1.5f };
                    hit.SetAttacker(p);
                    c.Damage(hit);
                }
            });
        }
        // Cura, efectos verdes y aura curativa.
        static void Heal(Character c, float amount)
        {
            // Heals with the game's heal and plays a bigger green burst for amounts of 60 or more.
            // The hand and aura effects start on the local player even when the healer is another
            // character.
            c.Heal(amount, true);
            Vfx.Heal(c, Vfx.Verde, true, amount >= 60f ? 2.5f : 1.5f, false);
            Vfx.HealHand(Player.m_localPlayer); AuraCurativa.Start(c, Player.m_localPlayer);
        }

        /// <summary>
        /// Spells mixing two schools. Their final schools come from Reclasificar, which overrides
        /// what Add is given here for the ids listed in Clasificacion.
        /// </summary>
        static void BuildCombinada()
        {
            Add("barro_profundo", "Ciénaga Tóxica", Escuela.Agua, 1, I, 25, 15,
                "Un pantano de 8 m con una nube verde de veneno durante 18 s: frena, embarra y envenena a los enemigos que entran.", (p, pw) => {
                // The aim point is fixed at cast time. The swamp slows enemies for 18 s, and every
                // 3 s enemies within 8 m take 12 poison per power (Base[1] × 0.4).
                Vector3 pt = Fx.AimPoint(p, 25f);
                Swamp(p, pt, 8f, 18f);
                Fx.Visual("fx_Bonemass_aoe_start", pt, 1.2f);
                SpellRunner.Repeat(3f, 18f, () => {
                    Fx.Visual("fx_Bonemass_aoe_start", pt + UnityEngine.Random.insideUnitSphere * 4f, 0.8f);
                    foreach (Character c in Fx.EnemiesInRadius(p, pt, 8f)) Fx.Damage(p, c, D(pw, poison: Base[1] * 0.4f), Escuelas.Skill(Escuela.Agua), stagger: 1f);
                });
            }, school2: Escuela.Tierra);
            Add("cortina_vapor", "Cortina de Vapor", Escuela.Fuego, 1, I, 15, 30,
                "Nube de vapor blanco de 12 m durante 20 s: dentro no te ven ni te oyen, y quien te perseguía pierde tu rastro.", (p, pw) => Smoke(p, p.transform.position, 12f, 20f), school2: Escuela.Agua);
            // Electric has no one-shot body: ElectricStep is its cast delegate, and Build makes it
            // sustained.
            Add("electric", "Relámpago", Escuela.Agua, 2, I, 35, 8,
                "Mantén el clic: rayo continuo desde tu bastón hasta lo que apuntas (30 m) que salta a 4 enemigos cercanos, cada vez más débil; daña y paraliza (a los jefes solo los tambalea).",
                ElectricStep, school2: Escuela.Viento);
            Add("tormenta_fuego", "Flash Over", Escuela.Fuego, 3, C, 100, 40,
                "El fuego se propaga de golpe por un área de 9 m: ideal contra hordas o enemigos enormes.", (p, pw) => {
                // Six fireball hits scatter within 7 m for show only. A single damage pass deals
                // 63 fire per power (Base[3] × 0.9) within 9 m.
                Vector3 pt = Fx.AimPoint(p, 30f);
                FuegoVfx.Onda(pt, 9f, 0.6f);
                FuegoVfx.Estallido(pt + Vector3.up * 1f, 4f, 220);
                FuegoVfx.Brasas(pt, 4f, 200, 1.2f);
                FuegoVfx.Destello(pt, 30f, 7f, 1f);
                for (int i = 0; i < 6; i++) { Vector2 off = UnityEngine.Random.insideUnitCircle * 7f; Fx.Visual("vfx_FireballHit", pt + new Vector3(off.x, 0f, off.y), 1.5f); }
                Fx.DamageArea(p, pt, 9f, D(pw, fire: Base[3] * 0.9f), Sk(Escuela.Fuego), stagger: 1.5f);
            });
            Add("lava", "Charco de Lava", Escuela.Fuego, 3, C, 110, 45,
                "Charco de lava 15 s.", (p, pw) => {
                // The pool is fixed at the aim point. Every second for 15 s, enemies within 4 m
                // take 28 fire per power. The trailing true and Escuela.Tierra fill in destructive
                // and school2.
                Vector3 pt = Fx.AimPoint(p, 25f);
                Fx.Crater(pt, 2f);
                FuegoVfx.Onda(pt, 4f, 0.5f);
                FuegoVfx.Llamas(pt, 3.5f, 15f, 200f, 0.8f);
                FuegoVfx.Humo(pt + Vector3.up * 0.5f, 1.5f, 0, 15f, 3f);
                FuegoVfx.Destello(pt, 12f, 3f, 15f, new Color(1, 0.3f, 0.05f));
                SpellRunner.Repeat(1f, 15f, () => {
                    FuegoVfx.Brasas(pt + UnityEngine.Random.insideUnitSphere * 2.5f, 0.4f, 15, 0.5f);
                    Fx.Visual("fx_fireball_staff_explosion", pt + UnityEngine.Random.insideUnitSphere * 2f, 0.6f);
                    Fx.DamageArea(p, pt, 4f, D(pw, fire: Base[3] * 0.4f), Sk(Escuela.Fuego), stagger: 1f);
                });
            }, true, Escuela.Tierra);
            Add("ventisca", "Ventisca", Escuela.Agua, 3, C, 85, 60,
                "Tormenta de nieve 60 s: congela y frena.", (p, pw) => {
                // The area follows the player: each 2 s tick reads the current position and hits
                // enemies within 20 m for 7 frost per power plus a 0.3 slow.
                Weather.Force(p, "SnowStorm", 60f);
                AguaVfx.Ventisca(p.transform.position);
                ClimaInvocado(p, new Color(0.85f, 0.93f, 1f), Color.white);
                SpellRunner.Repeat(2f, 60f, () => {
                    foreach (Character c in Fx.EnemiesInRadius(p, p.transform.position, 20f)) { Fx.Damage(p, c, D(pw, frost: Base[3] * 0.1f), Escuelas.Skill(Escuela.Agua), stagger: 1f); Fx.AddSE(c, "MT_Lento", 0.3f); }
                });
            }, school2: Escuela.Viento);
            Add("aura_sagrada", "Aura Sagrada", Escuela.Sanacion, 4, C, 110, 60,
                "Escudo y curación por tiempo al grupo.", (p, pw) => {
                // Player version of the group aura: allies within 8 m get a 40 × pw shield and 4 ×
                // pw regeneration.
                foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 8f)) {
                    Fx.AddSE(c, "MT_EscudoMagico", 40f * pw);
                    Fx.AddSE(c, "MT_Regeneracion", 4f * pw);
                }
            }, school2: Escuela.Barrera);
        }

        // ----------------------------- FIRE -----------------------------
        static void BuildFuego()
        {
            // Add returns the spell, so the NPC delegate is attached inline. NPCs only fire at a
            // target other than themselves, aiming from their view origin to its centre.
            Add("bola_fuego", "Bola de Fuego", Escuela.Fuego, 0, SpellType.Instantaneo, 9, 2,
                "Una bola de fuego que se vuelve más grande y letal al canalizar. Santo: explota en área.",
                (p, pw) => FuegoHumanoide(p, Fx.AimDir(p), pw)).CastNpc = (actor, objetivo, poder) => {
                    if (objetivo != null && objetivo != actor)
                        FuegoHumanoide(actor, (objetivo.GetCenterPoint() - CargaCompartida.OrigenVista(actor)).normalized, poder);
                };
            Add("lluvia_brasas", "Exodus Flame", Escuela.Fuego, 2, SpellType.Instantaneo, 38, 6,
                "Reúnes una gran ola de llamas y la sueltas: estalla al impactar en un área de 3,5 m. Tan caliente que, lanzada muy cerca, también te quema.", (p, pw) => {
                // A large fireball (size 2, 3.5 m burst) dealing 5 blunt and 72 fire per power.
                // The caster then takes a flat 2 fire hit with no attacker on every cast.
                Fx.Projectile(p, "staff_fireball_projectile", Fx.AimDir(p), 26f, D(pw, blunt: 5f, fire: Base[2] * 1.6f), Sk(Escuela.Fuego),
                    0f, null, null, 2f, 3.5f, 1f, false, false);
                FuegoVfx.Brasas(Fx.CastOrigin(p), 0.5f, 60, 0.8f);
                FuegoVfx.Destello(Fx.CastOrigin(p), 8f, 3f, 0.4f);
                HitData quemadura = new HitData() { m_damage = new HitData.DamageTypes() { m_fire = 2f } };
                p.Damage(quemadura);
            });
            Add("pilar_fuego", "Pilar de Fuego", Escuela.Fuego, 1, SpellType.Canalizado, 20, 6,
                "Columna de fuego en área con quemadura larga.", (p, pw) => {
                // Hits within 3.5 m of an aim point up to 40 m away, for 33 fire per power
                // (Base[1] × 1.1).
                Vector3 pt = Fx.AimPoint(p, 40f);
                PilarFuegoVfx.Crear(pt, 1.6f, 9f, 1.5f);
                FuegoVfx.Onda(pt, 4f, 0.45f);
                FuegoVfx.Brasas(pt, 1.5f, 80, 1f);
                FuegoVfx.Humo(pt + Vector3.up * 9f, 1.5f, 12, 0.1f, 0f);
                FuegoVfx.Destello(pt, 14f, 4f, 1.5f);
                Fx.DamageArea(p, pt, 3.5f, D(pw, fire: Base[1] * 1.1f), Sk(Escuela.Fuego), stagger: 1f);
            });
            Add("grieta_ardiente", "Grieta Ardiente", Escuela.Fuego, 3, SpellType.Canalizado, 60, 20,
                "Una grieta de fuego se abre en el suelo y avanza 15 m en línea recta hacia donde apuntas: quema y tambalea a los enemigos que pilla.", (p, pw) => {
                // Uses the flattened aim. Six segments 2.5 m apart start 1.5 m ahead and appear
                // 0.15 s apart, the last one 14 m out after 0.75 s. The shared set lets each enemy
                // be hurt once by the whole fissure, and i copies paso so each closure sees its
                // own step.
                Vector3 dir = Fx.AimDir(p); dir.y = 0f; dir.Normalize();
                Vector3 origen = p.transform.position + dir * 1.5f;
                HashSet<Character> ya = new HashSet<Character>();
                for (int paso = 0; paso < 6; paso++) {
                    int i = paso;
                    SpellRunner.After(i * 0.15f, () => {
                        if (p == null) return;
                        Vector3 c = origen + dir * (i * 2.5f);
                        GameObject fx = Fx.LocalCopy(Fx.Prefab("Fader_Fissure_AOE"), c, Quaternion.LookRotation(dir));
                        if (fx != null) { foreach (Collider col in fx.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col); UnityEngine.Object.Destroy(fx, 3f); }
                        foreach (Character x in Fx.EnemiesInRadius(p, c, 2f)) {
                            if (!ya.Add(x)) continue;
                            Fx.Damage(p, x, D(pw, fire: Base[3] * 0.8f), Sk(Escuela.Fuego), stagger: 2f);
                        }
                    });
                }
                Fx.Visual("sfx_fader_fissure", p.transform.position);
            });
            Add("muralla_llamas", "Muralla de Llamas", Escuela.Fuego, 4, SpellType.Canalizado, 80, 30,
                "Levantas delante de ti un muro de fuego de 10 m durante 10 s: quema a los enemigos que lo cruzan o se quedan dentro.", (p, pw) => {
                // The wall stands 5 m ahead, across the player's facing. Every 0.5 s for 10 s,
                // enemies within 5.5 m of its centre and no more than 1.5 m in front of or behind
                // it take 14.25 fire per power (Base[4] × 0.15).
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                Vector3 centro = p.transform.position + fwd * 5f;
                Vector3 lateral = Vector3.Cross(Vector3.up, fwd);
                GameObject muro = Fx.LocalCopy(Fx.Prefab("Fader_WallOfFire_AOE"), centro, Quaternion.LookRotation(lateral));
                if (muro != null) { foreach (Collider col in muro.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col); UnityEngine.Object.Destroy(muro, 10f); }
                Fx.Visual("sfx_fader_firewall_start", centro);
                SpellRunner.Repeat(0.5f, 10f, () => {
                    if (p == null) return;
                    foreach (Character c in Fx.EnemiesInRadius(p, centro, 5.5f)) {
                        if (Mathf.Abs(Vector3.Dot(c.transform.position - centro, fwd)) > 1.5f) continue;
                        Fx.Damage(p, c, D(pw, fire: Base[4] * 0.15f), Sk(Escuela.Fuego), stagger: 1f);
                    }
                });
            });
            Add("explosion", "Explosión", Escuela.Fuego, 4, SpellType.Canalizado, 90, 15,
                "Gran explosión que lanza a los enemigos.", (p, pw) => {
                    // Deals 57 blunt plus 57 fire per power (Base[4] × 0.6 each) within 6 m of an
                    // aim point up to 40 m away, with stagger 2.
                    Vector3 pt = Fx.AimPoint(p, 40f);
                    Fx.Visual("fx_fireball_staff_explosion", pt, 3f);
                    Fx.Visual("fx_goblinking_nova", pt);
                    FuegoVfx.Estallido(pt + Vector3.up * 1f, 3f, 180);
                    FuegoVfx.Onda(pt, 7f, 0.5f);
                    FuegoVfx.Brasas(pt, 1f, 150, 1.4f);
                    FuegoVfx.Humo(pt + Vector3.up * 2f, 2.5f, 30, 0.1f, 0f);
                    FuegoVfx.Destello(pt, 25f, 6f, 0.8f);
                    GameCamera.instance?.AddShake(pt, 30f, 1f, false);
                    Fx.DamageArea(p, pt, 6f, D(pw, blunt: Base[4] * 0.6f, fire: Base[4] * 0.6f), Sk(Escuela.Fuego), PilarSeguridad, 2f);
                });
            Add("infierno", "Fuego Esmeralda", Escuela.Fuego, 5, C, 135, 45,
                "Durante 4 s sueltas un aliento de fuego VERDE en cono de 10 m que quema todo lo que toca y prende los árboles.", (p, pw) => {
                // The flame copy is created on the first tick, follows the caster's origin and aim
                // on later ticks, and destroys itself after 4.2 s. Each tick burns enemies in a 10
                // m cone (dot 0.6) for 32.5 fire per power and damages trees 6 m ahead.
                UnityEngine.GameObject llama = null;
                SpellRunner.Repeat(0.4f, 4f, () => {
                    if (p == null || p.IsDead()) return;
                    UnityEngine.Vector3 dir = Fx.AimDir(p);
                    if (llama == null) { llama = Fx.LocalCopy(Fx.Prefab("Fader_Flamebreath_AOE"), Fx.CastOrigin(p), Quaternion.LookRotation(dir)); if (llama != null) { foreach (Collider col in llama.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col); UnityEngine.Object.Destroy(llama, 4.2f); } Fx.Visual("sfx_fader_firebreath_out", Fx.CastOrigin(p)); } else { llama.transform.position = Fx.CastOrigin(p); llama.transform.rotation = Quaternion.LookRotation(dir); }
                    foreach (Character c in Cone(p, 10f, 0.6f)) Fx.Damage(p, c, D(pw, fire: Base[5] * 0.25f), Sk(Escuela.Fuego), stagger: 1f);
                    Fx.DamageTrees(p, Fx.CastOrigin(p) + dir * 6f, 4f, 120f);
                });
            }, true);
            Add("sol_negro", "Lluvia de Astros", Escuela.Fuego, 6, C, 190, 100,
                "Durante 4 s caen meteoros del cielo sobre un área de 12 m donde apuntas: cada uno estalla con fuego y empuje; queman árboles y el terreno.", (p, pw) => {
                // Four meteors per second for 4 s. Each one targets a random point within 12 m of
                // the aim and falls from 30 m up with up to 6 m horizontal offset, dealing 14.4
                // blunt and 36 fire per power. Trees within 12 m are hit 0.2 s after the shower.
                Vector3 pt = Fx.AimPoint(p, 40f);
                GameCamera.instance?.AddShake(pt, 60f, 0.6f, false);
                Fx.Visual("sfx_fader_spawn_meteor_ambience", pt);
                SpellRunner.Repeat(0.25f, 4f, () => {
                    if (p == null) return;
                    Vector2 off = UnityEngine.Random.insideUnitCircle * 12f;
                    Vector3 suelo = pt + new Vector3(off.x, 0f, off.y);
                    Vector3 arriba = suelo + new Vector3(UnityEngine.Random.Range(-6f, 6f), 30f, UnityEngine.Random.Range(-6f, 6f));
                    Fx.Projectile(p, "projectile_meteor", (suelo - arriba).normalized, 35f, D(pw, blunt: Base[6] * 0.08f, fire: Base[6] * 0.2f), Sk(Escuela.Fuego),
                        60f, arriba, null, 1f, 3f, 2f, false, false);
                });
                SpellRunner.After(4.2f, () => { Fx.DamageTrees(p, pt, 12f, 600f); FuegoVfx.Humo(pt + Vector3.up * 3f, 5f, 40, 3f, 15f); });
            }, true);

            // -------------------- ICE --------------------
            Add("bala_agua", "Bala de Agua", Escuela.Agua, 0, I, 6, 1,
                "Bola de agua que revienta y moja a todos en 2,5 m: mojados, el rayo les hace el doble y el hielo un 50 % más, y se les apaga el fuego. Santo: 3 bolas.", (p, pw) => {
                // At Agua rank 3, three balls fan out at −6°, 0° and 6°. BolaAguaSiguiente is set
                // right before each projectile, so each ball gets the flag.
                Fan(p, At(p, Escuela.Agua, 3) ? 3 : 1, 6f, dir => {
                    Fx.BolaAguaSiguiente = true;
                    Fx.Projectile(p, "staff_iceshard_projectile", dir, 28f, D(pw, blunt: Base[0] * 0.85f), Sk(Escuela.Agua),
                        25f, null, "Wet", 1f, 2.5f, 1f, false, false);
                });
            });
            Add("cascada", "Aliento Helado", Escuela.Agua, 1, I, 14, 4,
                "Soplas un chorro de niebla helada en cono de 9 m: hiela, frena mucho y aparta a los enemigos.", (p, pw) => {
                // The dragon breath copy is scaled to 45 % and destroyed after 2 s. The damage
                // comes from the 9 m cone (dot 0.45): 30 frost per power, Frost and a 0.5 slow.
                Vector3 dir = Fx.AimDir(p);
                // El aliento helado del dragón se reduce para que salga de la mano.
                GameObject niebla = Fx.LocalCopy(Fx.Prefab("vfx_dragon_coldbreath"), Fx.CastOrigin(p), Quaternion.LookRotation(dir));
                if (niebla != null) { niebla.transform.localScale *= 0.45f; UnityEngine.Object.Destroy(niebla, 2f); }
                Fx.Visual("sfx_dragon_coldbreath_start", Fx.CastOrigin(p)); Vfx.Wind(Fx.CastOrigin(p), dir, 9f, 25f, new Color(0.85f, 0.95f, 1f, 0.7f), false);
                Particulas.Spawn(Fx.CastOrigin(p) + dir * 0.5f, new Particulas.Config { ColorA = new Color(0.92f, 0.96f, 1f, 0.45f), ColorB = new Color(0.8f, 0.9f, 1f, 0.3f), LifeMin = 0.6f, LifeMax = 1f, SpeedMin = 6f, SpeedMax = 10f, SizeMin = 0.5f, SizeMax = 0.9f, Radius = 0.3f, Rate = 120f, Duration = 0.5f, Additive = false, FadeIn = 0.1f, Grow = 3f }).transform.rotation = Quaternion.LookRotation(dir);
                foreach (Character c in Cone(p, 9f, 0.45f)) {
                    Fx.Damage(p, c, D(pw, frost: Base[1]), Sk(Escuela.Agua), 60f, 1f);
                    Fx.AddSE(c, "Frost");
                    Fx.AddSE(c, "MT_Lento", 0.5f);
                }
            });
            Add("lanza_hielo", "Lanza de Hielo", Escuela.Agua, 2, I, 24, 2,
                "Proyectil que congela.", (p, pw) => HieloHumanoide(p, Fx.AimDir(p), pw)).CastNpc = (actor, objetivo, poder) => {
                    if (objetivo != null && objetivo != actor) HieloHumanoide(actor, (objetivo.GetCenterPoint()
                        - CargaCompartida.OrigenVista(actor)).normalized, poder);
                };
            Add("cumulonimbus", "Cumulonimbus", Escuela.Agua, 3, C, 60, 60,
                "Una nube de tormenta se forma sobre ti y descarga rayos sobre los enemigos cercanos: 5 en Santo, 8 en Rey, 10 en Emperador y 12 en Dios (el último, mayor). Mojados, el rayo les hace el doble.", (p, pw) => {
                // Forces a thunderstorm for 60 s. The bolts come from Cumulonimbus.Lanzar, with 84
                // lightning per power (Base[3] × 1.2).
                Weather.Force(p, "ThunderStorm", 60f);
                Cumulonimbus.Lanzar(p, D(pw, lightning: Base[3] * 1.2f), Sk(Escuela.Viento));
            });
            Add("nova_hielo", "Nova de Hielo", Escuela.Agua, 4, C, 75, 20,
                "Onda helada a tu alrededor que congela.", (p, pw) => {
                // Centred on the caster: enemies within 7 m take 95 frost per power and get Frost
                // and a 0.5 slow.
                Fx.Visual("fx_fenring_icenova", p.transform.position, 1.5f);
                Fx.Visual("fx_DvergerMage_Nova_ring", p.transform.position);
                foreach (Character c in Fx.EnemiesInRadius(p, p.transform.position, 7f)) { Fx.Damage(p, c, D(pw, frost: Base[4]), Sk(Escuela.Agua), stagger: 1f); Fx.AddSE(c, "Frost"); Fx.AddSE(c, "MT_Lento", 0.5f); Fx.Visual("vfx_ColdBall_Hit", c.GetCenterPoint()); }
            });
            Add("despejar_cielo", "Despejar Cielo", Escuela.Viento, 2, I, 60, 90,
                "Aparta las nubes: cielo despejado 3 min (quita lluvia, tormenta o nieve) y te seca.", (p, pw) => {
                // Forces clear weather for 180 s, adds a chronicle entry once, and removes Wet
                // from the caster.
                Weather.Force(p, "Clear", 180f); Core.Diario.Cronica.AnotarUnaVez(p, "despejar_cielo", "cronica_sky_cleared");
                p.GetSEMan().RemoveStatusEffect("Wet".GetStableHashCode());
                Vfx.Wind(Fx.CastOrigin(p), Vector3.up, 12f, 60f, new Color(0.95f, 0.95f, 1f, 0.5f));
                Magia.VientoLineas.Anillo(p.transform.position + Vector3.up, 9f, 8, 2);
                p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_sky_clears"));
            });
            Add("diluvio", "Diluvio", Escuela.Agua, 5, C, 110, 60,
                "Lluvia torrencial 90 s que frena a los enemigos.", (p, pw) => {
                // Rain for 90 s. Every 2 s, enemies within 25 m of the player's current position
                // get a 0.3 slow and Wet.
                Weather.Force(p, "Rain", 90f);
                AguaVfx.Diluvio(p.transform.position);
                ClimaInvocado(p, new Color(0.35f, 0.6f, 1f), new Color(0.6f, 0.85f, 1f));
                SpellRunner.Repeat(2f, 90f, () => {
                    foreach (Character c in Fx.EnemiesInRadius(p, p.transform.position, 25f)) { Fx.AddSE(c, "MT_Lento", 0.3f); Fx.AddSE(c, "Wet"); }
                });
            });
            Add("cero_absoluto", "Cero Absoluto", Escuela.Agua, 6, C, 170, 90,
                "Una lluvia de esquirlas de hielo cae del cielo en 15 m: congela a los enemigos 1,2 s y luego se rompen en hielo con mucho daño.", (p, pw) => {
                // Everything anchors to c0, the cast position, except the falling shards. Those
                // are visual copies destroyed after 0.6 s, one every 0.12 s for 2 s, within 14 m
                // of the player's current position.
                Vector3 c0 = p.transform.position;
                SpellRunner.Repeat(0.12f, 2f, () => {
                    Vector2 off = UnityEngine.Random.insideUnitCircle * 14f;
                    Vector3 suelo = (p != null ? p.transform.position : c0) + new Vector3(off.x, 0f, off.y);
                    GameObject bala = Fx.LocalCopy(Fx.Prefab("dragon_ice_projectile"), suelo + new Vector3(2f, 18f, 0f), Quaternion.LookRotation(new Vector3(-2f, -18f, 0f)));
                    if (bala != null) UnityEngine.Object.Destroy(bala, 0.6f);
                    SpellRunner.After(0.5f, () => Fx.Visual("vfx_dragon_ice_hit", suelo, 0.8f));
                });
                Fx.Visual("fx_DvergerMage_Nova_start", c0);
                Fx.Visual("fx_DvergerMage_Nova_ring", c0, 2f);
                Fx.Visual("fx_fenring_icenova", c0, 3f);
                Particulas.Spawn(c0 + Vector3.up * 1f, new Particulas.Config { ColorA = new Color(0.6f, 0.85f, 1f), ColorB = Color.white, LifeMin = 0.6f, LifeMax = 1.2f, SpeedMin = 10f, SpeedMax = 18f, SizeMin = 0.15f, SizeMax = 0.4f, Radius = 0.5f, Burst = 400, Gravity = 0.4f });
                Particulas.Spawn(c0 + Vector3.up * 0.3f, new Particulas.Config { ColorA = new Color(0.75f, 0.92f, 1f, 0.8f), ColorB = new Color(0.9f, 0.97f, 1f, 0.6f), LifeMin = 1.2f, LifeMax = 1.6f, SpeedMin = 11f, SpeedMax = 12f, SizeMin = 1.2f, SizeMax = 2f, Radius = 0.5f, Hemisphere = true, Burst = 250, Additive = false, Grow = 1.8f });
                Particulas.Spawn(c0 + Vector3.up * 9f, new Particulas.Config { ColorA = Color.white, ColorB = new Color(0.8f, 0.92f, 1f), LifeMin = 3f, LifeMax = 4f, SpeedMin = 0f, SpeedMax = 0.3f, SizeMin = 0.08f, SizeMax = 0.18f, Radius = 15f, Rate = 300f, Duration = 5f, Gravity = 0.15f, Max = 3000 });
                // Two rings of ice bursts: 8 bursts 5 m out after 0.15 s, then 14 bursts 10 m out
                // after 0.4 s. Only the first burst in each ring plays the sound.
                for (int r = 0; r < 2; r++) { float ro = 5f + r * 5f; int k = 8 + r * 6; float retraso = 0.15f + r * 0.25f;
                    for (int i = 0; i < k; i++) { float ang = i * Mathf.PI * 2f / k; Vector3 desplaz = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * ro; bool sonido = i == 0;
                        SpellRunner.After(retraso, () => { Vector3 sz = (p != null ? p.transform.position : c0) + desplaz; Fx.Visual("vfx_dragon_ice_hit", sz, 0.8f); if (sonido) Fx.Visual("sfx_dragon_coldball_explode", sz); }); } }
                HieloAgua.Freeze(c0, 15f, 30f);
                // Enemies within 15 m of c0 are frozen and slowed, and non-bosses are also
                // paralysed. After 1.2 s, each one that is still a valid target shatters for 180
                // frost per power. target copies c so each closure keeps its own enemy.
                foreach (Character c in Fx.EnemiesInRadius(p, c0, 15f)) {
                    Character target = c;
                    Fx.AddSE(target, "Frost");
                    // Los jefes no se paralizan: solo se congelan y frenan.
                    if (!target.IsBoss()) Fx.AddSE(target, "MT_Paralisis", 1.5f);
                    Fx.AddSE(target, "MT_Lento", 0.6f);
                    Fx.Visual("vfx_ColdBall_Hit", target.GetCenterPoint());
                    Particulas.IceCage(target, 1.2f);
                    SpellRunner.After(1.2f, () => {
                        if (!Fx.IsValidTarget(p, target)) return;
                        Particulas.Spawn(target.GetCenterPoint(), new Particulas.Config { ColorA = new Color(0.6f, 0.85f, 1f), ColorB = Color.white, LifeMin = 0.5f, LifeMax = 1f, SpeedMin = 3f, SpeedMax = 7f, SizeMin = 0.1f, SizeMax = 0.3f, Radius = 0.6f, Burst = 80, Gravity = 1.2f });
                        Fx.Visual("vfx_ice_destroyed", target.GetCenterPoint(), 1.5f);
                        Fx.Visual("fx_iceshard_hit", target.GetCenterPoint());
                        Fx.Damage(p, target, D(pw, frost: Base[6]), Sk(Escuela.Agua), stagger: 1f);
                    });
                }
            });
        }

        // ----------------------------- SANACIÓN -----------------------------
        static void BuildSanacion()
        {
            // Heals 20 per power. At Sanación rank 3, the nearest living ally within 10 m gets the
            // same heal. The NPC version heals the target, or the caster when there is none.
            Add("curar", "Curar", Escuela.Sanacion, 0, SpellType.Instantaneo, 10, 2,
                "Cura 20 de vida. Santo: también al aliado más cercano.", (p, pw) => { Heal(p, 20f * pw); var a = At(p, Escuela.Sanacion, 3) ? NearestAlly(p, 10f) : null; if (a != null) Heal(a, 20f * pw); }).CastNpc = (actor, objetivo, poder) => Heal(objetivo ?? actor, 20f * poder);
            Add("curacion_mayor", "Curación Mayor", Escuela.Sanacion, 1, I, 20, 3,
                "Cura 50 de vida.", (p, pw) => Heal(p, 50f * pw));
            Add("curacion_area", "Curación en Área", Escuela.Sanacion, 2, I, 30, 6,
                "Cura a ti y a los aliados cercanos.", (p, pw) => { foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 8f)) Heal(c, 35f * pw); });
            Add("sueno_reparador", "Sueño reparador", Escuela.Sanacion, 2, I, 60, 5,
                "Calma el cuerpo: asimila el esfuerzo del día como si durmieras (50 % en Avanzado, hasta 90 % en Dios) y quita Trasnochado. No sube el tōki. Una vez por día, fuera de combate.",
                (p, pw) => SuenoReparador.Lanzar(p));
            Add("regeneracion", "Regeneración", Escuela.Sanacion, 3, SpellType.Instantaneo, 40, 20,
                "Cura por tiempo 20 s a ti y a un aliado cercano.", (p, pw) => {
                Fx.AddSE(p, "MT_Regeneracion", 4f * pw);
                // Picks the first ally in the returned list other than the player, which is not
                // necessarily the nearest one.
                Character a = Fx.AlliesInRadius(p, p.transform.position, 10f).FirstOrDefault(x => x != p);
                if (a != null) Fx.AddSE(a, "MT_Regeneracion", 4f * pw);
            });
            Add("curacion_total", "Curación Total", Escuela.Sanacion, 4, C, 80, 60,
                "Llena la vida del grupo cercano y da Vigor 2 min: +35 % de vida máxima (Emperador +45 %, Dios +55 %).", (p, pw) => {
                // Vigor is 35, rising to 45 at Sanación rank 5 and 55 at rank 6. Allies within 10
                // m are then healed to full and given regeneration.
                float vigor = At(p, Escuela.Sanacion, 6) ? 55f : At(p, Escuela.Sanacion, 5) ? 45f : 35f;
                foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 10f)) {
                    Fx.AddSE(c, "MT_Vigor", vigor);
                    Heal(c, c.GetMaxHealth());
                    Fx.AddSE(c, "MT_Regeneracion", 4f * pw);
                }
            });
            Add("santuario", "Santuario", Escuela.Sanacion, 5, C, 110, 60,
                "Zona de 20 s que cura a los aliados dentro.", (p, pw) => {
                // Same as the NPC version: a fixed centre, 8 m radius, and 8 × pw healing per
                // second for 20 s.
                Vector3 center = p.transform.position;
                TotemSantuario.Crear(center, 8f, 20f);
                SpellRunner.Repeat(1f, 20f, () => {
                    foreach (Character c in Fx.AlliesInRadius(p, center, 8f)) { c.Heal(8f * pw, true); Vfx.Heal(c, Vfx.Verde, false, 1f, false); }
                });
            });
            // Build leaves its 1800 s cooldown out of the long-cooldown reduction, but Balance
            // still raises it by 10 %.
            Add("renacer", "Renacer", Escuela.Sanacion, 6, C, 150, 1800, "60 s: el próximo golpe mortal a un aliado lo deja con vida y lo cura.", (p, pw) => {
                foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 10f)) Fx.AddSE(c, "MT_Renacer");
            });

            // -------------------- BARRERA / PROTECCIÓN --------------------
            Add("antidoto", "Antídoto", Escuela.Desintoxicacion, 0, I, 8, 2, "Quita el veneno. Santo: también al aliado más cercano.", (p, pw) => { Purify.Local(p, true); var a = At(p, Escuela.Desintoxicacion, 3) ? NearestAlly(p, 10f) : null; if (a != null) Purify.Local(a, true); });
            Add("purificar", "Purificar", Escuela.Desintoxicacion, 1, I, 15, 4, "Quita fuego, frío, mojado, alquitrán y veneno.", (p, pw) => Purify.Local(p, false));
            Add("resistencia", "Resistencia", Escuela.Desintoxicacion, 2, I, 25, 30,
                "Resistente al veneno y al fuego 2 min.", (p, pw) => { Fx.AddSE(p, "MT_Resistencia"); });
            Add("purificacion_area", "Purificación en Área", Escuela.Desintoxicacion, 3, I, 40, 15,
                "Purifica a todo el grupo.", (p, pw) => { foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 8f)) Purify.Send(c); });
            Add("inmunidad", "Inmunidad", Escuela.Desintoxicacion, 4, C, 70, 90,
                "Inmune a veneno y quemaduras 30 s (tú y tus aliados).", (p, pw) => { foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 8f)) Fx.AddSE(c, "MT_Inmunidad"); });
            Add("siembra_putrida", "Siembra Pútrida", Escuela.Desintoxicacion, 3, I, 35, 10,
                "Lanzas una bola de lodo que estalla en una nube de veneno de 4 m: envenena y frena a los enemigos.", (p, pw) => {
                Fx.Projectile(p, "bonemass_throw_projectile", Fx.AimDir(p), 20f, D(pw, poison: Base[3] * 0.6f), Sk(Escuela.Desintoxicacion), 10f, null, "MT_Lento", 1f, 4f, 1f, false, false);
            });
            Add("bilis_corrosiva", "Bilis Corrosiva", Escuela.Desintoxicacion, 4, I, 60, 12,
                "Escupes un chorro de ácido: daño de veneno y, durante 10 s, el enemigo recibe un 30 % más de daño físico (le corroe la armadura).", (p, pw) => {
                Fx.Projectile(p, "SeekerQueen_projectile_spit", Fx.AimDir(p), 25f, D(pw, poison: Base[4] * 0.5f), Sk(Escuela.Desintoxicacion), 10f, null, "MT_Corroido", 1f, 1.5f, 1f, false, false);
            });
            Add("sangre_templada", "Sangre Templada", Escuela.Desintoxicacion, 5, I, 90, 60,
                "Tu sangre arde por dentro: tú y tus aliados en 10 m sois inmunes al frío y a congelaros durante 3 min, sin manto ni capa (Montaña y Norte Profundo).", (p, pw) => {
                foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 10f)) Fx.AddSE(c, "MT_Templanza");
            });
            Add("purga_absoluta", "Purga Absoluta", Escuela.Desintoxicacion, 6, C, 150, 150,
                "Una ola de pureza de 15 m: limpia todos los estados malos de tus aliados y quema con daño espiritual a los enemigos; a los envenenados o en llamas, el doble.", (p, pw) => {
                // The radius scales with Fx.AreaMult. Allies are purified, and enemies take 90
                // spirit per power (Base[6] × 0.5), doubled to 180 if they are poisoned or
                // burning.
                float radio = 15f * Fx.AreaMult;
                foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, radio)) Purify.Send(c);
                Vfx.Wind(p.transform.position, Vector3.up, radio, 60f, new Color(0.75f, 1f, 0.75f, 0.6f));
                foreach (Character c in Fx.EnemiesInRadius(p, p.transform.position, radio)) {
                    float x = EnvenenadoOArdiendo(c) ? 2f : 1f;
                    Fx.Damage(p, c, D(pw, spirit: Base[6] * 0.5f * x), Sk(Escuela.Desintoxicacion), stagger: 1f);
                    Fx.Visual("fx_DvergerMage_Support_start", c.GetCenterPoint());
                }
            });
            Add("paso_atras", "Paso Atrás", Escuela.Viento, 2, I, 22, 8,
                "Una ráfaga empuja y tambalea a quien tengas delante y te lanza 10 m hacia atrás al instante, sin daño de caída.", (p, pw) => {
                // Uses the flattened facing. Enemies within 3 m of a point 1.5 m ahead take 6
                // blunt per power, built without D, with push 60 and stagger 3. The player is then
                // thrown back at 34 horizontally and 8 upward.
                Vector3 dir = p.transform.forward; dir.y = 0f; dir.Normalize();
                foreach (Character c in Fx.EnemiesInRadius(p, p.transform.position + dir * 1.5f, 3f))
                    Fx.Damage(p, c, new HitData.DamageTypes { m_blunt = 6f * pw }, Skills.SkillType.ElementalMagic, push: 60f, stagger: 3f);
                // Visible dash: a green wind gust blowing out behind you + green leap trail.
                Core.Habilidades.Desplazamiento.Empezar("paso_atras", null);
                p.ForceJump(new Vector3(-dir.x * 34f, 8f, -dir.z * 34f), false);
                Color verde = new Color(0.45f, 1f, 0.4f, 0.9f);
                Vector3 pecho = p.transform.position + Vector3.up * 1.1f;
                Vfx.Wind(pecho + dir * 0.5f, dir, 7f, 22f, verde);
                Magia.VientoLineas.Spawn(pecho, dir, 5f, 5);
                Vfx.Leaves(p.transform.position + Vector3.up * 0.8f, dir, 4f, 40);
                // Six green bursts, 0.07 s apart, follow the player's moving position during the
                // leap.
                for (int i = 0; i < 6; i++) SpellRunner.After(i * 0.07f, () => {
                    if (p == null) return;
                    Particulas.Spawn(p.transform.position + Vector3.up * 1f, new Particulas.Config { ColorA = verde, ColorB = new Color(0.2f, 0.75f, 0.3f, 0.7f), LifeMin = 0.35f, LifeMax = 0.6f, SpeedMin = 1.5f, SpeedMax = 3f, SizeMin = 0.12f, SizeMax = 0.3f, Radius = 0.7f, Burst = 28, Grow = 0.3f });
                });
                // Added with the reset flag, so the fall protection covers the landing after the
                // dash.
                p.GetSEMan().AddStatusEffect("MT_ImpulsoViento".GetStableHashCode(), true); // cae sin daño
            });
            Add("piel_piedra", "Piel de Piedra", Escuela.Tierra, 3, I, 35, 12,
                "30–60 s (más con tu rango de Tierra): tu cuerpo se cubre de roca que absorbe el 80 % del daño físico hasta romperse; quien te golpea cuerpo a cuerpo se tambalea. Tus puños desnudos golpean con roca: casi como una espada.", (p, pw) => {
                // Counts Tierra rank above 3, capped at 3. Rank 5 gives 2, so 50 s and 600 × pw
                // absorption.
                int rango = Mathf.Clamp(Escuelas.Rank(p, Escuela.Tierra) - 3, 0, 3);
                float tiempo = 30f + 10f * rango;
                PielPiedra.Dar(p, tiempo, 300f * (1f + 0.5f * rango) * pw);
            });
            Add("escudo_menor", "Escudo Menor", Escuela.Barrera, 0, I, 10, 10, "Escudo que absorbe 30 de daño. Santo: también al aliado más cercano. Quien te golpee cuerpo a cuerpo se tambalea (cada 2 s).", (p, pw) => { Fx.AddSE(p, "MT_EscudoMagico", 30f * pw); var a = At(p, Escuela.Barrera, 3) ? NearestAlly(p, 10f) : null; if (a != null) Fx.AddSE(a, "MT_EscudoMagico", 30f * pw); });
            Add("barrera_flechas", "Barrera de Flechas", Escuela.Barrera, 1, I, 18, 12,
                "Bloquea los proyectiles de frente 8 s.", (p, pw) => Fx.AddSE(p, "MT_BarreraFlechas"));
            Add("perturbar_magia", "Perturbar Magia", Escuela.Barrera, 2, I, 20, 8,
                "Lanzas maná opuesto a tu alrededor: deshace los hechizos enemigos a 10 m, corta el recitado de los enemigos cercanos y durante 3 s la magia te hace la mitad. Desde Santo deshace también flechas y piedras.",
                PerturbarMagia.Lanzar);
            Add("destello", "Destello", Escuela.Barrera, 1, I, 15, 9,
                "Un estallido de luz blanca a tu alrededor: los enemigos a 4 m se tambalean y quedan frenados a la mitad 4 s.", (p, pw) => {
                Vector3 v = p.GetCenterPoint();
                // The radius is 4 m scaled by pw clamped to 0.8..1.2, giving 3.2 to 4.8 m. Each
                // enemy is staggered away from the player, or along the player's facing when
                // standing on top of them.
                foreach (Character c in Fx.EnemiesInRadius(p, p.transform.position, 4f * Mathf.Clamp(pw, 0.8f, 1.2f))) {
                    Vector3 fuera = c.transform.position - p.transform.position;
                    c.Stagger(fuera.sqrMagnitude > 0.01f ? fuera.normalized : p.transform.forward);
                    Fx.AddSE(c, "MT_Lento", 0.5f);
                }
                CupulaSantuario.Crear(p.transform.position, 4f * Mathf.Clamp(pw, 0.8f, 1.2f), 1.6f, new Color(0.35f, 0.65f, 1f, 1f));
                FuegoVfx.Destello(p.transform.position, 12f, 6f, 0.3f, new Color(0.75f, 0.88f, 1f));
                Particulas.Spawn(v, new Particulas.Config { ColorA = new Color(1f, 1f, 1f, 0.95f), ColorB = new Color(1f, 0.95f, 0.75f, 0.5f), LifeMin = 0.2f, LifeMax = 0.45f, SpeedMin = 6f, SpeedMax = 10f, SizeMin = 0.08f, SizeMax = 0.2f, Radius = 0.4f, Burst = 90, Grow = 0.3f });
            });
            Add("escudo_grupo", "Escudo de Grupo", Escuela.Barrera, 2, I, 45, 45, "Escudo a los aliados cercanos (absorbe 25, más con el rango).", (p, pw) => { foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 8f)) Fx.AddSE(c, "MT_EscudoMagico", 25f * pw); });
            Add("barrera_sagrada", "Barrera Sagrada", Escuela.Barrera, 3, C, 50, 40, "8 s: tú y tus aliados cercanos recibís la mitad de daño. Quien te golpee cuerpo a cuerpo se tambalea (cada 2 s).", (p, pw) => { foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 6f)) Fx.AddSE(c, "MT_ReduccionDano"); });
            Add("barrera_reflectante", "Barrera Reflectante", Escuela.Barrera, 4, C, 75, 30, "Devuelve el 30 % de los proyectiles 10 s.", (p, pw) => Fx.AddSE(p, "MT_Reflectante"));
            Add("sello", "Sello de Contención", Escuela.Barrera, 5, C, 100, 30,
                "Encierra a cualquier enemigo, jefes incluidos: 8–20 s según la carga y más con tu rango (a otros jugadores, máx. 6 s menos su resistencia). Los animales domesticables ganan confianza.", (p, pw) => {
                // Targets the nearest enemy within 2 m of the camera ray, up to 25 m away.
                Character target = Line(p, 25f, 2f).FirstOrDefault();
                if (target == null) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_no_target")); return; }
                // Charge is normalised from 1 up to the spell's max charge into 0..1. Duration
                // goes from 8 to 20 s with charge and grows 20 % per Barrera rank above 5: charge
                // 0.5 at rank 6 gives 14 × 1.2 = 16.8 s. Taming gain is 0.05 + 0.1 × charge.
                float carga = Mathf.InverseLerp(1f, Caster.MaxCharge(p, All.First(s => s.Id == "sello")), Fx.ChargeMult);
                float seconds = Mathf.Lerp(8f, 20f, carga) * (1f + 0.2f * Mathf.Max(0, Escuelas.Rank(p, Escuela.Barrera) - 5));
                // The effects apply when the chain animation completes, and only if the target
                // still exists and is alive.
                SelloCadenas.Lanzar(p, target, () => {
                    if (target == null || target.IsDead()) return;
                    Fx.AddSE(target, "MT_Paralisis", seconds);
                    SelloVisual.Attach(target, seconds);
                    // Los animales domesticables ganan confianza.
                    Contencion.Tame(target, 0.05f + 0.1f * carga);
                });
            });
            Add("fortaleza_divina", "Fortaleza Divina", Escuela.Barrera, 6, C, 150, 120, "15 s: ningún golpe quita más del 10 % de la vida a tus aliados. Quien te golpee cuerpo a cuerpo se tambalea (cada 2 s).", (p, pw) => { foreach (Character c in Fx.AlliesInRadius(p, p.transform.position, 10f)) Fx.AddSE(c, "MT_FortalezaDivina"); });

            // -------------------- INVOCACIÓN --------------------
            Add("espiritu_guia", "Espíritu Guía", Escuela.Invocacion, 0, I, 5, 30, "La luz de un wisp flota contigo durante 5 min.", (p, pw) => GuideLight.Spawn(p, 300f));
            // Summon arguments include the prefab, the count and the lifetime in seconds; the
            // seventh argument matches the level given in each description.
            Add("invocar_lobo", "Invocar Lobo", Escuela.Invocacion, 1, C, 20, 10, "Un lobo aliado resistente (nivel 2) durante 180 s.", (p, pw) => Summons.Spawn(p, "Wolf", 1, 180f, false, 1f, 2, false));
            Add("espiritus_fuego", "Espíritus de Fuego", Escuela.Invocacion, 2, C, 30, 15, "2 Surtlings aliados resistentes (nivel 2) durante 135 s.", (p, pw) => Summons.Spawn(p, "Surtling", 2, 135f, false, 1f, 2, false));
            Add("invocar_bestia", "Invocar Bestia", Escuela.Invocacion, 3, C, 55, 30, "Un Lox aliado poderoso (nivel 3), ensillado y listo para montar: espera 45 s sin jinete y no se va mientras lo montas.", (p, pw) => Summons.Spawn(p, "Lox", 1, 45f, true, 1f, 3, true));
            Add("invocar_asksvin", "Invocar Asksvin", Escuela.Invocacion, 4, C, 70, 40, "Un Asksvin aliado (nivel 2), ensillado y listo para montar: espera 45 s sin jinete y no se va mientras lo montas.", (p, pw) => Summons.Spawn(p, "Asksvin", 1, 45f, true, 1f, 2, true));
            Add("invocar_alce", "Invocar Alce", Escuela.Invocacion, 5, C, 90, 45, "Un alce aliado (nivel 3), ensillado y listo para montar: espera 45 s sin jinete y no se va mientras lo montas.", (p, pw) => Summons.Spawn(p, "Moose", 1, 45f, true, 1f, 3, true));
            Add("llamada_enjambre", "Llamada del Enjambre", Escuela.Invocacion, 5, C, 100, 60, "Un rugido llama a 3 buscadores aliados (nivel 2) que vuelan contra tus enemigos durante 90 s.", (p, pw) => {
                Fx.Visual("sfx_HiveQueen_callout", p.transform.position); Summons.Spawn(p, "Seeker", 3, 90f, false, 1f, 2, false);
            });
            Add("raiz_guardiana", "Raíz Guardiana", Escuela.Invocacion, 4, C, 70, 40,
                "Haces brotar 2 raíces vivas aliadas donde apuntas: no se mueven y golpean a los enemigos que se acercan durante 120 s.", (p, pw) => {
                Fx.Visual("fx_gdking_rootspawn", Fx.AimPoint(p, 40f));
                Summons.Spawn(p, "TentaRoot", 2, 120f, false, 1f, 2, false);
            });
            Add("invocar_golem", "Invocar Golem", Escuela.Invocacion, 4, C, 80, 45, "Un golem de piedra poderoso (nivel 3) durante 180 s.", (p, pw) => Summons.Spawn(p, "StoneGolem", 1, 180f, true, 1f, 3, false));
            Add("invocar_draken", "Invocar Draken", Escuela.Invocacion, 5, C, 110, 60, "2 Draken aliados resistentes (nivel 3) durante 150 s.", (p, pw) => Summons.Spawn(p, "Hatchling", 2, 150f, false, 1f, 3, false));
            Add("invocar_dragon", "Invocar Dragón", Escuela.Invocacion, 6, C, 180, 120, "Un dragón joven enorme y poderoso (nivel 3) durante 180 s.", (p, pw) => Summons.Spawn(p, "Hatchling", 1, 180f, true, 2.5f, 3, false));
        }

        // ----------------------------- TIERRA -----------------------------
        static void BuildTierra()
        {
            // Players aim at the point 60 m along their aim. NPCs aim at the target's centre, and
            // only when the target is another character.
            Add("bala_piedra", "Bala de Piedra", Escuela.Tierra, 0, I, 8, 1,
                "Cono de piedra que vuela recto. Mantén el clic: aparece frente a ti, gira y se vuelve rojo; aumenta daño, velocidad e impacto. Avanzado: golpea más fuerte. Rey: tambalea siempre.",
                (p, pw) => PiedraHumanoide(p, Fx.AimPoint(p, 60f), pw)).CastNpc = (actor, objetivo, poder) => {
                    if (objetivo != null && objetivo != actor) PiedraHumanoide(actor, objetivo.GetCenterPoint(), poder);
                };
            Add("canon_piedra", "Cañón de Piedra", Escuela.Tierra, 4, C, 75, 12,
                "La bala de piedra llevada al límite: un proyectil enorme que revienta en área, empuja y tambalea. Mantén el clic para cargarlo.", (p, pw) => {
                // Fired from the stone bullet origin toward the point 80 m along the aim. Speed is
                // 45 × sqrt(charge), damage is 114 blunt and 28.5 pierce per power, and the bullet
                // is twice the configured size.
                Vector3 origen = StoneBullet.Origin(p);
                Vector3 hacia = Fx.AimPoint(p, 80f) - origen;
                Vector3 dir = hacia.sqrMagnitude > 0.001f ? hacia.normalized : p.transform.forward;
                Fx.Projectile(p, "MT_BalaPiedra", dir, 45f * Mathf.Sqrt(Fx.ChargeMult), D(pw, blunt: Base[4] * 1.2f, pierce: Base[4] * 0.3f), Sk(Escuela.Tierra),
                    70f * Fx.ChargeMult, origen, null, MTMagiaPlugin.BalaPiedraTamano.Value * 2f, 3f, 10f, false, false);
            });
            Add("lanza_tierra", "Lanza de Tierra", Escuela.Tierra, 1, I, 14, 5,
                "Una púa de roca brota del suelo bajo el objetivo: atraviesa, lo levanta y lo tambalea. Se queda unos segundos.", (p, pw) => {
                Vector3 pt = Fx.AimPoint(p, 30f);
                // A spike 0.55 m wide, reaching 2.6 m above the ground, removed after 6 s. Damage
                // is 36 pierce per power (Base[1] × 1.2) within 1.6 m.
                Transform pua = RockColumn(pt, 0.55f, 2.6f, true);
                if (pua != null) SpellRunner.After(6f, () => Retirar(pua));
                Fx.Visual("vfx_RockHit", pt, 1.2f);
                Particulas.Tierra(pt, 0.8f, 0.8f);
                Fx.DamageArea(p, pt, 1.6f, D(pw, pierce: Base[1] * 1.2f), Sk(Escuela.Tierra), 20f, 3f);
            });
            Add("pilar_hielo", "Pilar de Hielo", Escuela.Agua, 1, I, 16, 6,
                "Un pilar de hielo brota bajo el objetivo y lo atraviesa de abajo arriba: daño de frío y perforante, lo frena.", (p, pw) => {
                Vector3 pt = Fx.AimPoint(p, 30f);
                // The ice pillar reuses the rock spike geometry, 0.6 m wide and 3 m tall, removed
                // after 3 s. Damage is 18 pierce and 24 frost per power.
                Transform pilar = RockColumn(pt, 0.6f, 3f, true);
                if (pilar != null) SpellRunner.After(3f, () => Retirar(pilar));
                Fx.Visual("fx_DvergerMage_Ice_hit", pt, 2f);
                Fx.Visual("vfx_ice_destroyed", pt + Vector3.up * 1.5f, 2f);
                Fx.DamageArea(p, pt, 1.6f, D(pw, pierce: Base[1] * 0.6f, frost: Base[1] * 0.8f), Sk(Escuela.Agua), 15f, 2.5f);
            });
            Add("pantano", "Pantano de Barro", Escuela.Tierra, 1, I, 15, 10,
                "Suelo de barro 12 s: los enemigos se atascan.", (p, pw) => Swamp(p, Fx.AimPoint(p, 25f), 5f, 12f));
            Add("muro_tierra", "Muro de Piedra", Escuela.Tierra, 2, I, 25, 4,
                "Al instante, te giras hacia la mira y alzas delante de ti una C de tres muros de piedra que te cubre de frente y por los lados: 2 pisos (3 desde rango Rey de Tierra). Se quedan para siempre y se pueden romper como cualquier muro.", (p, pw) => {
                // Turns the player toward the camera and takes the camera's horizontal forward. It
                // falls back to the body's forward when the camera looks almost straight up or
                // down.
                p.FaceLookDirection();
                Vector3 mira = Vector3.ProjectOnPlane(GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward, Vector3.up);
                if (mira.sqrMagnitude < 0.001f) mira = p.transform.forward;
                Quaternion body = Quaternion.LookRotation(mira.normalized, Vector3.up);
                // Number of floors: the configured count, at least 1, plus one at Tierra rank 4.
                int pisos = Mathf.Max(1, MTMagiaPlugin.MuroPisos.Value) + (Escuelas.Rank(p, Escuela.Tierra) >= 4 ? 1 : 0);
                // Una base común a la altura del suelo MÁS BAJO bajo toda la C
                // (muro central y laterales): los tres muros arrancan a la misma
                // altura aunque el suelo sea irregular.
                float baseComun = float.MaxValue;
                // The three walls sit 3.46 m out at −60°, 0° and 60°; 3.46 is the apothem of a
                // regular hexagon with 4 m sides. Taking the lowest of five samples across each
                // wall gives one base for all three, placed 0.2 m lower.
                for (int g = -1; g <= 1; g++) {
                    Quaternion rG = body * Quaternion.Euler(0f, g * 60f, 0f);
                    Vector3 cG = p.transform.position + rG * Vector3.forward * 3.46f;
                    Vector3 latG = rG * Vector3.right;
                    for (int k = -2; k <= 2; k++)
                        baseComun = Mathf.Min(baseComun, GroundY(cG + latG * k));
                }
                for (int g = -1; g <= 1; g++) {
                    Quaternion rot = body * Quaternion.Euler(0f, g * 60f, 0f);
                    Vector3 c = p.transform.position + rot * Vector3.forward * 3.46f;
                    StoneWall(c, rot, pisos, false, baseFija: baseComun - 0.2f);
                    Particulas.Tierra(c, 1.5f, 1.2f);
                }
            });
            Add("lanzas_tierra", "Lanzas de Raíz", Escuela.Tierra, 3, C, 45, 10,
                "Tres lanzas de raíz retorcida salen disparadas en abanico hacia donde apuntas: atraviesan, hacen mucho daño perforante y tambalean.", (p, pw) => {
                foreach (float ang in new float[] { -10f, 0f, 10f })
                    Fx.Projectile(p, "gdking_root_projectile", Quaternion.AngleAxis(ang, Vector3.up) * Fx.AimDir(p), 30f, D(pw, pierce: Base[3] * 0.6f), Sk(Escuela.Tierra),
                        20f, null, null, 1f, 0f, 2f, false, false);
                Fx.Visual("sfx_staff_elder_cast", Fx.CastOrigin(p));
            });
            Add("fortaleza_tierra", "Fortaleza de Piedra", Escuela.Tierra, 5, C, 110, 60, "Recitando (sin cargar), un anillo de muros de piedra a tu alrededor: 2 pisos (3 en rango Dios de Tierra). Se quedan para siempre; si el suelo baja, se apoyan en más piedras. Puedes dormir dentro sin techo (mientras sigan en pie 4 de sus muros).",
                (p, pw) => {
                    // Six walls at 60° steps, 5 m from the centre, each with fill and marked with
                    // the centre and its side index 0 to 5.
                    int pisos = Mathf.Max(1, MTMagiaPlugin.FortalezaPisos.Value) + (Escuelas.Rank(p, Escuela.Tierra) >= 6 ? 1 : 0);
                    Vector3 centro = p.transform.position;
                    for (int k = 0; k < 6; k++) {
                        Quaternion rot = Quaternion.Euler(0f, k * 60f, 0f);
                        StoneWall(centro + rot * Vector3.forward * 5f, rot, pisos, true, fortaleza: centro, lado: k);
                        Particulas.Tierra(p.transform.position + rot * Vector3.forward * 5f, 1.5f, 1f); }
                });
            Add("terremoto", "Despertar del Bosque", Escuela.Tierra, 6, C, 170, 90,
                "El suelo tiembla en 3 ondas (5, 10 y 15 m) y brotan raíces enormes que dañan, tambalean y dejan a los enemigos casi inmóviles 3 s; tumban hasta 3 árboles cercanos.", (p, pw) => {
                Vector3 center = p.transform.position;
                // Three waves 0.5 s apart at 5, 10 and 15 m with 4, 7 and 10 root effects. Each
                // wave deals Base[6] blunt at a third of the power, 60 per power, over its whole
                // radius, so enemies near the centre are hit by all three. Only the first wave
                // fells trees, up to 3 within 15 m. o copies ola for the closures.
                for (int ola = 0; ola < 3; ola++) {
                    int o = ola; SpellRunner.After(o * 0.5f, () => {
                        if (p == null) return; float r = 5f * (o + 1);
                        OndaTerremoto(center, r);
                        int n = 4 + o * 3;
                        for (int i = 0; i < n; i++) { float a = (i + UnityEngine.Random.value * 0.5f) * Mathf.PI * 2f / n;
                            Fx.Visual("fx_gdking_rootspawn", center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r); }
                        GameCamera.instance?.AddShake(center, 40f, o == 0 ? 1f : 0.5f, false);
                        Fx.DamageArea(p, center, r, D(pw / 3f, blunt: Base[6]), Sk(Escuela.Tierra), 25f, 3f);
                        foreach (Character c in Fx.EnemiesInRadius(p, center, r)) Fx.AddSE(c, "MT_Lento", 0.9f);
                        if (o == 0) Fx.DamageNearestTrees(p, center, 15f, 600f, 3);
                    });
                }
            }, true);
        }

        // -------------------- UTILITY --------------------
        static void BuildUtilidad()
        {
            Add("impulso_viento", "Impulso de Viento", Escuela.Viento, 0, I, 10, 8, "Te impulsas con aire hacia donde apuntas (canalizando, más lejos); anula el daño de caída hasta aterrizar y luego 6 s corres y saltas más.", (p, pw) => {
                // The push follows the camera. Charge is normalised to 0..1 and maps to a thrust
                // of 1 to 2.5.
                Vector3 aire = GameCamera.instance != null ? GameCamera.instance.transform.forward : Fx.AimDir(p);
                float carga = Mathf.InverseLerp(1f, Caster.MaxCharge(p, All.First(s => s.Id == "impulso_viento")), Fx.ChargeMult);
                float empuje = Mathf.Lerp(1f, 2.5f, carga);
                if (Levitacion.Active) Levitacion.Impulsar(aire * 26f * empuje);
                else {
                    // Vertical speed is 26 × thrust along the aim, plus 4. On the ground and
                    // aiming below 0.15 upward, it is at least 6, so a level aim still lifts off.
                    // Horizontal momentum continues through ImpulsoInercia at 11 × thrust.
                    float y = aire.y * 26f * empuje + 4f;
                    if (p.IsOnGround() && aire.y < 0.15f) y = Mathf.Max(y, 6f);
                    p.ForceJump(new Vector3(aire.x * 26f * empuje, y, aire.z * 26f * empuje), false);
                    ImpulsoInercia.Lanzar(new Vector3(aire.x, 0f, aire.z) * 11f * empuje); // sigue deslizándose tras el vuelo
                }
                Vfx.Leaves(p.transform.position + Vector3.up * 0.5f, -aire, 4f + 4f * carga, (int)(30f + 50f * carga));
                // Removing the effect before adding it again restarts the fall protection.
                p.GetSEMan().RemoveStatusEffect("MT_ImpulsoViento".GetStableHashCode());
                p.GetSEMan().AddStatusEffect("MT_ImpulsoViento".GetStableHashCode(), true);
                Fx.AddSE(p, "MT_ImpulsoCarrera");
                WindImpulseVfx.Spawn(p, aire, true); // wind traveling line along the push
            });
            Add("encender", "Encender Fuego", Escuela.Fuego, 0, I, 3, 2, "Clic: aviva un fuego existente. Mantén clic 1 segundo hasta completar la carga y suelta: crea una fogata encendida sobre el suelo. Una carga incompleta no crea fogatas.", (p, pw) => {
                Vector3 punto = Fx.AimPoint(p, 15f);
                // Un clic aviva un fuego cercano; solo la carga completa crea una fogata.
                if (FogataCarga.Complete(Fx.ChargeMult)) {
                    // Requires ground within 2 m below the aim point and within 15 m of the
                    // player, normal.y of at least 0.65 (about 49° of slope), a height above water
                    // level + 0.05 m, and ward access. It also requires no other collider in a
                    // 0.55 m sphere 0.7 m up; colliders under the player's own root don't count.
                    if (!Physics.Raycast(punto + Vector3.up * 0.5f, Vector3.down, out RaycastHit suelo,
                        2f, LayerMask.GetMask("terrain", "piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore)
                        || Vector3.Distance(p.transform.position, suelo.point) > 15f) {
                        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_campfire_no_ground"));
                        return;
                    }
                    if (suelo.normal.y < 0.65f) {
                        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_campfire_too_steep"));
                        return;
                    }
                    punto = suelo.point;
                    if (ZoneSystem.instance != null && punto.y < ZoneSystem.instance.m_waterLevel + 0.05f) {
                        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_campfire_water"));
                        return;
                    }
                    if (!PrivateArea.CheckAccess(punto, 0f, false)) {
                        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_can_t_create_campfire_this"));
                        return;
                    }
                    foreach (Collider col in Physics.OverlapSphere(punto + Vector3.up * 0.7f, 0.55f,
                        LayerMask.GetMask("piece", "static_solid", "Default", "Default_small"), QueryTriggerInteraction.Ignore)) {
                        if (col.transform.root != p.transform.root) {
                            p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_campfire_blocked"));
                            return;
                        }
                    }
                    // HogueraMagica decides whether another fire may be created. The new pit is
                    // then marked with its fireplace and its owner.
                    if (!HogueraMagica.PuedeCrear(p)) return;
                    GameObject fogata = Fx.Prefab("fire_pit");
                    if (fogata != null) {
                        GameObject nueva = UnityEngine.Object.Instantiate(fogata, punto,
                            Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f));
                        Fireplace fuego = nueva.GetComponent<Fireplace>();
                        HogueraMagica.Marcar(nueva, fuego, p);
                        Fx.Visual("vfx_FireballHit", punto, 0.5f);
                    } else p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_campfire_object_not_available"));
                    return;
                }
                if (Fx.ChargeMult > 1.02f) { p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("magia_campfire_hold_longer")); return; }
                // Searches every fireplace in the scene and adds 1 fuel to the nearest one if it
                // is within 4 m.
                Fireplace cercano = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)
                    .OrderBy(f => Vector3.Distance(f.transform.position, punto)).FirstOrDefault();
                if (cercano != null && Vector3.Distance(cercano.transform.position, punto) < 4f) {
                    cercano.AddFuel(1f);
                    p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_fire_stoked"));
                    return;
                }
                p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_there_no_fire_stoke_there") + " · " + I18n.Tr.Get("magia_campfire_hold_longer"));
            });
            // PilarStep runs on each sustain tick. Build later makes this spell sustained and
            // non-chargeable.
            Add("pilar_tierra", "Pilar de Tierra", Escuela.Tierra, 1, I, 12, 4,
                "Mantén el clic: una columna de tierra se alza bajo tus pies y te sube sin límite mientras la mantengas. Para ponerte a salvo.", (p, pw) => PilarStep(p, pw));
            Add("esculpir", "Esculpir Terreno", Escuela.Tierra, 2, I, 12, 0, "Construcción: sube el terreno donde apuntas, como «Subir terreno» de la azada.", (p, pw) => {
                // Raises the terrain at a point up to 8 m along the aim through the raise_v2
                // terrain operation.
                Vector3 punto = Fx.AimPoint(p, 8f);
                Temporary.TerrainOp(p, "raise_v2", punto, 0, I18n.Tr.Get("magia_terrain_raised"));
                Particulas.Tierra(punto, 0.8f, 0.5f);
            });
            // Removes Tared, applies Wet and plays the washing effect.
            Add("lavar", "Lavar Alquitrán", Escuela.Agua, 1, I, 5, 3, "Quita el alquitrán y te deja mojado.", (p, pw) => { p.GetSEMan().RemoveStatusEffect("Tared".GetStableHashCode()); Fx.AddSE(p, "Wet"); AguaVfx.Lavar(p); });
        }

        // -------------------- WIND --------------------
        static void BuildViento()
        {
            // Enemies in a 7 m cone (dot 0.5) take 6 blunt per power with push 150. Non-boss
            // enemies with a body then get their velocity set to 9 along the flat aim and 13
            // upward, which launches them.
            Add("rafaga", "Ráfaga de Empuje", Escuela.Viento, 0, I, 8, 2, "Empuja a los enemigos frente a ti.", (p, pw) => {
                Vector3 origen = Fx.CastOrigin(p), dir = Fx.AimDir(p);
                Vfx.Wind(origen, dir, 9f, 30f, new Color(0.9f, 0.95f, 0.9f, 0.6f)); Vfx.Wind(origen + Vector3.up * 0.4f, dir, 11f, 18f, new Color(0.85f, 1f, 0.9f, 0.5f));
                Vfx.Leaves(origen, dir, 10f, 70); Vfx.Leaves(p.transform.position + Vector3.up * 0.3f, dir, 7f, 40);
                Magia.VientoLineas.Spawn(origen, dir, 8f, 5);
                foreach (Character c in Cone(p, 7f, 0.5f)) {
                    Fx.Damage(p, c, D(pw, blunt: Base[0] * 0.3f), Sk(Escuela.Viento), push: 150f, stagger: 2f);
                    Rigidbody rb = Core.Campos.Cuerpo(c);
                    if (rb != null && !c.IsBoss()) { // sobrevive al golpe y se eleva
                        Vector3 planar = new Vector3(dir.x, 0, dir.z).normalized;
                        rb.linearVelocity = planar * 9f + Vector3.up * 13f;
                        Vfx.Leaves(c.transform.position + Vector3.up * 0.5f, Vector3.up, 5f, 20);
                    }
                }
            });
            // Hits everything within 1.2 m of the camera ray up to 15 m, nearest first, for 30
            // slash per power.
            Add("hoja_viento", "Hoja de Viento", Escuela.Viento, 1, I, 15, 3, "Corte de aire en línea que atraviesa enemigos.", (p, pw) => {
                Vfx.Blade(Fx.CastOrigin(p), Fx.AimDir(p), 15f, new Color(0.85f, 1f, 0.9f, 0.8f)); Vfx.Wind(Fx.CastOrigin(p), Fx.AimDir(p), 15f, 10f, VientoLineas);
                Magia.VientoLineas.Spawn(Fx.CastOrigin(p), Fx.AimDir(p), 12f, 3);
                foreach (Character c in Line(p, 15f, 1.2f)) Fx.Damage(p, c, D(pw, slash: Base[1]), Sk(Escuela.Viento), push: 0f, stagger: 1f);
            });
            Add("aligerar", "Aligerar", Escuela.Gravedad, 0, I, 12, 30, "Reduces tu propia gravedad 2 min: +100 de carga, saltas más y sin daño por caída.", (p, pw) => { Fx.AddSE(p, "MT_Aligerar"); Fx.Visual("fx_land", p.transform.position); });
            Add("atraer", "Atraer", Escuela.Gravedad, 1, I, 18, 6, "Atrae hacia ti al enemigo bajo la mira y lo tambalea.", (p, pw) => {
                // The pull is a 1-blunt hit whose direction points at the player, with push 120 ×
                // pw and stagger multiplier 3.
                Character target = Line(p, 25f, 1.5f).FirstOrDefault();
                if (target == null) { p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_no_target")); return; }
                HitData hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (p.transform.position - target.transform.position).normalized,
                    m_pushForce = 120f * pw, m_staggerMultiplier = 3f, m_skill = Sk(Escuela.Gravedad) };
                hit.m_damage.m_blunt = 1f;
                hit.SetAttacker(p);
                target.Damage(hit);
                Vfx.GravityPull(Fx.CastOrigin(p), target.GetCenterPoint());
                Vfx.GravityPoint(target.GetCenterPoint(), 1.2f, 28);
                Fx.Visual("fx_land", target.transform.position);
            });
            Add("levitar", "Levitar", Escuela.Gravedad, 2, I, 20, 2, "Anulas tu gravedad y vuelas mientras tengas maná (3/s; con Shift vas más rápido y gasta el doble). Aterrizas al tocar el suelo o al volver a lanzarlo.", (p, pw) => Levitacion.Toggle(p, pw));
            Add("presion_gravitatoria", "Presión Gravitatoria", Escuela.Gravedad, 3, C, 70, 25,
                "Multiplicas la gravedad en un área: aplasta, frena mucho y derriba a los enemigos.", (p, pw) => {
                Vector3 c = Fx.AimPoint(p, 40f);
                // Radius is 6 × AreaMult. Enemies inside take 56 blunt per power (Base[3] × 0.8),
                // stagger 3 and a 0.7 slow.
                PresionVisual(c, 6f * Fx.AreaMult);
                Vfx.GravedadBrillo(c, 6f * Fx.AreaMult);
                foreach (Character x in Fx.EnemiesInRadius(p, c, 6f * Fx.AreaMult)) {
                    Fx.Damage(p, x, D(pw, blunt: Base[3] * 0.8f), Sk(Escuela.Gravedad), stagger: 3f);
                    Vfx.Gravity(x, 1.5f, 0.48f); Fx.AddSE(x, "MT_Lento", 0.7f);
                }
            });
            Add("pozo_gravitatorio", "Pozo Gravitatorio", Escuela.Gravedad, 4, I, 85, 20,
                "Abres un pozo de gravedad donde apuntas: durante 4 s atrae a los enemigos de 8 m hacia el centro, los frena y los golpea.", (p, pw) => {
                Vector3 pt = Fx.AimPoint(p, 40f);
                // Every 0.5 s for 4 s, enemies within 8 × AreaMult are hit toward the centre with
                // push 45 × pw and 9.5 × pw blunt, built without D, and then slowed.
                float r = 8f * Fx.AreaMult;
                Vfx.GravityPoint(pt, r, 120);
                SpellRunner.Repeat(0.5f, 4f, () => {
                    Vfx.GravityPoint(pt, r * 0.6f, 40);
                    foreach (Character c in Fx.EnemiesInRadius(p, pt, r)) {
                        HitData hit = new HitData { m_point = c.GetCenterPoint(), m_dir = (pt - c.transform.position).normalized,
                            m_pushForce = 45f * pw, m_staggerMultiplier = 0.6f, m_skill = Sk(Escuela.Gravedad) };
                        hit.m_damage.m_blunt = Base[4] * 0.1f * pw;
                        hit.SetAttacker(p);
                        c.Damage(hit);
                        Fx.AddSE(c, "MT_Lento", 0.5f);
                    }
                });
            });
            Add("salto_enjambre", "Salto del Enjambre", Escuela.Gravedad, 4, I, 50, 20,
                "Te hundes en el suelo y sales 15 m más allá hacia donde miras, en un instante, sin daño de caída.", (p, pw) => {
                // The destination is 15 m along the flat facing, with its height set to the solid
                // height found from 30 m above it when the zone system reports one. The player is
                // moved 0.2 m above it, its velocity is zeroed, and a 0.05 MT_Aligerar is applied.
                Vector3 dir = p.transform.forward; dir.y = 0f; dir.Normalize();
                Vector3 dest = p.transform.position + dir * 15f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(dest + Vector3.up * 30f, out float sueloY, 50))
                    dest.y = sueloY;
                // Salto instantáneo: se teletransporta sin caída.
                int video = Core.Habilidades.Desplazamiento.Empezar("salto_enjambre", null);
                Fx.Visual("fx_QueenPierceGround", p.transform.position); // se hunde en el suelo
                p.transform.position = dest + Vector3.up * 0.2f;
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = Vector3.zero;
                Fx.AddSE(p, "MT_Aligerar", 0.05f); // anti-fall-damage hover
                Fx.Visual("fx_QueenPierceGround", dest);
                Core.Habilidades.Desplazamiento.Terminar(video);
            });
            Add("peso_cielo", "Peso del Cielo", Escuela.Gravedad, 5, C, 115, 35,
                "La gravedad cae de golpe sobre un área de 12 m que llega hasta el cielo: los enemigos que VUELAN (dracos, mosquitos, Gjall, valquirias) son arrastrados al suelo con mucho daño, tambalean y quedan muy lentos 5 s; los que están en tierra reciben menos daño.", (p, pw) => {
                Vector3 c = Fx.AimPoint(p, 40f);
                // Scans every character instead of a sphere, so the area reaches high: enemies
                // within r horizontally and between 4 m below and 40 m above the aim point. Flying
                // ones take 195 blunt per power, push 200 downward, stagger 5 and a 0.9 slow.
                // Grounded ones take 78, push 30, stagger 2 and a 0.6 slow.
                float r = 12f * Fx.AreaMult;
                PresionVisual(c, r);
                Vfx.GravityPoint(c, r, 160);
                Fx.Visual("fx_land", c, 2f);
                foreach (Character x in Character.GetAllCharacters()) {
                    if (x == null || x == p || x.IsDead() || !BaseAI.IsEnemy(p, x)) continue;
                    Vector3 d = x.transform.position - c;
                    float altura = d.y;
                    d.y = 0f;
                    if (d.sqrMagnitude > r * r || altura < -4f || altura > 40f) continue;
                    bool volando = x.IsFlying();
                    HitData hit = new HitData { m_point = x.GetCenterPoint(), m_dir = Vector3.down,
                        m_pushForce = volando ? 200f : 30f, m_staggerMultiplier = volando ? 5f : 2f, m_skill = Sk(Escuela.Gravedad) };
                    hit.m_damage.m_blunt = Base[5] * (volando ? 1.5f : 0.6f) * pw;
                    hit.SetAttacker(p);
                    x.Damage(hit);
                    Vfx.Gravity(x, 2f, 0.6f);
                    Fx.AddSE(x, "MT_Lento", volando ? 0.9f : 0.6f);
                }
            });
            Add("gravedad_cero", "Gravedad Cero", Escuela.Gravedad, 6, C, 165, 90,
                "Anulas la gravedad en 10 m: los enemigos se elevan y flotan indefensos 3 s; al acabar caen de golpe y reciben mucho daño.", (p, pw) => {
                Vector3 pt = Fx.AimPoint(p, 40f);
                float ro = 10f * Fx.AreaMult;
                // Enemies are captured at cast time. Every 0.4 s for 3 s they take 0.1-blunt hits
                // pushing up with force 60. At 3.1 s the survivors take 180 blunt per power with
                // stagger 4, wherever they have moved.
                var flotando = Fx.EnemiesInRadius(p, pt, ro);
                Vfx.GravityPoint(pt, ro, 180);
                SpellRunner.Repeat(0.4f, 3f, () => {
                    foreach (Character c in flotando) {
                        if (c == null || c.IsDead()) continue;
                        HitData hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.up, m_pushForce = 60f, m_staggerMultiplier = 1f, m_skill = Sk(Escuela.Gravedad) };
                        hit.m_damage.m_blunt = 0.1f;
                        hit.SetAttacker(p);
                        c.Damage(hit);
                        Vfx.Gravity(c, 0.5f, 0.4f);
                    }
                });
                SpellRunner.After(3.1f, () => {
                    Fx.Visual("fx_land", pt, 2f);
                    foreach (Character c in flotando) {
                        if (c == null || c.IsDead()) continue;
                        Fx.Damage(p, c, D(pw, blunt: Base[6]), Sk(Escuela.Gravedad), stagger: 4f);
                    }
                });
            });
            Add("paso_viento", "Pasos de Viento", Escuela.Viento, 2, I, 20, 12, "+40 % de velocidad 10 s, con viento y hojas en los pies; sin daño por caída.", (p, pw) => {
                Fx.AddSE(p, "MT_PasoViento");
                Vfx.Wind(p.transform.position, Vector3.up, 6f, 50f, VientoLineas);
                Magia.VientoLineas.Anillo(p.transform.position + Vector3.up * 0.3f, 3f, 5, 1);
            });
            Add("tornado", "Tornado", Escuela.Viento, 3, C, 50, 25, "Remolino que arrastra y golpea enemigos durante 8 s.", (p, pw) => {
                Vector3 punto = Fx.AimPoint(p, 25f);
                Whirlwind(p, pw, punto, D(pw, blunt: Base[3] * 0.1f), false);
                // The wind rings follow the same 1.5 m/s straight path as the Whirlwind funnel,
                // using the facing at cast time.
                Vector3 avance = p.transform.forward; float t0 = Time.time;
                SpellRunner.Repeat(1.5f, 8f, () => Magia.VientoLineas.Anillo(punto + avance * ((Time.time - t0) * 1.5f) + Vector3.up * 0.8f, 5f, 4, 1));
            });
            Add("cortina_viento", "Cortina de Viento", Escuela.Viento, 4, I, 60, 60,
                "Un remolino de viento te rodea 30 s: aparta la niebla de las Tierras Nubladas a tu alrededor (más lejos que la bola de luz) y, los primeros 10 s, rompe las flechas y proyectiles enemigos que se acercan a menos de 4 m.", (p, pw) => {
                AbrirNiebla(p, 30f);
                Magia.VientoLineas.Anillo(p.transform.position + Vector3.up, 3.5f, 6, 1);
                // Every 0.2 s for the first 10 s, snapshots live projectiles into _cortina and
                // breaks those within 4 m of a point 1 m above the player (16 is 4 squared).
                // Projectiles the player owns or whose owner is not hostile are skipped; those
                // with no known owner are broken too.
                SpellRunner.Repeat(0.2f, 10f, () => {
                    if (p == null || p.IsDead()) return;
                    Core.ProyectilesVivos.Limpiar();
                    _cortina.Clear(); _cortina.AddRange(Core.ProyectilesVivos.Todos);
                    Vector3 centro = p.transform.position + Vector3.up;
                    foreach (Projectile proyectil in _cortina) {
                        if (proyectil == null) continue;
                        Character dueno = Core.ProyectilesVivos.Dueno(proyectil);
                        if (dueno == p) continue;
                        if (dueno != null && !BaseAI.IsEnemy(p, dueno)) continue;
                        if ((proyectil.transform.position - centro).sqrMagnitude > 16f) continue;
                        Core.ProyectilesVivos.Romper(proyectil);
                    }
                });
                SpellRunner.Repeat(1.5f, 30f, () => {
                    if (p == null || p.IsDead()) return;
                    Magia.VientoLineas.Anillo(p.transform.position + Vector3.up, 3.5f, 4, 1);
                });
            });
            Add("relampago", "Lanza del Trueno", Escuela.Viento, 5, I, 85, 16,
                "Un rayo del ciervo del trueno: impacta donde apuntas y salta en cadena a 2 enemigos cercanos. Se mantiene hasta 2,5 s (3 s en Dios); cuanto más lo mantienes, más maná chupa.", (p, pw) => {
                // Lightning of 95 per power, multiplied by the concentration from Fx. A cyan beam
                // up to 60 m long gives the impact point.
                HitData.DamageTypes dmg = D(pw, lightning: Base[4]);
                float carga = Fx.Concentration(p, dmg);
                dmg.m_lightning *= carga;
                Color cian = new Color(0.68f, 0.88f, 0.92f); // blue-green bolt, less lime-green
                Vector3 punto = Rayo.Beam(p, Fx.CastOrigin(p), Fx.AimDir(p), 60f, cian, 0.45f, 0.1f, 1f);
                Rayo.EikthyrStrike(punto, 1f);
                // Tambalea (enemigo y árbol pequeño) con un enfriamiento de 1,5 s.
                bool tambalea = Time.time >= _relampagoStagger;
                if (tambalea) _relampagoStagger = Time.time + 1.5f;
                // Stagger is applied at most once every 1.5 s. In between, the area hit and the
                // chain carry zero stagger.
                Fx.DamageArea(p, punto, 2.5f, dmg, Sk(Escuela.Viento), stagger: tambalea ? 2f : 0f);
                // The enemy nearest the impact within 3 m seeds Rayo.Chain, which is given 2 jumps
                // over 8 m.
                Character sig = null; float mejor = 3f;
                foreach (Character c in Fx.EnemiesInRadius(p, punto, 3f)) {
                    float d = Vector3.Distance(c.GetCenterPoint(), punto);
                    if (d < mejor) { mejor = d; sig = c; }
                }
                Rayo.Chain(p, sig, dmg, cian, 2, 8f, tambalea ? 1.5f : 0f);
            });
            Add("tormenta_electrica", "Tormenta Eléctrica", Escuela.Viento, 5, C, 110, 30,
                "Una tormenta sobre ti descarga 8 rayos del trueno, uno cada medio segundo, sobre los enemigos de 20 m.", (p, pw) => {
                Weather.Force(p, "ThunderStorm", 20f);
                // Every 0.5 s for 4 s, one bolt strikes a random enemy within 20 m for 78
                // lightning per power.
                SpellRunner.Repeat(0.5f, 4f, () => StrikeRandom(p, 20f, D(pw, lightning: Base[5] * 0.6f)));
            });
            Add("huracan", "Huracán", Escuela.Viento, 6, C, 160, 90, "Vientos enormes 20 s: derriba árboles y lanza enemigos.", (p, pw) => {
                // The centre is fixed at cast time. Every second, enemies within 18 m take 18
                // blunt per power with push 200. Trees are hit every 5 s, and structures every 2 s
                // for Base[6] × pw × 0.15 = 27 × pw.
                Vector3 center = p.transform.position;
                Weather.Force(p, "ThunderStorm", 20f);
                SpellRunner.Repeat(1f, 20f, () => { Vfx.Wind(center + Vector3.up * 0.5f, Vector3.up, 16f, 75f, VientoLineas); Vfx.Wind(center + UnityEngine.Random.insideUnitSphere * 8f + Vector3.up, UnityEngine.Random.onUnitSphere, 12f, 25f, VientoLineas); Magia.VientoLineas.Anillo(center + Vector3.up * 1.2f, 14f, 6, 2); foreach (Character c in Fx.EnemiesInRadius(p, center, 18f)) Fx.Damage(p, c, D(pw, blunt: Base[6] * 0.1f), Sk(Escuela.Viento), push: 200f, stagger: 3f); });
                SpellRunner.Repeat(5f, 20f, () => Fx.DamageTrees(p, center, 18f, 400f));
                SpellRunner.Repeat(2f, 20f, () => Fx.DamageStructures(p, center, 18f, Base[6] * pw * 0.15f));
            }, true);
        }

        // Bola de Fuego cargada: hasta +43 % de daño al llegar a 5× de carga.
        public static float BolaFuegoCarga(float charge) => 1f + 0.43f * Math.Min(1f, Math.Max(0f, (charge - 1f) / 4f));

        // Estimated applied damage (level by charge and mastery) and hit layers.
        public static string DamagePreview(Player p, Spell s, float charge = 1f, bool sustaining = false)
        {
            // Returns a localized line with the estimated damage for spells that deal hits, and
            // null for any other id. poder is the base damage from each formula below; for
            // example, tormenta_fuego gives 70 × 0.9 = 63. It is then multiplied by the caster
            // power times the charge power. When sustaining a sustained spell it uses caster power
            // times SustainPower, and the label switches to per tick.
            float poder;
            string capas = I18n.Tr.Get("magia_per_hit");
            // The Fire concentration multiplier is used by bola_fuego and lluvia_brasas. Relampago
            // computes its own with Viento.
            float c = Fx.ConcentrationMultiplier(p, Escuela.Fuego, charge);
            switch (s.Id) {
                case "bola_fuego": poder = (3f + Base[0] * 0.7f * c) * BolaFuegoCarga(charge); capas = I18n.Tr.Get("magia_per_projectile"); break;
                case "lluvia_brasas": poder = 5f + Base[2] * 1.6f * c; break;
                case "tormenta_fuego": poder = Base[3] * 0.9f; break;
                case "lanza_tierra": poder = Base[1] * 1.2f; break;
                case "pilar_hielo": poder = Base[1] * 1.4f; break;
                case "pilar_fuego": poder = Base[1] * 1.1f; break;
                case "explosion": poder = Base[4] * 1.2f; break;
                case "infierno": poder = Base[5] * 0.25f; capas = I18n.Tr.Get("magia_every_1_s_15_s"); break;
                case "sol_negro": poder = Base[6] * 2f; break;
                case "bala_agua": poder = Base[0] * 0.85f; capas = I18n.Tr.Get("magia_per_projectile"); break;
                case "cascada": poder = Base[1]; capas = I18n.Tr.Get("magia_cone_shards"); break;
                case "lanza_hielo": poder = Base[2] * 1.5f; capas = I18n.Tr.Get("magia_per_projectile"); break;
                case "cumulonimbus": poder = Base[3] * 1.2f; capas = I18n.Tr.Get("magia_per_bolt_2_wet"); break;
                case "nova_hielo": poder = Base[4]; break;
                case "cero_absoluto": poder = Base[6]; break;
                case "rafaga": poder = Base[0] * 0.3f; break;
                case "hoja_viento": poder = Base[1]; break;
                case "atraer": return I18n.Tr.Get("magia_estimated_damage") + ": 1 · " + I18n.Tr.Get("magia_per_hit");
                case "presion_gravitatoria": poder = Base[3] * 0.8f; break;
                // Some cases show totals over the spell's duration: pozo_gravitatorio counts 8
                // pulses (76), and muralla_llamas 20 ticks of 14.25 (285).
                case "pozo_gravitatorio": poder = Base[4] * 0.1f * 8f; break;
                case "peso_cielo": poder = Base[5] * 1.5f; break;
                case "gravedad_cero": poder = Base[6]; break;
                case "purga_absoluta": poder = Base[6] * 0.5f; break;
                case "bilis_corrosiva": poder = Base[4] * 0.5f; break;
                case "grieta_ardiente": poder = Base[3] * 0.8f; break;
                case "muralla_llamas": poder = Base[4] * 0.15f * 20f; break;
                case "siembra_putrida": poder = Base[3] * 0.6f; break;
                case "tornado": poder = Base[3] * 0.1f; capas = I18n.Tr.Get("magia_every_0_5_s_8"); break;
                case "relampago": poder = Base[4] * Fx.ConcentrationMultiplier(p, Escuela.Viento, charge); break;
                case "tormenta_electrica": poder = Base[5] * 0.6f; capas = I18n.Tr.Get("magia_per_bolt_8"); break;
                case "huracan": poder = Base[6] * 0.1f; capas = I18n.Tr.Get("magia_every_1_s_20_s"); break;
                case "bala_piedra": poder = Base[2] * 1.5f; capas = I18n.Tr.Get("magia_per_projectile"); break;
                case "lanzas_tierra": poder = Base[3]; break;
                case "canon_piedra": poder = Base[4] * 1.5f; capas = I18n.Tr.Get("magia_projectile_area"); break;
                case "terremoto": poder = Base[6]; break;
                case "drenar": poder = Base[0]; break;
                case "hemorragia": poder = Base[5]; capas = I18n.Tr.Get("magia_total_poison"); break;
                case "electric": poder = Base[2] * 0.5f; break;
                case "lava": poder = Base[3] * 0.4f; capas = I18n.Tr.Get("magia_every_1_s_15_s"); break;
                case "ventisca": poder = Base[3] * 0.1f; capas = I18n.Tr.Get("magia_every_2_s_60_s"); break;
                case "barrera_reflectante": return I18n.Tr.Get("magia_reflected_damage_30_projectile");
                default: return null;
            }
            float dominio = Caster.Power(p, s) * Caster.PowerOfCharge(charge);
            // For example, electric while sustained shows 22.5 × Power × 0.3, labelled every 0.12
            // s.
            if (sustaining && s.Sustained) { dominio = Caster.Power(p, s) * s.SustainPower; capas = I18n.Tr.Get("magia_every") + $" {s.SustainTick:0.##} s"; }
            return I18n.Tr.Get("magia_estimated_damage") + $": {poder * dominio:0.#} · {capas}";
        }
    }
}
