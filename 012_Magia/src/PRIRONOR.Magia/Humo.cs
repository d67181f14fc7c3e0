/*
 * Keeps a list of timed smoke spheres and uses it to hide the local player from enemy AI. Add
 * records a zone, and Inside tests a point while pruning expired zones. Blocks checks both ends of
 * the sight line: the target and the observer. Harmony postfixes on BaseAI's instance and static
 * CanSeeTarget and CanHearTarget methods turn a true result into false when Blocks says so. They
 * never turn false into true.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Areas of smoke: while someone is inside one (or the target is), the enemies don't see them or hear them.</summary>
    public static class Humo
    {
        /// <summary>
        /// Hasta is an absolute expiry time in Time.time seconds.
        /// </summary>
        private class Zona { public Vector3 Centro; public float Radio; public float Hasta; }
        private static readonly List<Zona> Zonas = new List<Zona>();

        public static void Add(Vector3 center, float radius, float duration)
        {
            Zonas.Add(new Zona { Centro = center, Radio = radius, Hasta = Time.time + duration });
        }

        public static bool Inside(Vector3 pos)
        {
            // Walks backwards so that RemoveAt on an expired zone does not shift entries still to
            // be visited. Expired zones are removed only here, when some point is tested.
            for (int i = Zonas.Count - 1; i >= 0; i--)
            {
                var z = Zonas[i];
                if (Time.time > z.Hasta) { Zonas.RemoveAt(i); continue; }
                // Compares squared distances. A point exactly on the edge counts as inside.
                if ((pos - z.Centro).sqrMagnitude <= z.Radio * z.Radio) return true;
            }
            return false;
        }

        public static bool Blocks(Vector3 observer, Character target)
        {
            // Only the local player is hidden; other targets are unaffected. It is enough for
            // either the player or the observing enemy to stand in smoke. The count check skips
            // work when the list is empty, though expired zones still count until Inside prunes
            // them.
            return target != null && target == Player.m_localPlayer && Zonas.Count > 0 &&
                   (Inside(target.transform.position) || Inside(observer));
        }
    }

    /// <summary>For enemy AI ("is my target visible to my character").</summary>
    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", typeof(Character))]
    public static class HumoVistaPatch
    {
        private static void Postfix(BaseAI __instance, Character target, ref bool __result)
        {
            // Only a positive sight result is touched, so a target that was already unseen stays
            // unseen.
            if (__result && Humo.Blocks(__instance.transform.position, target)) __result = false;
        }
    }

    /// <summary>For enemy hearing: a target in smoke isn't heard either.</summary>
    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", typeof(Character))]
    public static class HumoOidoPatch
    {
        private static void Postfix(BaseAI __instance, Character target, ref bool __result)
        {
            if (__result && Humo.Blocks(__instance.transform.position, target)) __result = false;
        }
    }

    /// <summary>Static overloads (observer transform first, target last): same smoke check.</summary>
    [HarmonyPatch]
    public static class HumoEstaticoPatch
    {
        /// <summary>
        /// Selects each static CanSeeTarget or CanHearTarget declared on BaseAI that returns bool,
        /// takes more than two parameters and has a Transform first. The instance overloads are
        /// patched separately above.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(BaseAI)))
            {
                if (!m.IsStatic) continue;
                if (m.Name != "CanSeeTarget" && m.Name != "CanHearTarget") continue;
                if (m.ReturnType != typeof(bool)) continue;
                var ps = m.GetParameters();
                if (ps.Length <= 2 || ps[0].ParameterType != typeof(Transform)) continue;
                yield return m;
            }
        }

        private static void Postfix(Transform __0, object[] __args, ref bool __result)
        {
            if (!__result) return;
            // The target is taken from the last argument. If that argument is not a Character the
            // cast gives null, and Blocks then returns false.
            var target = __args[__args.Length - 1] as Character;
            if (Humo.Blocks(__0.position, target)) __result = false;
        }
    }
}
