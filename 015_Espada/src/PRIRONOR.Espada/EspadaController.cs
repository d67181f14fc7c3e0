/*
 * Per-frame driver for the local player's sword systems. On Awake it installs two delegates in the
 * core module: a combined sword rank and the check for all three styles plus magic. Each frame it
 * ticks fatigue, technique and passive state, detects the start of a dodge and tracks whether the
 * player is standing still while blocking. Every two seconds it reapplies the style status effect,
 * cleans up combat state and promotes any style whose earned rank has gone up, announcing the
 * change and logging it in the diary.
 */
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    public class EspadaController : MonoBehaviour
    {
        private bool _wasDodging;
        private Vector3 _lastPos;
        private float _rankTimer;

        private void Awake()
        {
            // The sword rank used by other modules is the highest of the three style ranks.
            Especialidades.RangoEspada = (Player p) => Mathf.Max(Estilos.Rank(p, Estilo.Espada),
                Mathf.Max(Estilos.Rank(p, Estilo.Agua), Estilos.Rank(p, Estilo.Norte)));
            // All three styles must be at rank 3 or more, and the higher of the attack and support
            // magic levels must reach 50. A magic delegate that is not set counts as 0.
            Core.Topes.DiosDragonCheck = (Player p) =>
                Estilos.Rank(p, Estilo.Espada) >= 3 && Estilos.Rank(p, Estilo.Agua) >= 3 &&
                Estilos.Rank(p, Estilo.Norte) >= 3 &&
                Mathf.Max(Especialidades.AttackMagicLevel?.Invoke(p) ?? 0f,
                    Especialidades.SupportMagicLevel?.Invoke(p) ?? 0f) >= 50f;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Called before the null check, so it runs every frame even when there is no local
            // player.
            Maestria.Reset(player);
            if (player == null || player.IsDead())
            {
                // Cleared so that a dodge already in progress when the player comes back is still
                // caught as a new start.
                _wasDodging = false;
                return;
            }
            EntrenamientoEspada.Fatigue(player);
            SE_Tecnicas.Revisar(player);
            PasivasEspada.Tick(player);

            bool dodging = player.InDodge();
            // A dodge is caught only on the frame it begins, by comparing with the previous
            // frame's state.
            if (dodging && !_wasDodging)
            {
                CombatState.LastDodgeStart = Time.time;
                PasivasNuevas.AlEsquivar(player);
                if (Maestria.Armed(player))
                {
                    EstiloVfx.Burst(player, Estilo.Norte,
                        player.transform.position + Vector3.up * 0.3f);
                }
            }
            _wasDodging = dodging;

            // The still timer restarts when the player is not blocking or has moved at least 0.02
            // units since the last frame, because the squared distance is compared with 0.0004.
            if (!player.IsBlocking() ||
                (player.transform.position - _lastPos).sqrMagnitude >= 0.0004f)
            {
                CombatState.StillSince = Time.time;
            }
            _lastPos = player.transform.position;

            // The timer only advances while a live player exists, so the two-second work pauses
            // while the player is dead.
            _rankTimer += Time.deltaTime;
            if (_rankTimer < 2f)
            {
                return;
            }
            _rankTimer = 0f;
            SE_Estilos.Apply(player);
            CombatState.Cleanup();
            foreach (Estilo s in Estilos.All)
            {
                // UpdateRank returns true only when the stored rank was raised, so each promotion
                // is announced once.
                if (Estilos.UpdateRank(player, s))
                {
                    int rank = Estilos.StoredRank(player, s);
                    player.Message(MessageHud.MessageType.Center,
                        Tr.Get("espada_are_now_style", Estilos.RankNames[rank], Estilos.Name(s)));
                    DiarioEspada.RangoSubido(player, s, rank);
                    if (s == Estilo.Agua && rank >= Estilos.Rey)
                    {
                        player.Message(MessageHud.MessageType.TopLeft,
                            Tr.Get("espada_can_learn_secret_art_type"));
                    }
                }
            }
        }
    }
}
