using System.Collections.Generic;
using PRIRONOR.Core.Npc;
using UnityEngine;
using I18n = PRIRONOR.Core.I18n;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// Mueve al jugador a otro punto del mundo y se lleva con él a los compañeros que le siguen,
    /// colocándolos en corro alrededor del destino.
    /// </summary>
    public static class ViajeGrupo
    {
        private const float RadioCorro = 2.5f;

        /// <summary>
        /// Mueve al jugador y a quien le siga a otro sitio del mundo. Con el jugador local el salto pasa
        /// por VacioTeleport; con cualquier otro se hace en el acto.
        /// </summary>
        public static bool Viajar(Player player, Vector3 destino, Quaternion rotacion)
        {
            if (player == null)
            {
                return false;
            }

            // For the local player the jump is handed to VacioTeleport as a callback, so returning
            // true does not mean the move has already happened.
            if (player == Player.m_localPlayer)
            {
                VacioTeleport.Viajar(() => Saltar(player, destino, rotacion));
                return true;
            }

            Saltar(player, destino, rotacion);
            return true;
        }

        private static readonly List<Character> _companeros = new List<Character>();

        private static void Saltar(Player player, Vector3 destino, Quaternion rotacion)
        {
            if (player == null)
            {
                return;
            }

            // The list is shared and static, and it is cleared on every jump.
            _companeros.Clear();
            Companeros.Siguiendo(player, _companeros);

            // The player moves first, and the companions are placed around the same destination
            // afterwards.
            player.TeleportTo(destino, rotacion, true);

            // Companions are spaced evenly at RadioCorro. Example: 4 companions sit 90° apart at
            // 2.5 m. Max(1, …) avoids dividing by zero. A skipped companion still keeps its slot.
            float angulo = 360f / Mathf.Max(1, _companeros.Count);
            for (int i = 0; i < _companeros.Count; i++)
            {
                Character npc = _companeros[i];
                if (npc == null || !npc.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 sitio = Quaternion.Euler(0f, angulo * i, 0f) * Vector3.forward * RadioCorro;
                Mover(npc, destino + sitio, rotacion);
            }

            Chat.instance?.AddString("<color=#00FFFF>" + I18n.Tr.Get("tele_circulo_teleport_party") + "</color>");
        }

        private static void Mover(Character character, Vector3 pos, Quaternion rot)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            // Ownership of the network object is claimed before its ZDO position and rotation are
            // written below.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }

            // LlegadaNpc needs the old position, so it is saved before the transform moves.
            Vector3 antes = character.transform.position;
            character.transform.position = pos;
            LlegadaNpc.Acudir(character, antes, pos);
            character.transform.rotation = rot;
            // Transform, rigidbody and ZDO all receive the same position, so physics and the
            // network copy agree with the transform.
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = pos;
            }

            if (view != null && view.IsValid())
            {
                view.GetZDO()?.SetPosition(pos);
                view.GetZDO()?.SetRotation(rot);
            }
        }
    }
}
