using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Pasivas de golpe: GolpeCerteo, FiloAcero, FiloSangrante, PasoViento (al esquivar),
    // GuardiaHierro (al bloquear), Nagare (parada perfecta) y RupturaMana (rompe el ataque).
    // Las que tienen espera la llevan en PasivasEspada.
    public static class PasivasNuevas
    {
        public static readonly Color Celeste = new Color(0.56f, 0.89f, 1f);
        public static readonly Color Carmesi = new Color(0.85f, 0.08f, 0.15f);
        public static readonly Color Dorado = new Color(0.95f, 0.78f, 0.4f);

        // =====================================================================
        // B) GolpeCerteo — racha de certeros: cada tajo seguido (margen 2.5 s,
        // sin recibir golpe) sube +4 % al siguiente, techo +20 %.
        // =====================================================================

        private static int _certeros;
        /// <summary>
        /// Starting at -9 puts the last hit far enough in the past that `Certeros` reads 0 until
        /// the first real hit.
        /// </summary>
        private static float _ultimoCertero = -9f;

        private static bool Puesta(Player p, Tecnica t)
        {
            // A hash of 0 means the technique has no status effect, so it counts as not equipped.
            var h = SE_Tecnicas.HashDe(t);
            return h != 0 && p.GetSEMan().HaveStatusEffect(h);
        }

        // Racha vigente: se pierde tras 2.5 s sin golpear o al recibir daño.
        public static int Certeros => Time.time - _ultimoCertero <= 2.5f &&
                                      CombatState.LastDamagedTime <= _ultimoCertero ? _certeros : 0;

        /// <summary>
        /// The bonus uses the streak from before this hit, so the first hit of a streak gets
        /// nothing. At streak 3 the hit is multiplied by 1.12, and the cap of 5 gives at most
        /// ×1.20.
        /// </summary>
        private static void GolpeCertero(Player p, HitData hit)
        {
            // Taking the passive off also wipes the streak, so putting it back on starts from
            // zero.
            if (!Puesta(p, Tecnica.GolpeCerteo)) { _certeros = 0; return; }
            var racha = Certeros;
            if (racha > 0) hit.m_damage.Modify(1f + 0.04f * racha);
            _certeros = Mathf.Min(5, racha + 1);
            _ultimoCertero = Time.time;
        }

        // =====================================================================
        // D) FiloAcero — de −15 % a +35 % según la dureza del objetivo: jefe,
        // armadura del jugador, resistencia al corte o vida máxima.
        // =====================================================================

        private static void FiloAcero(Player p, Character objetivo, HitData hit)
        {
            if (!Puesta(p, Tecnica.FiloAcero) || objetivo == null) return;

            // `dureza` always ends up between 0 and 1, so the multiplier runs from 0.85 to 1.35. A
            // player with 40 armour, or a creature with 430 maximum health, gives 0.5 and ×1.10.
            // Creatures under 60 health get ×0.85.
            float dureza;
            if (objetivo.IsBoss()) dureza = 1f;
            else if (objetivo is Player j) dureza = Mathf.InverseLerp(0f, 80f, j.GetBodyArmor());
            else
            {
                var corte = objetivo.m_damageModifiers.GetModifier(HitData.DamageType.Slash);
                dureza = corte == HitData.DamageModifier.Resistant || corte == HitData.DamageModifier.VeryResistant
                    ? 1f
                    : Mathf.InverseLerp(60f, 800f, objetivo.GetMaxHealth());
            }

            hit.m_damage.Modify(1f + Mathf.Lerp(-0.15f, 0.35f, dureza));
            // Sparks show only in the upper part of the range, above +15 %.
            if (dureza > 0.6f)
                PasivasNuevasVfx.Chispas(hit.m_point, hit.m_dir, new Color(0.8f, 0.85f, 0.95f));
        }

        // Daño base del arma modificado por `mul` y escalado con la habilidad del jugador;
        // sin arma, un corte de 10.
        private static HitData.DamageTypes DanoArma(Player p, float mul)
        {
            var item = p.GetCurrentWeapon();
            var era = item?.GetDamage() ?? new HitData.DamageTypes { m_slash = 10f };
            // A skill factor of 0 to 1 scales by 0.6 to 1.0. With `mul` 0.6 and no weapon the
            // result is 10 × 0.6 × 0.6 = 3.6 slash.
            era.Modify(mul * (0.6f + 0.4f * (item != null ? p.GetSkillFactor(item.m_shared.m_skillType) : 0f)));
            return era;
        }

        // =====================================================================
        // PasoViento — al esquivar con enemigos a menos de 5 m, un corte de viento
        // golpea poco después el sitio que dejó el jugador.
        // =====================================================================

        public static void AlEsquivar(Player p)
        {
            // The cooldown is only checked here. It is spent further down, once an enemy is
            // confirmed nearby, so a dodge with nobody around keeps it ready.
            if (p == null || !Maestria.Armed(p) || !Puesta(p, Tecnica.PasoViento) ||
                !PasivasEspada.Lista(Tecnica.PasoViento)) return;

            var pos = p.transform.position;
            var cerca = false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Maestria.Hostile(p, c) &&
                    (c.transform.position - pos).sqrMagnitude < 25f)
                {
                    cerca = true;
                    break;
                }
            }
            if (!cerca) return;

            PasivasEspada.Gastar(Tecnica.PasoViento);
            var fwd = p.transform.forward;
            PasivasNuevasVfx.PasoViento(pos + Vector3.up * 1f, fwd, Celeste);
            var dano = DanoArma(p, 0.6f);
            // `pos` is taken before the delay, so the cut lands where the player stood, not where
            // the dodge ends.
            p.StartCoroutine(GolpearDondeEstabas(p, pos, dano));
        }

        private static IEnumerator GolpearDondeEstabas(Player p, Vector3 pos, HitData.DamageTypes dano)
        {
            yield return new WaitForSeconds(0.12f);
            // The player can be destroyed during the 0.12 s wait.
            if (p == null) yield break;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !Maestria.Hostile(p, c)) continue;
                var d = c.transform.position - pos;
                d.y = 0f;
                // 12.25 is 3.5 m squared, measured on the horizontal plane only.
                if (d.sqrMagnitude > 12.25f) continue;
                // A target standing on the spot has no usable direction, so the player's facing is
                // used instead.
                Golpear(p, c, dano, d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward, 20f, 1.5f);
            }
        }

        // =====================================================================
        // A) FiloSangrante — 4 ticks del 8 % del daño físico en 4 s.
        // =====================================================================

        public static void AlGolpear(Player p, Character objetivo, HitData golpe)
        {
            if (p == null || objetivo == null || golpe == null || golpe.m_skill == Skills.SkillType.Unarmed) return;

            // Both multipliers are applied to the same hit and stack. They run before the bleed,
            // so `porTic` is taken from damage that is already modified.
            GolpeCertero(p, golpe);
            FiloAcero(p, objetivo, golpe);

            if (!Puesta(p, Tecnica.FiloSangrante) || !PasivasEspada.Lista(Tecnica.FiloSangrante)) return;
            PasivasEspada.Gastar(Tecnica.FiloSangrante);

            // Each tick is 8 % of the physical damage: a 100-damage hit bleeds 8 per second, 32 in
            // total.
            var porTic = golpe.GetTotalPhysicalDamage() * 0.08f;
            if (porTic <= 0f) return;

            PasivasNuevasVfx.Corte(objetivo.GetCenterPoint(), p.transform.forward, Carmesi);
            p.StartCoroutine(Sangrar(p, objetivo, porTic));
        }

        private static IEnumerator Sangrar(Player p, Character c, float porTic)
        {
            for (var i = 0; i < 4; i++)
            {
                // The first tick lands one second after the hit. The bleed stops early if the
                // player or the target is gone or the target has died.
                yield return new WaitForSeconds(1f);
                if (p == null || c == null || c.IsDead()) yield break;
                PasivasNuevasVfx.Gotas(c.GetCenterPoint(), Carmesi);
                Golpear(p, c, new HitData.DamageTypes { m_slash = porTic }, Vector3.up, 0f, 0f);
            }
        }

        // =====================================================================
        // C) Bloqueos y paradas
        // =====================================================================

        // GuardiaHierro: el atacante cercano se lleva empuje, tambaleo y el 50 % de lo
        // bloqueado de vuelta como daño contundente.
        public static void AlBloquear(Player p, Character atacante, float danoRecibido)
        {
            if (p == null || atacante == null || atacante.IsDead() || danoRecibido <= 0f) return;
            if (!Puesta(p, Tecnica.GuardiaHierro) || !PasivasEspada.Lista(Tecnica.GuardiaHierro)) return;
            PasivasEspada.Gastar(Tecnica.GuardiaHierro);

            var centro = p.GetCenterPoint() + p.transform.forward * 0.8f;
            var dir = atacante.GetCenterPoint() - p.GetCenterPoint();
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward;
            PasivasNuevasVfx.Chispas(centro, dir, Dorado);

            // Solo al que de verdad lo tiene en rango de mano — no a un arquero lejano.
            if ((atacante.transform.position - p.transform.position).sqrMagnitude < 36f)
                Golpear(p, atacante, new HitData.DamageTypes { m_blunt = danoRecibido * 0.5f }, dir, 30f, 2f);
        }

        // Parada perfecta (Nagare): devuelve al atacante un corte con el daño real del arma.
        public static void AlPararPerfecto(Player p, Character atacante)
        {
            if (p == null || atacante == null || atacante.IsDead()) return;
            if (!Puesta(p, Tecnica.Nagare) || !PasivasEspada.Lista(Tecnica.Nagare)) return;
            PasivasEspada.Gastar(Tecnica.Nagare);

            var dir = atacante.GetCenterPoint() - p.GetCenterPoint();
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward;
            PasivasNuevasVfx.Corriente(p.GetCenterPoint() + p.transform.forward * 0.6f, dir, new Color(0.25f, 0.55f, 1f));

            var item = p.GetCurrentWeapon();
            var dano = item?.GetDamage() ?? new HitData.DamageTypes { m_blunt = 1f };
            // Each Agua rank above 3 adds 0.1: rank 5 gives ×0.8, and ranks 0 to 3 give ×0.6.
            // Without a weapon the counter is a single point of blunt damage, unscaled.
            if (item != null) dano.Modify(0.6f + 0.1f * Mathf.Max(0, Estilos.Rank(p, Estilo.Agua) - 3));
            // El contraataque no pasa por el escalado de estilo saliente.
            OutgoingStylePatch.EnTecnica = true;
            try { Golpear(p, atacante, dano, dir, 15f, 20f); }
            finally { OutgoingStylePatch.EnTecnica = false; }
        }

        // =====================================================================
        // RupturaMana — golpe a enemigo en plena animación de ataque: tambaleo
        // mínimo de 20 y +25 % de daño.
        // =====================================================================

        public static void RomperAtaque(Player p, Character objetivo, HitData golpe)
        {
            if (p == null || objetivo == null || objetivo.IsDead() || !objetivo.InAttack()) return;
            if (!Puesta(p, Tecnica.RupturaMana) || !PasivasEspada.Lista(Tecnica.RupturaMana)) return;
            PasivasEspada.Gastar(Tecnica.RupturaMana);
            // `Max` only ever raises the stagger, never lowers one that is already higher.
            golpe.m_staggerMultiplier = Mathf.Max(golpe.m_staggerMultiplier, 20f);
            golpe.m_damage.Modify(1.25f);

            PasivasNuevasVfx.RupturaMana(objetivo.GetCenterPoint(), p.transform.forward, new Color(0.61f, 0.42f, 1f));
        }

        // Golpe directo del jugador con el daño, empuje y tambaleo dados; la habilidad es la
        // del arma en mano, o espadas si no lleva ninguna.
        private static void Golpear(Player p, Character c, HitData.DamageTypes dano,
            Vector3 dir, float empuje, float tambaleo)
        {
            // This hit skips the bonuses in `RasgosArmaPatch`, which returns while `EnTecnica` is
            // set. The `finally` clears the flag even if `Damage` throws.
            var hit = new HitData
            {
                m_damage = dano, m_point = c.GetCenterPoint(), m_dir = dir,
                m_pushForce = empuje, m_staggerMultiplier = tambaleo,
                m_skill = p.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.Swords,
            };
            hit.SetAttacker(p);
            // Un golpe regalado: no vuelve a pasar por los bonos, golpes extra ni la práctica del golpe que lo dio.
            OutgoingStylePatch.EnTecnica = true;
            try { c.Damage(hit); }
            finally { OutgoingStylePatch.EnTecnica = false; }
        }
    }
}
