using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Caudillo de una guarida: lleva la insignia de rango S y habla una sola vez,
    /// cuando el jugador se le acerca.
    /// </summary>
    public class CaudilloBandido : MonoBehaviour
    {
        /// <summary>
        /// The check runs at most once per second, so a player walking past is noticed within about
        /// one second.
        /// </summary>
        private const float Cada = 1f;
        private const float RadioReto = 25f;

        private Character _c;
        private float _siguiente;
        private bool _reto;

        private void Awake()
        {
            _c = GetComponent<Character>();
        }

        private void Start()
        {
            // Insignia del rango S.
            (GetComponent<InsigniaNpc>() ?? gameObject.AddComponent<InsigniaNpc>()).Icono =
                Arte.Icono("gremio_" + FuerzaRules.RangosAventurero[6]);
        }

        private void Update()
        {
            // Once _reto is set, this returns at once: the warlord speaks a single time per
            // component instance.
            if (_reto || Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;

            Player p = Player.m_localPlayer;
            if (_c == null || _c.IsDead() || p == null) return;
            // Compares squared lengths to avoid a square root: 25 m gives 625.
            if ((p.transform.position - transform.position).sqrMagnitude > RadioReto * RadioReto) return;
            // Latched before the chat call, so a missing Chat.instance still uses up the one line.
            _reto = true;

            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.4f, 30f, 5f, _c.GetHoverName(),
                Tr.Get("gremio_caudillo_say"), false);
        }
    }
}
