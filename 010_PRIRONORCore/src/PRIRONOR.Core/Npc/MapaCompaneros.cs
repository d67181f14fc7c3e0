/*
 * Keeps one minimap pin for each companion of the local player, refreshed every 0.25 s. Each pass
 * gets the current list from Companeros.Mios and removes pins whose character is gone or no longer
 * listed. It then adds pins for new companions and moves the existing ones. If the minimap or the
 * local player is missing, or the component is destroyed, all pins are removed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // El pin de cada compañero en el mapa: se refresca despacio y se quita cuando el compañero deja de ser del jugador.
    public class MapaCompaneros : MonoBehaviour
    {
        private const float Intervalo = 0.25f;

        private readonly List<Character> _mios = new List<Character>();
        /// <summary>
        /// Maps each companion to its pin. A pin must be removed both from the minimap and from
        /// this dictionary, or it would be left on the map or looked up again later.
        /// </summary>
        private readonly Dictionary<Character, Minimap.PinData> _marcas = new Dictionary<Character, Minimap.PinData>();
        /// <summary>
        /// Stale keys are collected first because a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Character> _quitar = new List<Character>();

        private float _siguiente;

        private void Update()
        {
            if (Time.time < _siguiente)
            {
                return;
            }

            _siguiente = Time.time + Intervalo;
            var mapa = Minimap.instance;
            var yo = Player.m_localPlayer;
            if (mapa == null || yo == null)
            {
                Limpiar();
                return;
            }

            PRIRONOR.Core.Npc.Companeros.Mios(yo, _mios);

            _quitar.Clear();
            foreach (var par in _marcas)
            {
                // A destroyed Unity character compares equal to null, so this also catches
                // companions that no longer exist.
                if (par.Key == null || !_mios.Contains(par.Key))
                {
                    _quitar.Add(par.Key);
                }
            }

            for (var i = 0; i < _quitar.Count; i++)
            {
                mapa.RemovePin(_marcas[_quitar[i]]);
                _marcas.Remove(_quitar[i]);
            }

            for (var i = 0; i < _mios.Count; i++)
            {
                var c = _mios[i];
                var nombre = c.GetHoverName();
                // A missing entry and a stored null pin are both handled by creating a fresh pin.
                if (!_marcas.TryGetValue(c, out var pin) || pin == null)
                {
                    pin = mapa.AddPin(c.transform.position, Minimap.PinType.Icon3, nombre, false, false);
                    // The insignia sprite replaces the default icon only when the pin is created.
                    // Existing pins only get a new position and name.
                    var insignia = InsigniaNpc.De(c);
                    if (insignia != null)
                    {
                        pin.m_icon = insignia;
                    }

                    _marcas[c] = pin;
                }
                else
                {
                    pin.m_pos = c.transform.position;
                    if (pin.m_name != nombre)
                    {
                        pin.m_name = nombre;
                    }
                }
            }
        }

        private void Limpiar()
        {
            if (_marcas.Count == 0)
            {
                return;
            }

            if (Minimap.instance != null)
            {
                foreach (var pin in _marcas.Values)
                {
                    if (pin != null)
                    {
                        Minimap.instance.RemovePin(pin);
                    }
                }
            }

            _marcas.Clear();
        }

        private void OnDestroy()
        {
            Limpiar();
        }
    }
}
