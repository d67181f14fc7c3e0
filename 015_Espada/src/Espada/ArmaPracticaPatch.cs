using HarmonyLib;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Practicar las artes: cada golpe propio con un arma de familia a un enemigo sube su práctica;
    /// al que se tambalea vale más. No cuenta durante las técnicas.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class ArmaPracticaPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || hit == null || OutgoingStylePatch.EnTecnica || !ArtesArma.EsFamilia(hit.m_skill)) return;
            if (hit.GetAttacker() != p || !Maestria.Hostile(p, __instance) || hit.GetTotalDamage() <= 0f) return;
            ArtesArma.Practicar(p, hit.m_skill, __instance.IsStaggering() ? 5 : 4);
        }
    }

    /// <summary>
    /// Bajas: matar a un enemigo con un arma de familia suma 12 a su rango, 40 si es boss;
    /// con arco suma 8 o 27 al rango del arco (ArtesArco). Sólo si lo mataste tú, y cada baja se paga una vez.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BajaArmaPatch
    {
        private static readonly AccessTools.FieldRef<Character, HitData> UltimoGolpe =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, object> Pagadas =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, object>();

        private static void Prefix(Character __instance)
        {
            Player p = Player.m_localPlayer;
            HitData hit = UltimoGolpe(__instance);
            if (p == null || hit == null || hit.GetAttacker() != p || __instance.IsPlayer() || __instance.IsTamed()
                || !BaseAI.IsEnemy(p, __instance) || Pagadas.TryGetValue(__instance, out _)) return;
            bool boss = __instance.IsBoss();
            if (ArtesArma.EsFamilia(hit.m_skill)) ArtesArma.Sumar(p, hit.m_skill, boss ? 40 : 12);
            else if (hit.m_skill == Skills.SkillType.Bows) ArtesArco.Sumar(p, boss ? 27 : 8);
            else return;
            Pagadas.Add(__instance, Pagadas);
        }
    }
}
