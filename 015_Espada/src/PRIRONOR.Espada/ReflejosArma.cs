using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;
using SkillType = Skills.SkillType;

namespace PRIRONOR.Espada
{
    // --- ReflejosArma.cs ---
    // Reflejos (rango 2) al recibir daño y rasgos (rango 3) al golpear, por
    // familia de arma, con las marcas de tiempo que usan los parches.

    public static class ReflejosArma
    {
        public const int RangoMejora  = 1;
        public const int RangoReflejo = 2;
        public const int RangoRasgo   = 3;
        public const int RangoContra  = 4;   // Contracorte, puerta en PasivasArma
        public const int RangoUtilidad = 5;

        // Ira (reflejo del hacha): hasta cuándo el siguiente golpe de hacha
        // entra potenciado.
        internal static float IraHasta;
        internal static float UltimaTension;   // última tensión de cuerda
                                               // leída mientras se carga

        // Probabilidad de reflejo por rango.
        public static float Reflejo(SkillType s)
        {
            switch (s)
            {
                case SkillType.Axes:         return 0.03f;
                case SkillType.Knives:       return 0.015f;
                case SkillType.Clubs:        return 0.03f;
                case SkillType.Spears:       return 0.02f;
                case SkillType.Polearms:     return 0.02f;
                case SkillType.Bows:         return 0.02f;
                default:                     return 0f;
            }
        }

        public static float Rasgo(SkillType s)
        {
            switch (s)
            {
                case SkillType.Bows:     return 0.03f;
                case SkillType.Axes:     return 0.03f;
                case SkillType.Clubs:    return 0.03f;
                case SkillType.Spears:   return 0.02f;
                case SkillType.Polearms: return 0.03f;
                case SkillType.Knives:   return 0.02f;
                default: return 0f;
            }
        }

        // Familia en mano (el arco incluido) y su rango.

        internal static SkillType EnMano(Player p, out int rango)
        {
            rango = 0;
            if (p == null) return SkillType.None;
            // The bow is checked first, and its rank comes from `ArtesArco`, not `ArtesArma`.
            if (ArtesArco.EsArco(p))
            {
                rango = ArtesArco.Rank(p);
                return SkillType.Bows;
            }
            SkillType s = ArtesArma.ArmaEnMano(p);
            if (!ArtesArma.EsFamilia(s)) return SkillType.None;
            rango = ArtesArma.Rank(p, s);
            return s;
        }

        // Tirada por rango, con el rango acotado a 6.

        internal static bool Sale(float porRango, int rango)
        {
            // Rank 0 or less never succeeds, and ranks above 6 roll as 6.
            return rango > 0 && Random.value < porRango * Mathf.Clamp(rango, 0, 6);
        }

        // Momento del último disparo soltado con la cuerda tensa del todo;
        // -9 si no lo fue.
        internal static float TensaSoltadaEn = -9f;
    }

    // --- Reflejos al recibir daño ---
    // Lanza: devuelve un empujón al atacante cuerpo a cuerpo. Maza: anula
    // aturdido y empuje. Hacha: abre la ventana de Ira. Cuchillo, asta y
    // arco: anulan el golpe a distancia. Con asta de rango 5 el empuje
    // recibido baja siempre.

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class ReflejosArmaPatch
    {
        /// <summary>
        /// Nothing is done if another prefix has already cancelled the call. Only damage to the
        /// local player that actually does some is handled.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal) return;
            Player p = Player.m_localPlayer;
            if (p == null || __instance != p || hit == null ||
                p.IsDead() || hit.GetTotalDamage() <= 0f) return;

            SkillType s = ReflejosArma.EnMano(p, out int rk);
            // This reduction runs before the roll, so a polearm at rank 5 or higher lowers every
            // push it takes.
            if (s == SkillType.Polearms && rk >= 5)
                hit.m_pushForce *= 1f - PasivasArma.Utilidad(s) * rk;
            if (rk < ReflejosArma.RangoReflejo || !ReflejosArma.Sale(ReflejosArma.Reflejo(s), rk)) return;

            Character a = hit.GetAttacker();
            Vector3 pos = hit.m_point != Vector3.zero ? hit.m_point : p.GetCenterPoint();

            switch (s)
            {
                case SkillType.Spears:
                    // Only melee attackers are pushed back. The single point of blunt damage is
                    // there to carry a push of 45.
                    if (hit.m_ranged || a == null || a.IsDead()) return;
                    Vector3 dir = a.transform.position - p.transform.position;
                    dir.y = 0f;
                    dir = dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward;
                    var back = new HitData
                    {
                        m_point = a.GetCenterPoint(),
                        m_dir = dir,
                        m_pushForce = 45f,
                        m_staggerMultiplier = 1f
                    };
                    back.m_damage.m_blunt = 1f;
                    back.SetAttacker(p);
                    a.Damage(back);
                    TajoAnillo.Onda(p.GetCenterPoint() + dir * 0.8f, dir,
                        new Color(0.7f, 0.9f, 1f), 1f);
                    break;

                case SkillType.Clubs:
                    // The mace keeps the damage and cancels only the stagger and the push.
                    hit.m_staggerMultiplier = 0f;
                    hit.m_pushForce = 0f;
                    TrazosViento.Giro(p.transform.position + Vector3.up * 0.4f, 0.9f, 4, 1f,
                        new Color(1f, 0.7f, 0.3f), 0.7f);
                    break;

                case SkillType.Axes:
                    // Ira stays open for 2 s.
                    ReflejosArma.IraHasta = Time.time + 2f;
                    TrazosViento.Rizos(p.GetCenterPoint(), Vector3.up, 4,
                        new Color(1f, 0.3f, 0.25f), 0.9f);
                    break;

                case SkillType.Knives:
                case SkillType.Polearms:
                case SkillType.Bows:
                    if (!hit.m_ranged) return;
                    // Damage is zeroed but the hit still arrives, so other handlers see a hit with
                    // nothing in it.
                    hit.m_damage.Modify(0f);
                    hit.m_staggerMultiplier = 0f;
                    hit.m_pushForce = 0f;
                    if (s == SkillType.Polearms)
                        TajoAnillo.HechizoCortado(pos, p.transform.forward, 0.7f);
                    else
                        TrazosViento.Rizos(pos, p.transform.right, 3,
                            new Color(0.85f, 0.85f, 1f), 0.8f);
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class RasgosArmaPatch
    {
        // Ira: el siguiente golpe de hacha la consume y entra x1,2.
        // Rasgos (rango 3), con el arma del golpe en mano: lanza lejos del
        // blanco, maza contra quien está aturdido, hacha con tirada de
        // desgarro, cuchillo con tirada de golpe x1,5, asta rodeada de al
        // menos dos enemigos y arco tras un disparo a plena tensión.

        private static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            // Technique hits carry `EnTecnica`, so they neither use up Ira nor trigger traits.
            if (p == null || hit == null || OutgoingStylePatch.EnTecnica ||
                hit.GetAttacker() != p || !Maestria.Hostile(p, __instance)) return;

            // Ira is spent by the first axe hit in its window, checked against the hit's skill,
            // even if the rank check below fails.
            if (Time.time < ReflejosArma.IraHasta && hit.m_skill == SkillType.Axes)
            {
                hit.m_damage.Modify(1.2f);
                ReflejosArma.IraHasta = 0f;
            }

            SkillType s = ReflejosArma.EnMano(p, out int rk);
            // The weapon in hand has to match the hit's skill, so traits never apply to another
            // family's hits.
            if (rk < ReflejosArma.RangoRasgo || s != hit.m_skill) return;

            // For example, a spear at rank 5 gives 0.02 × 5 = 0.10, that is ×1.10.
            float fx = ReflejosArma.Rasgo(s) * rk;
            switch (s)
            {
                case SkillType.Spears:
                    if ((__instance.transform.position - p.transform.position).sqrMagnitude > 9f)
                        hit.m_damage.Modify(1f + fx);   // a más de 3 m
                    break;

                case SkillType.Clubs:
                    if (__instance.IsStaggering())
                        hit.m_damage.Modify(1f + fx);
                    break;

                case SkillType.Axes:
                    if (Random.value < fx && __instance.GetSEMan()?
                        .AddStatusEffect(SE_Desgarrado.Hash, true, 0, 0f, -1) is SE_Desgarrado dal)
                        dal.DanoTick = Mathf.Max(3f,hit.m_damage.GetTotalPhysicalDamage() * 0.08f);
                    break;

                case SkillType.Knives:
                    if (Random.value < fx)
                    {
                        hit.m_damage.Modify(1.5f);
                        PasivasNuevasVfx.Chispas(hit.m_point, hit.m_dir,
                            new Color(0.75f, 0.55f, 1f));
                    }
                    break;

                case SkillType.Polearms:
                    int up = 0;
                    Vector3 pp = p.transform.position;
                    foreach (var c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsDead() || !Maestria.Hostile(p, c)) continue;
                        // The target itself counts. The loop stops as soon as two enemies within 3
                        // m are found.
                        if ((c.transform.position - pp).sqrMagnitude <= 9f && ++up >= 2) break;
                    }
                    if (up < 2) break;
                    hit.m_damage.Modify(1f + fx);
                    break;

                case SkillType.Bows:
                    // Any hit within 4 s after a full-draw release gets the bonus.
                    if (Time.time - ReflejosArma.TensaSoltadaEn < 4f)
                        hit.m_damage.Modify(1f + fx);
                    break;
            }
        }
    }

    // --- Tensión del arco ---
    // Se guarda la última tensión leída mientras se carga; al salir el
    // proyectil propio con el arco en mano se anota si salió a plena
    // tensión y se reinicia.

    [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
    public static class TiroTensoPatch
    {
        /// <summary>
        /// Low priority makes it read the value after the other postfixes. Only positive values are
        /// stored, so the zero after release does not erase the draw.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Humanoid __instance, float __result)
        {
            if (__result > 0f && __instance == Player.m_localPlayer)
                ReflejosArma.UltimaTension = __result;
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    public static class TiroTensoSoltarPatch
    {
        private static void Postfix(Projectile __instance)
        {
            Player p = Player.m_localPlayer;
            if (__instance == null || p == null || !ArtesArco.EsArco(p) ||
                ProyectilesVivos.Dueno(__instance) != p) return;

            ReflejosArma.TensaSoltadaEn =
                ReflejosArma.UltimaTension >= 0.99f ? Time.time : -9f;
            ReflejosArma.UltimaTension = 0f;
        }
    }
}
