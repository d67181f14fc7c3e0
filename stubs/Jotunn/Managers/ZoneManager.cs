// Stand-in for Jotunn's ZoneManager: raises OnVanillaLocationsAvailable once the world (ZoneSystem) is loaded.
using System;
namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private static ZoneManager _instance;
        public static ZoneManager Instance => _instance ?? (_instance = new ZoneManager());

        public static event Action OnVanillaLocationsAvailable;

        private readonly System.Collections.Generic.List<Jotunn.Entities.CustomLocation> _lugares = new System.Collections.Generic.List<Jotunn.Entities.CustomLocation>();
        private UnityEngine.GameObject _contenedor;

        /// <summary>An inactive holder for a location's contents, as Jotunn gives.</summary>
        public UnityEngine.GameObject CreateLocationContainer(string name)
        {
            if (_contenedor == null) { _contenedor = new UnityEngine.GameObject("Locations"); _contenedor.SetActive(false); }
            var c = new UnityEngine.GameObject(name);
            c.transform.SetParent(_contenedor.transform, false);
            return c;
        }

        public bool AddCustomLocation(Jotunn.Entities.CustomLocation customLocation)
        {
            if (customLocation == null || customLocation.Prefab == null) return false;
            if (_lugares.Exists(l => l.Name == customLocation.Name)) return false;
            _lugares.Add(customLocation);
            return true;
        }

        /// <summary>Called by the host right after the world loads (ArranqueJuego.CargarMundo).</summary>
        public void AvisarLocalizacionesVanilla()
        {
            Eventos.Avisar(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
        }
    }
}
