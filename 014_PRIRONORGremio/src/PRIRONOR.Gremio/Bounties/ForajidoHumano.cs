/*
 * Marks a wanted outlaw character. It shouts a translated line once, when the local player first
 * comes within 18 units, and shows a hover card with name, title and reward. On death it spawns
 * the Coins prefab at the body if the reward is positive.
 */
using Jotunn.Managers;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Gremio.Bounties
{
    public class ForajidoHumano : MonoBehaviour, Hoverable
    {
        public string BountyId;
        public string NombreKey;
        public string TituloKey;
        public int RecompensaOro;

        private Character _character;
        private bool _dialogoIniciado;

        /// <summary>
        /// Hooks the death event of the Character on the same object, and OnDestroy unhooks it;
        /// with no Character, neither happens.
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null)
            {
                _character.m_onDeath += OnMuerte;
            }
        }

        private void OnDestroy()
        {
            if (_character != null)
            {
                _character.m_onDeath -= OnMuerte;
            }
        }

        private void Update()
        {
            // _dialogoIniciado lets the shout happen once per component, and a dead outlaw never
            // shouts.
            if (_dialogoIniciado || _character == null || _character.IsDead())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player != null && Vector3.Distance(transform.position, player.transform.position) < 18f)
            {
                _dialogoIniciado = true;
                
                string nombre = Tr.Get(NombreKey);
                // The translated template receives the name as its first argument; the bubble
                // appears 2.2 units above the object.
                string grito = string.Format(Tr.Get("gremio_bounty_shout"), nombre);
                
                Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.2f, 30f, 4f, "", grito, false);
            }
        }

        private void OnMuerte()
        {
            if (RecompensaOro > 0)
            {
                // Spawns the Coins prefab from the prefab manager half a unit above the body, and
                // does nothing if the prefab is not found.
                GameObject coins = PrefabManager.Instance.GetPrefab("Coins");
                if (coins != null)
                {
                    Instantiate(coins, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                }
            }
        }

        public string GetHoverText()
        {
            string nombre = Tr.Get(NombreKey);
            string titulo = Tr.Get(TituloKey);
            // Only the name and title are translated; the banner and reward label are fixed text
            // around RecompensaOro.
            return "<color=#FF4444>☠ [FORAJIDO BUSCADO] ☠</color>" +
                   "\n<b>" + nombre + "</b>" +
                   "\n<i>" + titulo + "</i>" +
                   "\n<color=#FFD700>Recompensa: " + RecompensaOro + " Oro</color>";
        }

        public string GetHoverName()
        {
            return Tr.Get(NombreKey);
        }

        public float GetHoverOffset()
        {
            return 1.8f;
        }
    }
}
