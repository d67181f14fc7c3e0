using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using UnityEngine;
using I18n = PRIRONOR.Core.I18n.Tr;

namespace PRIRONOR.Magia
{
    // Recibir daño interrumpe el hechizo. Cada escuela te protege un poco de SU daño y tu propia piel de piedra
    // te cubre del físico.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class MagicDefensePatch
    {
        static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // When another prefix has already skipped the original, this one does nothing either.
            if (!__runOriginal) return;
            if (__instance == null || hit == null || __instance.IsDead()) return;

            var player = Player.m_localPlayer;
            // Only the local player gets school affinity. Other players' hits are not adjusted
            // here.
            var deJugador = player != null && __instance == player;
            if (!deJugador && !Protegible(__instance)) return;
            if (hit.GetTotalDamage() <= 0f) return;

            // Affinity, including the cast interruption, runs before Estados. A hit that the arrow
            // barrier later nulls still interrupts the cast.
            if (deJugador) Afinidad(player, hit);
            Estados(__instance, hit, deJugador);
        }

        static bool Protegible(Character c)
        {
            // Solo criaturas domadas o compañeros que siguen a un líder.
            var npc = Companeros.De(c);
            if (!c.IsTamed() && (npc == null || npc.LiderId == 0)) return false;

            // Sin ZDO válido o sin ser dueños de la criatura, el daño no se procesa aquí.
            var view = c.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }

        static void Afinidad(Player p, HitData hit)
        {
            // Resistance grows with school level up to its max. Fire at level 50 gives 7.5% less
            // fire damage, and blunt tops out at 10%.
            hit.m_damage.m_fire *= 1f - Res(p, Escuela.Fuego, 0.15f);
            hit.m_damage.m_frost *= 1f - Res(p, Escuela.Agua, 0.15f);
            hit.m_damage.m_lightning *= 1f - Res(p, Escuela.Viento, 0.15f);
            // El veneno lo reduce la mejor de dos escuelas.
            hit.m_damage.m_poison *= 1f - Mathf.Max(Res(p, Escuela.Desintoxicacion, 0.15f), Res(p, Escuela.Sangre, 0.15f));
            hit.m_damage.m_blunt *= 1f - Res(p, Escuela.Tierra, 0.1f);

            // Las caídas y el daño propio no cortan el hechizo en curso.
            if (hit.m_hitType != HitData.HitType.Fall && hit.m_hitType != HitData.HitType.Self)
                Caster.Interrupt();
        }

        static float Res(Player p, Escuela e, float max) => Mathf.Clamp01(Escuelas.Level(p, e) / 100f) * max;

        static void Estados(Character c, HitData hit, bool jugador)
        {
            var man = c.GetSEMan();
            // This is measured after affinity but before any shield, and the reflection uses this
            // value.
            var dano = hit.GetTotalDamage();
            if (dano <= 0f) return;

            // ¿El golpe llega de frente?
            var frente = Vector3.Dot(c.transform.forward, hit.m_dir) < 0f;
            var atacante = hit.GetAttacker();

            // Piel de piedra: absorbe hasta el 80% del daño físico mientras le quede vida.
            var piel = PielPiedra.De(c);
            if (piel.Activa)
            {
                var fisico = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                if (fisico > 0f)
                {
                    // The skin absorbs the smaller of 80% of the physical damage and its remaining
                    // life. With 50 physical and 30 life it absorbs 30, leaving 20/50 = 0.4 of
                    // each physical type.
                    var absorbido = Mathf.Min(fisico * 0.8f, piel.Vida);
                    var resto = (fisico - absorbido) / fisico;
                    hit.m_damage.m_blunt *= resto;
                    hit.m_damage.m_slash *= resto;
                    hit.m_damage.m_pierce *= resto;
                    piel.Vida -= absorbido;
                    Particulas.Tierra(hit.m_point, 0.35f, 0.5f);

                    // Only melee attackers are staggered, at most once per 1.5 s. This cooldown is
                    // shared with the defense stagger below, which sets 2 s.
                    if (!hit.m_ranged && atacante != null && atacante != c && !atacante.IsDead() && Time.time >= piel.TambaleoListo)
                    {
                        piel.TambaleoListo = Time.time + 1.5f;
                        atacante.Stagger(-hit.m_dir);
                    }

                    if (piel.Vida <= 0f)
                    {
                        // Clearing Hasta ends the skin as soon as its life is used up.
                        piel.Hasta = 0f;
                        PielPiedraCapa.Romper(c);
                        if (jugador) c.Message(MessageHud.MessageType.TopLeft, I18n.Get("magia_stone_skin_broke"));
                    }
                }
            }

            // Con una defensa mágica activa, quien te golpea cuerpo a cuerpo se tambalea.
            var defendida = man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_EscudoMagico"))
                            || man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_ReduccionDano"))
                            || man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_FortalezaDivina"));
            // This uses the stone skin's cooldown even when the skin is not active.
            if (defendida && !hit.m_ranged && atacante != null && atacante != c && !atacante.IsDead() && Time.time >= piel.TambaleoListo)
            {
                piel.TambaleoListo = Time.time + 2f;
                atacante.Stagger(-hit.m_dir);
            }

            // Barrera de flechas: anula el proyectil que llega de frente.
            if (hit.m_ranged && frente && man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_BarreraFlechas")))
            {
                hit.m_damage.Modify(0f);
                Fx.Visual("fx_StaffShield_Hit", hit.m_point, 1f);
                // Returning here skips reflection, reduction, shield, the damage cap and rebirth
                // for this hit.
                return;
            }

            // Reflectante: devuelve parte del proyectil recibido al atacante y mitiga un poco en ti.
            if (hit.m_ranged && man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_Reflectante")))
            {
                if (atacante != null && !atacante.IsDead())
                    Devolver(c, atacante, dano * 0.30f);
                // The attacker receives 30% of the damage measured before the shields, and you
                // still take 70%. With reduction as well, 0.7 × 0.5 = 0.35 remains.
                hit.m_damage.Modify(1f - 0.30f);
            }

            // Reducción: el daño recibido se queda en la mitad.
            if (man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_ReduccionDano")))
                hit.m_damage.Modify(0.5f);

            // Escudo del hechizo.
            if (man.GetStatusEffect(StringExtensionMethods.GetStableHashCode("MT_EscudoMagico")) is SE_EscudoMagico escudo)
            {
                // The damage is re-measured so the shield only absorbs what the earlier steps
                // left.
                dano = hit.GetTotalDamage();
                var consumido = escudo.Absorb(dano);
                if (consumido > 0f)
                {
                    hit.m_damage.Modify(Mathf.Clamp01((dano - consumido) / dano));
                    Fx.Visual("fx_StaffShield_Hit", hit.m_point, 1f);
                }
            }

            // Defensa total: ningún golpe saca más del 10% de la salud.
            dano = hit.GetTotalDamage();
            // With 200 max health the cap is 20, so a 50 hit is scaled by 20/50 = 0.4.
            var techo = c.GetMaxHealth() * 0.1f;
            if (dano > techo && man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_FortalezaDivina")))
                hit.m_damage.Modify(techo / dano);

            // Renacer: el golpe mortal te deja con 1 de salud y al momento te cura la mitad.
            dano = hit.GetTotalDamage();
            if (dano >= c.GetHealth() && man.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_Renacer")))
            {
                // The hit is scaled to leave exactly 1 health. At 1 health or less it becomes 0.
                hit.m_damage.Modify(Mathf.Max(0f, c.GetHealth() - 1f) / dano);
                // Removing the effect makes it single use. The heal comes 0.1 s later and only if
                // the target still exists and is alive.
                man.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("MT_Renacer"), false);
                SpellRunner.After(0.1f, () =>
                {
                    if (c != null && !c.IsDead())
                    {
                        c.Heal(c.GetMaxHealth() * 0.5f, true);
                        Vfx.Heal(c, Vfx.Verde, false, 2.5f, false);
                    }
                });
                if (jugador) c.Message(MessageHud.MessageType.Center, I18n.Get("magia_are_reborn"));
            }
        }

        // Devuelve daño contundente al atacante; si lo devuelve el jugador, pasa por Fx.Damage.
        static void Devolver(Character desde, Character atacante, float dano)
        {
            if (desde is Player dp)
            {
                Fx.Damage(dp, atacante, new HitData.DamageTypes { m_blunt = dano }, Skills.SkillType.None, 0f, 1f);
                return;
            }
            // For a non-player, the hit is built here with the defender set as its attacker.
            var daño = new HitData
            {
                m_damage = new HitData.DamageTypes { m_blunt = dano },
                m_point = atacante.GetCenterPoint(),
                m_dir = (atacante.transform.position - desde.transform.position).normalized
            };
            daño.SetAttacker(desde);
            atacante.Damage(daño);
        }
    }
}
