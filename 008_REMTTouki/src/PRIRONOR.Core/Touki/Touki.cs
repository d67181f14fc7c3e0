using System;
using System.Diagnostics;
using HarmonyLib;
using PRIRONOR.Core.Mana;
using UnityEngine;

namespace PRIRONOR.Core.Touki;

// T5 — Cubrir tras un golpe: el manto absorbe parte del daño (más con el nivel).
// Si el mana no llega, el resto de ese daño se paga con Blue (si no hay nada, el golpe entra entero).
//
// Además, el aviso de lag: antes de Character.RPC_Damage cronometra el golpe entero y, al volver,
// avisa si tardó demasiado.
//
// Va por un cronómetro de verdad (System.Diagnostics.Stopwatch), no por Time.realtimeSinceStartup:
// el cronómetro mide tiempo de máquina siempre, con el juego pausado o acelerado.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class IncomingDamagePatch
{
    /// <summary>
    /// One shared stopwatch. Prefix starts it only for the local player, and Postfix stops it only
    /// if it is running.
    /// </summary>
    private static readonly Stopwatch Reloj = new Stopwatch();
    private static int _gcAntes;
    private static float _avisoLento;     // no se queja de nuevo antes de esta marca

    private static void Postfix(Character __instance, HitData hit)
    {
        if (!Reloj.IsRunning || __instance != Player.m_localPlayer) return;
        Reloj.Stop();

        long ms = Reloj.ElapsedMilliseconds;
        // Warns only above 15 ms, and at most once every 5 unscaled seconds.
        if (ms <= 15 || Time.unscaledTime <= _avisoLento) return;
        _avisoLento = Time.unscaledTime + 5f;
        // Se anota si hubo GC para no leer de más.
        MTCorePlugin.Log.LogWarning($"Golpe lento ({(hit != null ? hit.m_hitType.ToString() : "?")}): {ms} ms" +
                              (GC.CollectionCount(0) != _gcAntes ? " · hubo limpieza de memoria (GC)" : " · sin GC"));
    }

    // __runOriginal dice si otro prefijo ya bloqueó el golpe.
    private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
    {
        if (__instance == Player.m_localPlayer)
        {
            // Started before the __runOriginal check, so blocked hits are timed as well.
            _gcAntes = GC.CollectionCount(0);
            Reloj.Reset();
            Reloj.Start();
        }

        // If an earlier prefix cancelled the original, no absorption happens.
        if (!__runOriginal) return;
        Player p = Player.m_localPlayer;
        if (p == null || __instance != p || hit == null || p.IsDead()) return;

        // Fall damage never interrupts meditation.
        if (hit.GetTotalDamage() > 0f && hit.m_hitType != HitData.HitType.Fall)
            Meditacion.Interrupt();     // T6: un golpe interrumpe la meditación

        if (!ToukiState.IsAwakened(p)) return;

        int lvl = ToukiRules.Level(p);
        // Caída de altura: va por su propio camino; el resto de la absorción no toca caídas.
        if (hit.m_hitType == HitData.HitType.Fall) { AbsorbFall(p, hit); return; }
        // A hit counts as frontal when the dot of facing and hit direction is above 0.3, roughly
        // within 72 degrees.
        bool frontal = Vector3.Dot(p.transform.forward, hit.m_dir) > 0.3f;

        // T9: dureza física por nivel
        float tough = Mathf.Clamp01(1f - ToukiRules.Fuerza(lvl) * CoreConfig.DurezaPorNivel.Value);
        hit.m_damage.m_blunt *= tough;
        hit.m_damage.m_slash *= tough;
        hit.m_damage.m_pierce *= tough;
        // Resistencia mágica por nivel
        float ward = Mathf.Clamp01(1f - ToukiRules.Fuerza(lvl) * CoreConfig.ResistenciaMagicaPorNivel.Value);
        hit.m_damage.m_fire *= ward;
        hit.m_damage.m_frost *= ward;
        hit.m_damage.m_lightning *= ward;
        hit.m_damage.m_poison *= ward;
        hit.m_damage.m_spirit *= ward;

        // T11: de frente, el golpe se reduce un poco más
        if (frontal)
            hit.m_damage.Modify(Mathf.Clamp01(1f - ToukiRules.Fuerza(lvl) * CoreConfig.SorpresaPorNivel.Value));

        float phys = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
        float magic = hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning
                    + hit.m_damage.m_poison + hit.m_damage.m_spirit;
        float total = phys + magic;
        if (total <= 0f) return;

        float absorbed = 0f;
        if (Manto.Active)
        {
            float want = total * ToukiRules.Fuerza(lvl) * CoreConfig.AmortiguarPorNivel.Value;
            // The charge spent is divided by CostMultiplier to give the damage covered. Any
            // shortfall comes from eitr.
            absorbed = Manto.Spend(p, want, isEffort: false) / Manto.CostMultiplier(p);   // daño reducido tras mejorar
            if (absorbed < want)
                absorbed += PayFromBlue(p, want - absorbed);   // T5b: lo que falta sale del fondo
        }
        else if (Manto.Factor(p) > 0f)        // T9 sin manto: el cuerpo aguanta lo que lleva dentro
        {
            // Branch order is the active mantle first, then the passive factor, then the reflex
            // only on frontal hits when neither applies.
            absorbed = PayFromBlue(p, total * ToukiRules.Fuerza(lvl) * CoreConfig.AmortiguarPorNivel.Value * Manto.Factor(p));
        }
        else if (frontal && Manto.TryReflex(p))
        {
            absorbed = PayFromBlue(p, total * ToukiRules.Fuerza(lvl) * CoreConfig.AmortiguarPorNivel.Value);
            p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_toki_reflex"));
        }
        if (absorbed <= 0f) return;     // sin manto y sin Blue: el golpe entra entero

        // Hitos: una amortiguación lograda; si además era de frente y lo que queda no mata, cuenta aparte
        Hitos.Add(p, Hito.Maestria, absorbed);
        // Reflejo counts only for frontal hits whose remainder stays below current health.
        if (frontal && total - absorbed < p.GetHealth())
            Hitos.Add(p, Hito.Reflejo, 1f);

        // One ratio applies to all types: absorbing 30 of 120 keeps 0.75 of each.
        float frac = Mathf.Clamp01(absorbed / total);
        float keep = 1f - frac;
        hit.m_damage.m_blunt *= keep;
        hit.m_damage.m_slash *= keep;
        hit.m_damage.m_pierce *= keep;
        hit.m_damage.m_fire *= keep;
        hit.m_damage.m_frost *= keep;
        hit.m_damage.m_lightning *= keep;
        hit.m_damage.m_poison *= keep;
        hit.m_damage.m_spirit *= keep;

        // Amortiguar también entrena el dominio del manto (1 por cada 20 de daño absorbido)
        Manto.TrainDominio(p, absorbed * 0.05f);
    }

    // Caída de altura (HitType.Fall): el manto cubre primero y, si no le alcanza, lo que falta sale
    // del Blue. Lo que queda se reduce por nivel y nunca deja al jugador por debajo de la vida mínima.
    private static void AbsorbFall(Player p, HitData hit)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;

        float absorbed = 0f;
        if (Manto.Active)
            absorbed = Manto.Spend(p, total, isEffort: false) / Manto.CostMultiplier(p);
        if (absorbed < total)
            absorbed += PayFromBlue(p, total - absorbed);   // T5b: lo que falta sale del fondo

        // Messages skip cushions of half a point or less. A full cushion allows 0.01 of rounding.
        if (absorbed > 0.5f)
        {
            p.Message(MessageHud.MessageType.TopLeft,
                absorbed >= total - 0.01f ? I18n.Tr.Get("core_toki_cushions_fall") : I18n.Tr.Get("core_toki_cushions_part_fall"));
        }
        if (absorbed > 0f)
        {
            Hitos.Add(p, Hito.Maestria, absorbed);
        }

        float rest = Mathf.Max(0f, total - absorbed);
        rest *= Mathf.Clamp01(1f - ToukiRules.Level(p) * CoreConfig.CaidaVidaPorNivel.Value);
        // The remainder never takes health below CaidaVidaMinima, and at or below that minimum it
        // is 0. With health 30 and minimum 5, a remainder of 40 becomes 25.
        rest = Mathf.Min(rest, Mathf.Max(0f, p.GetHealth() - CoreConfig.CaidaVidaMinima.Value));
        if (rest < total - absorbed - 0.01f && rest < p.GetHealth())
            Hitos.Add(p, Hito.Reflejo, 1f);

        // total is above zero here, so the ratio is defined.
        hit.m_damage.Modify(Mathf.Clamp01(rest / total));
    }

    // Paga el resto de un golpe con el Blue del cuerpo y devuelve el daño que la energía tapó.
    // Respeta el tope: deja siempre 1 de Blue; lo que no alcance, el golpe lo sigue llevando.
    private static float PayFromBlue(Player p, float damage)
    {
        float costMul = Manto.CostMultiplier(p);               // T5: menos daño, menos Blue quemado
        // Always leaves 1 eitr, and at 1 or less it pays nothing and returns 0. With 10 damage,
        // multiplier 2 and 15 eitr, it pays 14 and covers 7.
        float pay = Mathf.Min(damage * costMul, p.GetEitr() - 1f);
        if (pay <= 0f) return 0f;
        p.UseEitr(pay);
        return pay / costMul;
    }
}

// T7b — El golpe mortal: un golpe que mataría deja al jugador en la vida mínima, con espera entre usos.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
public static class GolpeMortalPatch
{
    /// <summary>
    /// Set far in the past so the first save is never on cooldown.
    /// </summary>
    private static float _last = -9999f;

    private static void Prefix(Character __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (p == null || __instance != p || hit == null || p.IsDead() || !ToukiState.IsAwakened(p)) return;
        if (hit.m_hitType == HitData.HitType.Fall) return;   // golpe de caída: el manto ya lo cubre arriba

        int lvl = ToukiRules.Level(p);
        // Con manto activo la espera la pone CoreConfig (SalvarGolpeMortal); sin manto baja con el nivel.
        float gracePerGolpe = Manto.Active ? CoreConfig.SalvarGolpeMortal.Value
            : CoreConfig.SalvarSinManto.Value > 0f ? Mathf.Max(30f, CoreConfig.SalvarSinManto.Value - 10f * lvl) : 0f;
        if (gracePerGolpe <= 0f) return;

        float dmg = hit.GetTotalDamage();
        float floor = CoreConfig.CaidaVidaMinima.Value;
        // Saves only a blow at least equal to current health, off cooldown, with health still
        // above the floor.
        if (dmg < p.GetHealth() || Time.time - _last < gracePerGolpe || p.GetHealth() <= floor)
            return;

        _last = Time.time;
        // Scaled so the damage equals health minus the floor.
        hit.m_damage.Modify(Mathf.Clamp01((p.GetHealth() - floor) / dmg));   // queda a unos puntos, no a cero clavado
        // Drains the whole charge plus 1, expressed in damage units through CostMultiplier.
        if (Manto.Active) Manto.Spend(p, Manto.Charge / Manto.CostMultiplier(p) + 1f, isEffort: false);
        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("core_toki_withstands_deadly_blow"));
    }
}

// T10 — Muerte: según el modo elegido se pierde menos de las habilidades propias.
[HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
public static class DeathPatch
{
    /// <summary>
    /// A new array on each read. Prefix and Postfix get the same order, which pairs __state entries
    /// with skills.
    /// </summary>
    private static Skills.SkillType[] Tracked => new[]
    {
        MTSkills.Reserva, MTSkills.Control, MTSkills.Dominio,
        MTSkills.Meditacion, MTSkills.Aguante
    };

    private static void Prefix(Skills __instance, out float[] __state)
    {
        __state = null;
        // Classic leaves __state null, so Postfix does nothing.
        if (CoreConfig.Muerte.Value == CoreConfig.ModoMuerte.Clasico) return;   // pérdida normal
        var tracked = Tracked;
        __state = new float[tracked.Length];
        for (int i = 0; i < tracked.Length; i++)
            __state[i] = GetSkill(__instance, tracked[i]).m_level;
    }

    // Corre después de Skills.OnDeath; devolvemos lo que no toca perder.
    private static void Postfix(Skills __instance, float[] __state)
    {
        if (__state == null) return;
        // Protegido returns the whole loss and the other non-classic modes return half, so 10
        // levels lost gives 5 back.
        float keep = CoreConfig.Muerte.Value == CoreConfig.ModoMuerte.Protegido ? 1f : 0.5f;
        var tracked = Tracked;
        for (int i = 0; i < tracked.Length; i++)
        {
            Skills.Skill s = GetSkill(__instance, tracked[i]);
            float lost = __state[i] - s.m_level;
            // Only losses are restored. Gains are left alone.
            if (lost > 0f) s.m_level += lost * keep;
        }
    }

    private static Skills.Skill GetSkill(Skills skills, Skills.SkillType type)
        => Campos.Skill(skills, type);
}

// Rompehechizos: con el manto activo, lo mágico entra recortado un 3% por nivel (hasta un 30%).
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class RompeHechizosPatch
{
    private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
    {
        if (!__runOriginal) return;
        Player p = Player.m_localPlayer;
        if (p == null || __instance != p || hit == null || !Manto.Active) return;

        int lvl = ToukiRules.Level(p);
        if (lvl < 1) return;

        // 3% per level, capped at 30% from level 10.
        float keep = 1f - Mathf.Min(0.3f, 0.03f * lvl);
        hit.m_damage.m_fire *= keep;
        hit.m_damage.m_frost *= keep;
        hit.m_damage.m_lightning *= keep;
        hit.m_damage.m_poison *= keep;
        hit.m_damage.m_spirit *= keep;
    }
}

// T7 — Crisis: con la vida por debajo del umbral, tras el golpe se tira la crisis.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
public static class CrisisPatch
{
    private static void Postfix(Character __instance)
    {
        // Runs after the damage lands, so the health checked is the new value.
        if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
        if (__instance.GetHealthPercentage() < CoreConfig.VidaCrisis.Value)
            ToukiState.RollOnCrisis((Player)__instance);
    }
}

// Prueba de Yagluth: cuenta si muere con el manto activo y el jugador a menos de 60 m.
[HarmonyPatch(typeof(Character), "OnDeath")]
public static class PruebaYagluthPatch
{
    private static void Prefix(Character __instance)
    {
        Player p = Player.m_localPlayer;
        // A prefix match also covers the clone suffix on spawned objects.
        if (p == null || __instance == null || !__instance.gameObject.name.StartsWith("GoblinKing")) return;

        if (Manto.Active && Vector3.Distance(p.transform.position, __instance.transform.position) < 60f)
            p.m_customData["MT.Core.Toki.PruebaYagluth"] = "1";
    }
}

// Al aparecer: calienta los efectos una vez por sesión, tira talentos y pone el pasivo si ya despertó.
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class SpawnPatch
{
    private static bool _calentado;

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        // Warm-up runs once per process. Talents and the passive are applied on every spawn.
        if (!_calentado)
        {
            _calentado = true;
            __instance.StartCoroutine(Vfx.MTBundle.Calentar());
        }

        Talento.Roll(__instance);
        ToukiState.RollBirthTalent(__instance);
        SE_Talento.Apply(__instance);
        if (ToukiState.IsAwakened(__instance))
            SE_ToukiPasivo.Apply(__instance);
    }
}
