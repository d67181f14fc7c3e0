using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Red de seguridad del bloqueo de ataques. Mira en cada fotograma y devuelve el
    /// control al jugador en dos casos:
    ///
    /// 1.- La animación de ataque se congela (velocidad casi 0 durante más de dos segundos):
    ///     se le restaura la velocidad normal.
    /// 2.- La animación de ataque sigue corriendo pero no hay un ataque real detrás
    ///     durante más de un segundo: se libera el ataque.
    /// </summary>
    public class DesatascarAtaque : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<Character, Animator> Anim =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>
        /// Seconds the attack animation has stayed almost still. It goes back to 0 whenever the
        /// animation moves again or the attack ends, so only an unbroken stretch counts.
        /// </summary>
        private float _congelado;
        /// <summary>
        /// Seconds the attack animation has run with no real attack behind it. It resets the same
        /// way, so brief gaps never add up.
        /// </summary>
        private float _fantasma;

        private void Update()
        {
            Player jugador = Player.m_localPlayer;
            Animator anim = jugador != null ? Anim(jugador) : null;

            // Caso 2: animación viva sin ataque real, se mire a la velocidad que vaya.
            if (anim != null && !jugador.IsDead() && jugador.InAttack())
            {
                // A real attack or an Ocupado state resets the timer. A release needs more than
                // one full second with neither.
                if (AtaqueSeguro.AtaqueReal(jugador, Campos.AtaqueActual(jugador)) || AtaqueSeguro.Ocupado(jugador))
                    _fantasma = 0f;
                else
                {
                    _fantasma += Time.deltaTime;
                    if (_fantasma > 1f)
                    {
                        // Reset before releasing, so the next release also needs another full
                        // second.
                        _fantasma = 0f;
                        AtaqueSeguro.Liberar(jugador, "animación de ataque sin ataque real más de 1 s");
                    }
                }
            }
            else
                _fantasma = 0f;

            // The freeze check runs every frame after the ghost check. Any speed above 0.05 counts
            // as moving.
            if (anim == null || !jugador.InAttack() || anim.speed > 0.05f)
            {
                _congelado = 0f;
                return;
            }

            _congelado += Time.deltaTime;
            if (_congelado < 2f)
                return;

            // Reset before restoring, so a new freeze waits another full two seconds.
            _congelado = 0f;
            anim.speed = 1f;
            MTCorePlugin.Log.LogWarning(
                "[Ataque bloqueado] animación de ataque congelada más de 2 s: velocidad restaurada.");
        }
    }
}
