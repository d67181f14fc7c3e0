/*
 * Awards practice to spell schools when a spell is actually used. Lanzado is the entry point for
 * every cast. Utility casts and some support casts count immediately, with a per-spell cooldown.
 * Any other cast becomes a pending entry with an expiry time. The Harmony prefixes on
 * Character.Damage and Character.Heal route the local player's magic hits, incoming hits and heals
 * to UsoMagia. Those calls consume the newest matching pending entry, so one cast is counted at
 * most once. Kill credit goes to the last offensive spell, and Vencidos filters out duplicate
 * kills.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Cuenta el uso de los hechizos para los rangos: al lanzar, al golpear, al curar o al recibir un golpe.
    public static class UsoMagia
    {
        /// <summary>
        /// A cast waiting to be confirmed by a hit, heal or received blow. Usado marks it spent,
        /// and Hasta is the Time.time after which it no longer counts.
        /// </summary>
        private class Pendiente { public Spell S; public float Hasta; public bool Usado; }
        private static readonly List<Pendiente> Pendientes = new List<Pendiente>();
        private static Spell _ultimoOfensivo;       // el último hechizo ofensivo (para saber si un golpe mató)
        private static float _ultimoOfensivoHasta;
        private static readonly HashSet<string> ApoyoAlLanzar = new HashSet<string>
        {
            "regeneracion", "aura_sagrada", "santuario", "renacer", "paso_viento", "pacto_sangre", "senor_sangre", "sueno_reparador"
        };
        /// <summary>
        /// Time.time of the last cast-time count for each spell id, used for the 20 s cooldown.
        /// </summary>
        private static readonly Dictionary<string, float> UltimoAlLanzar = new Dictionary<string, float>();
        /// <summary>
        /// Timestamps of counted uses for each spell id, kept for 300 s. Extra uses them to measure
        /// repetition.
        /// </summary>
        private static readonly Dictionary<string, List<float>> Recientes = new Dictionary<string, List<float>>();

        public static void Lanzado(Player p, Spell s)
        {
            if (p == null || s == null) return;
            // Desgaste runs for every non-null cast, including casts later rejected by the
            // cooldown.
            Desgaste.AlLanzar(p, s);
            // Lo que no puede ir ligado a un golpe cuenta al lanzarse.
            if (s.Rol == Rol.Utilidad || (s.Rol == Rol.Apoyo && (s.School == Escuela.Invocacion || s.School == Escuela.Desintoxicacion || ApoyoAlLanzar.Contains(s.Id))))
            {
                // Anti-spam: como mucho una vez cada 20 s por hechizo.
                float enf;
                if (UltimoAlLanzar.TryGetValue(s.Id, out enf) && Time.time - enf < 20f) return;
                UltimoAlLanzar[s.Id] = Time.time;
                // Cast-time counts use zero stars and no boss flag, because there is no target to
                // grade.
                Contar(p, s, 0, false);
                return;
            }
            ViasPractica.AlLanzar(p, s);
            // Expired and spent entries are pruned only here, on each cast that is not counted at
            // cast time.
            Pendientes.RemoveAll(x => x.Usado || Time.time > x.Hasta);
            // Defensive casts wait 12 s for an incoming hit, and all other roles wait 6 s. For
            // example, a cast at t=100 can still be consumed at t=105 but not at t=107.
            if (s.Rol == Rol.Defensivo) Pendientes.Add(new Pendiente { S = s, Hasta = Time.time + 12f });
            else Pendientes.Add(new Pendiente { S = s, Hasta = Time.time + 6f });
            if (s.Rol == Rol.Ofensivo) { _ultimoOfensivo = s; _ultimoOfensivoHasta = Time.time + 6f; }
        }

        private static void Usar(Player p, Rol rol, int estrellas, bool jefe, float factor = 1f)
        {
            // The scan runs backwards, so the most recent matching cast is consumed first. Only
            // one entry is used per event. If nothing matches, the event counts nothing.
            for (int i = Pendientes.Count - 1; i >= 0; i--)
            {
                Pendiente x = Pendientes[i];
                if (x.Usado || Time.time > x.Hasta || x.S.Rol != rol) continue;
                x.Usado = true;
                Contar(p, x.S, estrellas, jefe, factor);
                return;
            }
        }

        private static void Contar(Player p, Spell s, int estrellas, bool jefe, float factor = 1f)
        {
            // Extra records a new timestamp on every call, so each counted use feeds later
            // diminishing returns.
            float uso = Extra(p, s) * ViasPractica.FactorGrupo(p) * factor;
            // The first flag to RangoRules.Valor is true only for Utility spells outside
            // Invocacion and Gravedad.
            float plus = RangoRules.Valor(s.Rol == Rol.Utilidad && s.School != Escuela.Invocacion && s.School != Escuela.Gravedad, estrellas, jefe, Afinidad.IsFavorite(p, s.School)) * uso * PuestaAlDia(p, s.School);
            MagiaLogros.AddCast(p, s.School, s.Rank, plus);
            Practica.Sumar(p, s.School, plus);
            // The secondary school receives only the MagiaLogros cast entry, not Practica. Its
            // flag is based on the Utility role alone.
            if (s.School2.HasValue) MagiaLogros.AddCast(p, s.School2.Value, s.Rank, RangoRules.Valor(s.Rol == Rol.Utilidad, estrellas, jefe, Afinidad.IsFavorite(p, s.School2.Value)) * uso * PuestaAlDia(p, s.School2.Value));
        }

        // El efecto disminuye si abusas (lanzarlo mucho en poco tiempo) y depende de la recarga del hechizo.
        private static float Extra(Player p, Spell s)
        {
            List<float> r;
            if (!Recientes.TryGetValue(s.Id, out r)) { Recientes[s.Id] = r = new List<float>(); }
            // Timestamps older than 300 s are dropped before the current one is added. A third use
            // within five minutes therefore passes 3 to Variedad.
            r.RemoveAll(t => Time.time - t > 300f);
            r.Add(Time.time);
            return RangoRules.Variedad(r.Count) * RangoRules.PorRecarga(s.Enfriamiento);
        }

        // Ajuste según el rango en la escuela y el mejor rango de las runas.
        private static float PuestaAlDia(Player p, Escuela e)
        {
            return RangoRules.PuestaAlDia(Escuelas.Rank(p, e), Runas.MejorRango(p));
        }

        // Un golpe mágico: de magia elemental o de sangre.
        private static bool EsMagia(HitData hit)
        {
            return hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic;
        }

        public static void AlGolpear(Player p, Character objetivo, HitData hit)
        {
            if (!EsMagia(hit)) return;
            // Players, tamed creatures and non-enemies give no offensive credit.
            if (objetivo is Player || objetivo.IsTamed() || !BaseAI.IsEnemy(p, objetivo)) return;
            // A level 1 creature gives 0 stars and a level 3 creature gives 2. The value is
            // clamped so it never goes below zero.
            int nivel = Mathf.Max(0, objetivo.GetLevel() - 1); // el bicho normal es nivel 1: se descuenta
            Usar(p, Rol.Ofensivo, nivel, objetivo.IsBoss());
            // The check runs inside a Damage prefix, so health is still the pre-hit value. A kill
            // is assumed when the hit's total damage is at least the remaining health. Credit goes
            // to the last offensive spell cast within 6 s, even if no pending entry was consumed
            // just before.
            if (_ultimoOfensivo != null && Time.time < _ultimoOfensivoHasta && !objetivo.IsDead() && objetivo.GetHealth() > 0f && objetivo.GetHealth() <= hit.GetTotalDamage() && Vencidos.Nuevo(objetivo))
			{
				MagiaLogros.AddKill(p, _ultimoOfensivo.School);
				if (_ultimoOfensivo.School2.HasValue) MagiaLogros.AddKill(p, _ultimoOfensivo.School2.Value);
			}
        }

        public static void AlCurar(Player p, Character objetivo)
        {
            // Targets already within 0.5 of max health give nothing, so healing a full-health
            // target does not count.
            if (objetivo == null || objetivo.GetHealth() >= objetivo.GetMaxHealth() - 0.5f) return;
            // Healing someone other than the caster counts 1.5 times.
            Usar(p, Rol.Apoyo, 0, false, objetivo != p ? 1.5f : 1f);
        }

        public static void AlRecibirGolpe(Player p)
		{
			Usar(p, Rol.Defensivo, 0, false);
		}
	}

    // Para no contar dos veces un mismo kill.
    public static class Vencidos
    {
        /// <summary>
        /// Maps Unity instance id to the last Time.time it was credited as a kill.
        /// </summary>
        private static readonly Dictionary<int, float> Recientes = new Dictionary<int, float>();
        public static bool Nuevo(Character c)
        {
            int id = c.GetInstanceID();
            float t;
            // A repeat within 10 s is rejected, and the stored time is left unchanged.
            if (Recientes.TryGetValue(id, out t) && Time.time - t < 10f) return false;
            // The whole table is reset once it holds more than 64 entries, which keeps it small
            // without per-entry expiry.
            if (Recientes.Count > 64) Recientes.Clear();
            Recientes[id] = Time.time;
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class UsoMagiaGolpePatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || __instance == null) return;
            // Only hits by the local player on something other than themselves are treated as
            // attacks. A hit on the local player counts as received only when a non-player is the
            // attacker.
            if (hit.GetAttacker() == p && __instance != p)
            {
                UsoMagia.AlGolpear(p, __instance, hit);
            }
            else if (__instance == p && hit.GetAttacker() != null && !(hit.GetAttacker() is Player))
            {
                UsoMagia.AlRecibirGolpe(p);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Heal")]
    public static class UsoMagiaCuraPatch
    {
        static void Prefix(Character __instance, float hp)
        {
            Player p = Player.m_localPlayer;
            // Heals under 5 hp are ignored. Any character healed by 5 hp or more can consume the
            // local player's pending support cast.
            if (p != null && hp >= 5f) UsoMagia.AlCurar(p, __instance);
        }
    }
}
