// Stand-in for Jotunn's ItemManager: keeps the mods' status effects and adds them to ObjectDB.m_StatusEffects, then raises OnItemsRegistered.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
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
        private readonly List<CustomItemConversion> _conversiones = new List<CustomItemConversion>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null)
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
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, true));
            if (_registrados)
                RegistrarItem(customItem);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion conversion)
        {
            if (conversion == null)
                return false;
            _conversiones.Add(conversion);
            if (_registrados)
                RegistrarConversion(conversion);
            return true;
        }

        // Into ObjectDB's items, and its recipe with the ingredients and stations found by name.
        private static void RegistrarItem(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;
            if (!db.m_items.Contains(item.ItemPrefab))
                db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
            if (item.Recipe == null || item.Recipe.Recipe == null || db.m_recipes.Contains(item.Recipe.Recipe))
                return;
            Recipe receta = item.Recipe.Recipe;
            var reqs = new List<Piece.Requirement>();
            foreach (var r in item.Config.Requirements)
            {
                GameObject res = r == null ? null : PrefabManager.Instance.GetPrefab(r.Item);
                ItemDrop drop = res != null ? res.GetComponent<ItemDrop>() : null;
                if (drop == null)
                    continue;
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            receta.m_resources = reqs.ToArray();
            receta.m_craftingStation = Estacion(item.Config.CraftingStation);
            receta.m_repairStation = Estacion(item.Config.RepairStation);
            db.m_recipes.Add(receta);
        }

        private static CraftingStation Estacion(string nombre)
        {
            if (string.IsNullOrEmpty(nombre))
                return null;
            GameObject go = PrefabManager.Instance.GetPrefab(nombre);
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }

        /// <summary>Called by the host once ObjectDB exists (after ArranqueJuego.CargarPrefabs and the vanilla-prefabs event).</summary>
        public void RegistrarEnObjectDB()
        {
            _registrados = true;
            foreach (var e in _efectos)
                Registrar(e);
            foreach (var i in _items)
                RegistrarItem(i);
            foreach (var c in _conversiones)
                RegistrarConversion(c);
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

        // Onto the vanilla fermenter: its conversion from the one item to the other (both found by name).
        private static void RegistrarConversion(CustomItemConversion conversion)
        {
            var cfg = conversion.Config;
            // This stub only ever looks up the vanilla "fermenter" prefab. In Jotunn, conversion
            // configs carry a Station name.
            GameObject estacion = PrefabManager.Instance.GetPrefab("fermenter");
            Fermenter fermentador = estacion != null ? estacion.GetComponent<Fermenter>() : null;
            ItemDrop de = PrefabManager.Instance.GetPrefab(cfg.FromItem)?.GetComponent<ItemDrop>();
            ItemDrop a = PrefabManager.Instance.GetPrefab(cfg.ToItem)?.GetComponent<ItemDrop>();
            if (fermentador == null || de == null || a == null)
                return;
            fermentador.m_conversion.Add(new Fermenter.ItemConversion { m_from = de, m_to = a });
        }
    }
}
