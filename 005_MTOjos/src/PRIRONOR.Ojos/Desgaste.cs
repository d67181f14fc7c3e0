using System.Collections.Generic;
using Jotunn.Managers;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Ojos;

/// <summary>
/// Los ojos se desgastan usándose. Un ojo puesto sin durabilidad deja de funcionar
/// hasta que se repara, y se avisa.
/// </summary>
public static class Desgaste
{
    /// <summary>
    /// Maps prefab name to the item's shared m_name. Only prefabs registered in Configurar have an
    /// entry. Any other name makes Item return null, and so Funciona returns false.
    /// </summary>
    private static readonly Dictionary<string, string> NombreDe = new();

    /// <summary>
    /// This runs only after items are registered, when ObjectDB can resolve the prefabs.
    /// </summary>
    public static void Init() => ItemManager.OnItemsRegistered += Configurar;

    private static void Configurar()
    {
        foreach (var prefab in new[] { "MT_OjoIdentificacion", "MT_OjoVistaLejana", "MT_OjoPrevision" })
        {
            var drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            // A missing prefab is skipped and gets no entry in NombreDe.
            if (drop == null) continue;

            var shared = drop.m_itemData.m_shared;
            shared.m_useDurability = true;
            shared.m_maxDurability = MTOjosPlugin.DurabilidadMax.Value;
            // Se puede reparar.
            shared.m_canBeReparied = true;
            // No se rompe del todo al llegar a cero: simplemente deja de hacer nada.
            shared.m_destroyBroken = false;
            // With no built-in drain, wear comes only through Gastar.
            shared.m_durabilityDrain = 0;
            // Cada nivel de calidad suma la mitad de la durabilidad máxima.
            shared.m_durabilityPerLevel = MTOjosPlugin.DurabilidadMax.Value * 0.5f;

            // The prefab's own item data starts at full durability.
            drop.m_itemData.m_durability = shared.m_maxDurability;
            NombreDe[prefab] = shared.m_name;
        }
    }

    // Se pregunta muchas veces por fotograma: la lista se busca una sola vez en cada uno.
    private static int _fotograma = -1;
    private static List<ItemDrop.ItemData> _equipados;
    private static Player _de;

    /// <summary>
    /// El ítem concreto que está puesto — o null si no está puesto, o no hay jugador.
    /// </summary>
    public static ItemDrop.ItemData Item(string ojo)
    {
        var jugador = Player.m_localPlayer;
        if (jugador == null || !NombreDe.TryGetValue(ojo, out var nombre)) return null;

        // GetEquippedItems() asigna memoria nueva cada vez. Se cachea durante el
        // fotograma: la lista no cambia entre dos llamadas seguidas.
        if (_fotograma != Time.frameCount || _de != jugador)
        {
            _equipados = ((Humanoid) jugador).GetInventory().GetEquippedItems();
            _fotograma = Time.frameCount;
            _de = jugador;
        }

        foreach (var it in _equipados)
            if (it.m_shared.m_name == nombre)
                return it;
        return null;
    }

    /// <summary>
    /// ¿El ojo funciona? Un ojo puesto y sin durabilidad no hace nada — y se avisa.
    /// </summary>
    public static bool Funciona(string ojo)
    {
        if (!Ojos.Equipado(ojo)) return false;

        var item = Item(ojo);
        if (item == null) return false;

        // An item without durability always works.
        if (!item.m_shared.m_useDurability || item.m_durability > 0) return true;

        Avisar(ojo);
        return false;
    }

    /// <summary>Gasta durabilidad; cuando llega a cero avisa.</summary>
    public static void Gastar(string ojo, float cantidad)
    {
        var item = Item(ojo);
        if (item == null || !item.m_shared.m_useDurability || cantidad <= 0) return;

        // The warning fires only on the step from above zero down to zero. Funciona warns on every
        // query of a broken eye, held back by the throttle.
        var funcionaba = item.m_durability > 0;
        item.m_durability = Mathf.Max(0f, item.m_durability - cantidad);

        if (funcionaba && item.m_durability <= 0) Avisar(ojo);
    }

    private static float _avisoHasta;
    private static void Avisar(string ojo)
    {
        // At most one message every 10 seconds, shared across all eyes.
        if (Time.time < _avisoHasta) return;
        _avisoHasta = Time.time + 10f;

        ((Character) Player.m_localPlayer)?.Message(MessageHud.MessageType.Center,
            Tr.Get("ojos_worn_out_repair_its_station",
            Tr.Localize(ObjectDB.instance?.GetItemPrefab(ojo)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? ojo)));
    }
}
