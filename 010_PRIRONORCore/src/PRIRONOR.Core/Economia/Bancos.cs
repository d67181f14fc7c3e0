/*
 * Registers a bank implementation and a nearby-shop lookup as hooks that other code can replace,
 * and treats coins as an ordinary inventory item. Monedas recognises coin stacks by their drop
 * prefab or shared name, counts them, and removes a requested amount only when the inventory holds
 * enough. PilaMonedas overwrites the coin stack size and weight with configured values. Two
 * Harmony postfixes apply those values after every ItemDrop.Awake and ObjectDB.Awake, so both the
 * database template and spawned drops receive them.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Economia
{
    public static class Bancos
    {
        /// <summary>
        /// Null until Registrar runs; a later call replaces the previous bank.
        /// </summary>
        public static IBanco Banco { get; private set; }
        public static void Registrar(IBanco banco) { Banco = banco; }
    }

    /// <summary>
    /// Las monedas son un ITEM: el prefab "Coins" con su token "$item_coins".
    /// </summary>
    public static class Monedas
    {
        public const string Prefab = "Coins";
        public const string Token = "$item_coins";
        private static Sprite _icono;
        public static Sprite Icono
        {
            get
            {
                // The icon is cached after the first successful lookup; while ObjectDB is not
                // ready this returns null and tries again on the next access.
                if (_icono == null && ObjectDB.instance != null)
                    _icono = ObjectDB.instance.GetItemPrefab(Prefab)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                return _icono;
            }
        }

        public static bool Es(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab) return true;
            if (item.m_shared != null)
            {
                string n = item.m_shared.m_name;
                if (n == Token || n == Prefab || n == Token) return true;
            }
            return false;
        }

        /// <summary>
        /// Las monedas que lleva el inventario.
        /// </summary>
        public static int Contar(Inventory inv)
        {
            if (inv == null) return 0;
            int n = 0;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (Es(it)) n += it.m_stack;
            }
            // Runs only when the stack scan found nothing: it asks the inventory by token, then by
            // prefab name, and never adds the two results together.
            if (n == 0)
            {
                n = inv.CountItems(Token, -1, true);
                if (n == 0) n = inv.CountItems(Prefab, -1, true);
            }
            return n;
        }

        public static bool Tiene(Inventory inv, int cantidad) => Contar(inv) >= cantidad;

        /// <summary>
        /// Saca la cantidad del inventario; no saca nada si no llega.
        /// </summary>
        public static bool Retirar(Inventory inv, int cantidad)
        {
            if (inv == null || cantidad <= 0) return false;
            // Checking first is what keeps removal all-or-nothing: a short inventory is left
            // untouched.
            if (Contar(inv) < cantidad) return false;
            int resto = cantidad;
            var items = inv.GetAllItems();
            // Iterating from the end keeps the indices valid if RemoveItem drops an emptied stack
            // from the same list.
            for (int i = items.Count - 1; i >= 0 && resto > 0; i--)
            {
                var it = items[i];
                if (it == null || !Es(it)) continue;
                int sacar = Mathf.Min(it.m_stack, resto);
                inv.RemoveItem(it, sacar);
                resto -= sacar;
            }
            // Can be false after the check passed, for example when Contar found coins only
            // through the CountItems fallback and no stack matched Es.
            return resto == 0;
        }
    }

    /// <summary>
    /// La pila máxima y el peso de las monedas salen de la configuración.
    /// </summary>
    public static class PilaMonedas
    {
        public static void Aplicar(ItemDrop.ItemData.SharedData s)
        {
            // Only shared data named with the coin token is touched, and only once the config
            // entry exists.
            if (s == null || s.m_name != Monedas.Token || CoreConfig.PilaMonedas == null) return;
            // A configured stack of 0 becomes 1, and a negative weight becomes 0.
            s.m_maxStackSize = Mathf.Max(1, CoreConfig.PilaMonedas.Value);
            s.m_weight = Mathf.Max(0f, CoreConfig.PesoMoneda.Value);
        }

        public static void AplicarEnBase()
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Monedas.Prefab) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) Aplicar(drop.m_itemData.m_shared);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class PilaMonedasDropPatch
    {
        /// <summary>
        /// Priority.Last runs this postfix after other postfixes, so the configured values win.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemDrop __instance)
        {
            if (__instance != null && __instance.m_itemData != null)
                PilaMonedas.Aplicar(__instance.m_itemData.m_shared);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class PilaMonedasBasePatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix() => PilaMonedas.AplicarEnBase();
    }

    public static class Tiendas
    {
        private static Func<Vector3, float, ITiendaNpc> _cercana;
        public static void Registrar(Func<Vector3, float, ITiendaNpc> cercana) => _cercana = cercana;
        /// <summary>
        /// Returns null when no lookup has been registered.
        /// </summary>
        public static ITiendaNpc Cercana(Vector3 posicion, float radio) => _cercana?.Invoke(posicion, radio);
    }
}
