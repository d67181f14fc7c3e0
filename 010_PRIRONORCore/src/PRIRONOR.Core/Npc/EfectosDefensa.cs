using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// El sonido y la chispa de quien bloquea o acierta el parry, en cualquiera: los efectos del propio jugador.
    /// Se leen una vez del prefab del Player y se reaprovechan; si Valheim
    /// renombra sus campos, el efecto sencillamente no suena en vez de tumbar nada, y se avisa una sola vez.
    /// </summary>
    internal static class EfectosDefensa
    {
        /// <summary>
        /// Only set once a Player Humanoid has been found. After that, the fields are never read
        /// again, even if both came out null.
        /// </summary>
        private static bool _leidas;
        private static EffectList _bloqueo;
        private static EffectList _parry;

        public static void Mostrar(bool parry, Vector3 punto, Quaternion giro)
        {
            if (!_leidas)
            {
                Leer();
            }

            // A parry with no perfect-block effect of its own uses the block effect.
            EffectList efecto = parry ? (_parry ?? _bloqueo) : _bloqueo;
            try
            {
                efecto?.Create(punto, giro);
            }
            catch (Exception error)
            {
                // Un efecto nunca debe tumbar el golpe del que depende todo el combate.
                AvisoUnaVez.Log("EfectosDefensa", error);
            }
        }

        private static void Leer()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Humanoid modelo = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (modelo == null)
            {
                return; // sin prefab todavía; se reintentará en el siguiente golpe
            }

            // Marked before the reflection, so a missing field does not trigger another lookup on
            // every hit. The warning appears at most once.
            _leidas = true;
            _bloqueo = AccessTools.Field(typeof(Humanoid), "m_blockEffect")?.GetValue(modelo) as EffectList;
            _parry = AccessTools.Field(typeof(Humanoid), "m_perfectBlockEffect")?.GetValue(modelo) as EffectList;
            if (_bloqueo == null && _parry == null)
            {
                MTCorePlugin.Log?.LogWarning("[MT] Sin efectos de bloqueo del jugador para los NPC (¿Valheim los renombró?).");
            }
        }
    }

    /// <summary>
    /// Si el golpe cae sobre un NPC, decide su estado de combate antes de que el motor llegue a tocar la vida;
    /// si devuelve <c>false</c> el original no corre. Los golpes a jugadores pasan intactos.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPriority(Priority.High)]
    internal static class CombateNpcGolpePatch
    {
        /// <summary>
        /// High priority runs this before normal-priority prefixes. If an earlier prefix already
        /// skipped the original, its decision is kept.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || __instance is Player)
            {
                return __runOriginal;
            }

            CombateNpc combate = CombateNpc.De(__instance);
            // NPCs without combat state take damage as usual. AlRecibir returning false skips the
            // engine's damage.
            return combate == null || combate.AlRecibir(hit);
        }
    }

    /// <summary>
    /// Durante la voltereta el NPC se mueve a la velocidad de la esquiva en la dirección en que salta.
    /// Sin Rigidbody queda el movimiento normal del juego.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class CombateNpcEsquivaPatch
    {
        private static void Postfix(Character __instance)
        {
            // This runs for every character on every walking update, so the empty check avoids a
            // lookup when nobody is maneuvering.
            if (CombateNpc.Maniobrando.Count == 0 || __instance is Player)
            {
                return;
            }
            if (!CombateNpc.Maniobrando.TryGetValue(__instance.gameObject, out CombateNpc combate) || !combate.Esquivando)
            {
                return;
            }

            Rigidbody cuerpo = Campos.Cuerpo(__instance);
            if (cuerpo == null)
            {
                return;
            }

            Vector3 empuje = combate.DireccionEsquiva * CombateRules.VelocidadEsquiva;
            // Only the horizontal velocity is replaced. The vertical part is kept so gravity and
            // falls still work.
            cuerpo.linearVelocity = new Vector3(empuje.x, cuerpo.linearVelocity.y, empuje.z);
        }
    }

    /// <summary>
    /// Tras la IA del motor, el NPC que está maniobrando se mueve a su manera.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class CombateNpcMoverPatch
    {
        private static void Postfix(MonsterAI __instance)
        {
            if (CombateNpc.Maniobrando.Count == 0)
            {
                return;
            }
            if (CombateNpc.Maniobrando.TryGetValue(__instance.gameObject, out CombateNpc combate))
            {
                combate.Mover();
            }
        }
    }
}
