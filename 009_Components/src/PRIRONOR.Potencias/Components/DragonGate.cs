using System;
using System.Collections.Generic;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// Puerta del Dragón de Hierro: durante su duración absorbe los ataques a distancia y
    /// devuelve una onda de choque empujando a los enemigos cercanos.
    /// </summary>
    public class DragonGate : MonoBehaviour
    {
        /// <summary>
        /// The wave pushes every enemy within 8 m of the gate's owner.
        /// </summary>
        private const float RadioOnda = 8f;
        /// <summary>
        /// However many ranged hits arrive, at most one wave goes out every 0.75 s.
        /// </summary>
        private const float EsperaOnda = 0.75f;
        /// <summary>
        /// Shared by every gate. Only the first 64 overlapping colliders are seen, which is enough
        /// for a crowd but caps very large groups.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[64];
        /// <summary>
        /// A character with several colliders shows up several times in the overlap. This set makes
        /// sure each one is pushed only once per wave.
        /// </summary>
        private static readonly HashSet<Character> Empujados = new HashSet<Character>();

        private float _hasta;
        private float _siguienteOnda;
        private Character _character;

        /// <summary>¿Está la puerta activa en este instante?</summary>
        public bool IsActive => Time.time < _hasta;

        private void Awake()
        {
            _character = GetComponent<Character>();
        }

        /// <summary>Activa la puerta durante <paramref name="duracion"/> segundos.</summary>
        public void Activate(float duracion)
        {
            // Calling this again replaces the end time rather than adding to it.
            _hasta = Time.time + duracion;
            // Si el jugador está cerca, lo leerá.
            Player local = Player.m_localPlayer;
            // The message shows only to a local player within 25 m (625 in squared metres).
            if (local != null && (local.transform.position - transform.position).sqrMagnitude < 25f * 25f)
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    PRIRONOR.Core.I18n.Tr.Get("potencias_dragon_gate"));
        }

        /// <summary>
        /// Absorbe un impacto a distancia mientras la puerta está activa y responde con una onda
        /// de choque. Devuelve true si la puerta absorbe el daño.</summary>
        /// <param name="hit">El impacto entrante.</param>
        public bool Absorber(HitData hit)
        {
            // Only ranged hits are absorbed, and only while the gate is open. Melee always goes
            // through.
            if (!IsActive || hit == null || !hit.m_ranged) return false;
            if (Time.time >= _siguienteOnda)
            {
                _siguienteOnda = Time.time + EsperaOnda;
                EmitirOnda();
            }
            // The hit is absorbed even while the wave is on cooldown. Only the counter-wave is
            // rate-limited.
            return true;
        }

        /// <summary>
        /// Dispara una onda de choque: empuja y aturde a los enemigos en
        /// <see cref="RadioOnda"/> m. Limitada a una por <see cref="EsperaOnda"/> s (anti-spam).
        /// </summary>
        private void EmitirOnda()
        {
            Vector3 centro = transform.position;
            // La onda se ve: la del retablo, o la módica si no hay técnicas.
            if (!PoderesNpc.Area(GetComponent<Character>(), centro + Vector3.up, 4f, FormaAreaNpc.Onda))
                OrstedVfx.Onda(centro + Vector3.up, 4f, true);
            int n = Physics.OverlapSphereNonAlloc(centro, RadioOnda, Buffer);
            // Cleared before the loop so no one is skipped because of an earlier wave, and cleared
            // again after so the static set keeps no dead references.
            Empujados.Clear();
            for (int i = 0; i < n; i++)
            {
                Character c = Buffer[i].GetComponentInParent<Character>();
                // The owner, the dead and non-enemies are ignored, so allies inside the 8 m are
                // never pushed.
                if (c == null || c == _character || c.IsDead() || !BaseAI.IsEnemy(_character, c)) continue;
                if (!Empujados.Add(c)) continue;
                // A character standing exactly on the centre gets a zero direction, which means no
                // sideways push.
                Vector3 dir = (c.transform.position - centro).normalized;
                var knockback = new HitData
                {
                    m_point = c.transform.position,
                    m_dir = dir,
                    m_pushForce = 150f,
                    m_staggerMultiplier = 10f,
                };
                knockback.SetAttacker(_character);
                // The HitData carries no damage, so only the push force of 150 and stagger ×10
                // take effect.
                c.Damage(knockback); // daño a 0: solo empuje y aturdimiento
            }
            Empujados.Clear();
        }
    }

    /// <summary>Intercepta los impactos recibidos para la puerta del Dragón de Hierro.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class DragonGateAbsorberPatch
    {
        /// <summary>Prefijo: deja que <see cref="DragonGate"/> se coma el impacto.</summary>
        /// <returns>false si la puerta absorbió el impacto (se omite el daño original).</returns>
        private static bool Prefix(Character __instance, HitData hit)
        {
            // The brain is told about every hit before the gate decides. It sees absorbed hits
            // too.
            PotenciaBrain cerebro = __instance != null ? __instance.GetComponent<PotenciaBrain>() : null;
            if (cerebro != null) cerebro.AlRecibirDano(hit);

            var gate = __instance != null ? __instance.GetComponent<DragonGate>() : null;
            // Returning false from a Harmony prefix skips RPC_Damage, so an absorbed hit deals
            // nothing. With no gate the damage runs as normal.
            return gate == null || !gate.Absorber(hit);
        }
    }
}
