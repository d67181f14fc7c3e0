/*
 * Holds one NPC's emotional state together with an expiry time. RegistrarBajaAliada puts a
 * combatant within 20 m of a fallen ally into vengeance against the killer for 25 s, and any
 * non-combatant into terror for 15 s. NotificarFinCombate turns vengeance into mourning and terror
 * into relief. Update runs every half second: it returns an expired state to Normal and lets a
 * bandit in Normal state panic when its health is low. The archetype and its profile are worked
 * out once, in Awake.
 */
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Estado emocional de un NPC ante la muerte de aliados y el combate: venganza, luto, pánico y alivio.
    public class MemoriaEmocionalNpc : MonoBehaviour
    {
        public EstadoEmocional Estado = EstadoEmocional.Normal;
        /// <summary>
        /// Absolute Time.time at which the current state ends. It is only read when Estado is not
        /// Normal.
        /// </summary>
        public float ExpiracionEstado;

        // Coordenadas donde cayó su aliado o compañero.
        public Vector3 PosicionCaido;
        
        // La criatura o persona que perpetró la baja, objetivo de la venganza.
        public Character AsesinoObjetivo;

        public TipoArquetipo Arquetipo = TipoArquetipo.Aventurero;

        public PerfilArquetipo Perfil;

        private Character _character;
        private float _siguienteChequeo;

        private void Awake()
        {
            _character = GetComponent<Character>();
            // Detectar receives whatever GetComponent returned, even if there is no Character on
            // this object.
            Arquetipo = PerfilArquetipoNpc.Detectar(_character);
            Perfil = PerfilArquetipoNpc.Obtener(Arquetipo);
        }

        // Reacciona a la muerte de un aliado.
        public void RegistrarBajaAliada(Character caido, Character asesino)
        {
            if (caido == null || _character == null || _character.IsDead())
            {
                return;
            }

            var distancia = Vector3.Distance(transform.position, caido.transform.position);
            PosicionCaido = caido.transform.position;

            // A combatant more than 20 m away fits neither branch, so its state stays as it was.
            // Only PosicionCaido is updated. Example: a distance of 30 m leaves the state
            // unchanged.
            if (Perfil.EsCombatiente && MemoriaEmocionalRules.DebeBuscarVenganza(true, distancia))
            {
                Estado = EstadoEmocional.EnfurecidoPorVenganza;
                ExpiracionEstado = Time.time + 25f;
                AsesinoObjetivo = asesino;
            }
            else if (!Perfil.EsCombatiente)
            {
                Estado = EstadoEmocional.Aterrorizado;
                ExpiracionEstado = Time.time + 15f;
            }
        }

        public void NotificarFinCombate()
        {
            // Any other state, including Normal, is left as it is.
            if (Estado == EstadoEmocional.EnfurecidoPorVenganza)
            {
                Estado = EstadoEmocional.DeLuto;
                ExpiracionEstado = Time.time + 15f;
            }
            else if (Estado == EstadoEmocional.Aterrorizado)
            {
                Estado = EstadoEmocional.Aliviado;
                ExpiracionEstado = Time.time + 20f;
            }
        }

        private void Update()
        {
            if (Time.time < _siguienteChequeo)
            {
                return;
            }
            _siguienteChequeo = Time.time + 0.5f;

            // 1. Transiciones automáticas de expiración de los arrebatos anímicos
            if (Estado != EstadoEmocional.Normal && Time.time >= ExpiracionEstado)
            {
                // Clearing the state also drops the vengeance target. This runs before the bandit
                // check, so a bandit whose state has just expired can panic in the same pass.
                Estado = EstadoEmocional.Normal;
                AsesinoObjetivo = null;
            }

            // 2. Los bandidos prefieren huir aterrados que morir a golpes
            if (Estado == EstadoEmocional.Normal && Arquetipo == TipoArquetipo.Bandido && _character != null)
            {
                var vida = _character.GetHealth();
                var vidaMax = _character.GetMaxHealth();
                
                // With 0 allies, DebeEntrarEnPanico decides on health alone. Example: 20 of 100
                // health with Perfil.UmbralPanico 0.25 gives 0.2 ≤ 0.25, so the bandit panics.
                var aliadosCercanos = 0;

                if (MemoriaEmocionalRules.DebeEntrarEnPanico(vida, vidaMax, Perfil.UmbralPanico, aliadosCercanos))
                {
                    Estado = EstadoEmocional.Aterrorizado;
                    ExpiracionEstado = Time.time + 15f;
                }
            }
        }
    }
}
