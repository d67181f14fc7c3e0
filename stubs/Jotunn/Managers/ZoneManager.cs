// Stand-in for Jotunn's ZoneManager: raises OnVanillaLocationsAvailable once the world (ZoneSystem) is loaded.
using System;
namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private static ZoneManager _instance;
        public static ZoneManager Instance => _instance ?? (_instance = new ZoneManager());

        public static event Action OnVanillaLocationsAvailable;

        /// <summary>Called by the host right after the world loads (ArranqueJuego.CargarMundo).</summary>
        public void AvisarLocalizacionesVanilla()
        {
            Eventos.Avisar(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
        }
    }
}
