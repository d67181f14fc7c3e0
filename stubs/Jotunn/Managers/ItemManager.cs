// Stand-in for Jotunn's ItemManager: keeps the mods' status effects and adds them to ObjectDB.m_StatusEffects, then raises OnItemsRegistered.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        public static event Action OnItemsRegistered;

        private readonly List<CustomStatusEffect> _efectos = new List<CustomStatusEffect>();
        private bool _registrados;

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (statusEffect == null || statusEffect.StatusEffect == null)
                return false;
            foreach (var e in _efectos)
            {
                if (e.StatusEffect.name == statusEffect.StatusEffect.name)
                {
                    Logger.LogWarning("Status effect " + statusEffect + " already exists");
                    return false;
                }
            }
            _efectos.Add(statusEffect);
            if (_registrados)
                Registrar(statusEffect);
            return true;
        }

        /// <summary>Called by the host once ObjectDB exists (after ArranqueJuego.CargarPrefabs and the vanilla-prefabs event).</summary>
        public void RegistrarEnObjectDB()
        {
            _registrados = true;
            foreach (var e in _efectos)
                Registrar(e);
            Eventos.Avisar(OnItemsRegistered, nameof(OnItemsRegistered));
        }

        private static void Registrar(CustomStatusEffect efecto)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;
            if (!db.m_StatusEffects.Contains(efecto.StatusEffect))
                db.m_StatusEffects.Add(efecto.StatusEffect);
        }
    }
}
