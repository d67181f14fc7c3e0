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

        private readonly List<CustomItem> _items = new List<CustomItem>();

        /// <summary>A mod item: into ZNetScene at once, and into ObjectDB now if it exists, else when the host registers.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
                return false;
            foreach (var i in _items)
            {
                if (i.ItemPrefab.name == customItem.ItemPrefab.name)
                {
                    Logger.LogWarning("Custom item " + customItem + " already exists");
                    return false;
                }
            }
            _items.Add(customItem);
            customItem.ItemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, true));
            if (ObjectDB.instance != null)
                RegistrarItem(customItem);
            return true;
        }

        private static void RegistrarItem(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db.m_items.Contains(item.ItemPrefab))
                db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
        }

        /// <summary>Called by the host once ObjectDB exists (after ArranqueJuego.CargarPrefabs and the vanilla-prefabs event).</summary>
        public void RegistrarEnObjectDB()
        {
            _registrados = true;
            foreach (var e in _efectos)
                Registrar(e);
            foreach (var i in _items)
                RegistrarItem(i);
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
