using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Pantalla limpia mientras hay un menú del MT abierto: los menús llaman a
    ///    <see cref="Empezar"/> al abrirse y a <see cref="Terminar"/> al cerrarse, y el HUD de
    ///    Valheim se oculta y se restaura desde aquí.</summary>
    public static class PantallaLimpia
    {
        static bool _activa;
        static bool _antes;

        /// <summary>Si estamos en pantalla limpia por los menús del MT.</summary>
        public static bool Activa => _activa;

        /// <summary>Oculta el HUD de Valheim recordando cómo estaba.
        ///    Idempotente: si ya estaba activa, no hace nada.</summary>
        public static void Empezar()
        {
            // Without a HUD nothing is recorded and Activa stays false, so the matching Terminar
            // does nothing.
            if (_activa || Hud.instance == null) return;
            _antes = Hud.instance.m_userHidden;
            Hud.instance.m_userHidden = true;
            _activa = true;
        }

        /// <summary>Restaura el HUD tal como estaba al llamar a Empezar: si el jugador ya lo había
        ///    ocultado él antes, sigue oculto. Idempotente.</summary>
        public static void Terminar()
        {
            if (!_activa) return;
            // The flag is cleared even when the HUD is gone, so the next Empezar records the HUD
            // state afresh.
            _activa = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = _antes;
        }
    }
}
