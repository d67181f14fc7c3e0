using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;
using PRIRONOR.Magia;

namespace PRIRONOR.Magia
{
    // Lo de Magia que se vende en la tienda de Haldor: parte al azar por mundo y día, y
    // lo que es uno al día se agota al comprarlo.
    public static class TiendaMagia
    {
        /// <summary>
        /// The custom data value is "&lt;day&gt;:&lt;item&gt;,&lt;item&gt;…". Only the current
        /// day's list counts; a value from an earlier day reads as no purchases.
        /// </summary>
        private const string Key = "MT.Magia.TiendaCompras";

        // Un puesto: objeto, clave global que lo habilita, precio, pila y probabilidad diaria.
        internal class Oferta
        {
            public string Item;
            public string Clave;
            public int Precio;
            public int Stack;
            public float Prob;
            public bool UnoAlDia;
        }

        /// <summary>
        /// An empty global key means the offer needs no boss. By default an offer sells one item
        /// and is once per day.
        /// </summary>
        private static Oferta O(string item, int precio, float prob, string clave = "",
            int stack = 1, bool unoAlDia = true)
            => new Oferta { Item = item, Precio = precio, Prob = prob, Clave = clave,
                Stack = stack, UnoAlDia = unoAlDia };

        /// <summary>
        /// The list is rebuilt on every call, so the scroll price follows the current config value.
        /// A price of 0 or less makes Hoy skip that offer.
        /// </summary>
        internal static List<Oferta> Ofertas() => new List<Oferta>
        {
            O("MT_PergaminoMagiaRara", MTMagiaPlugin.PrecioPergamino.Value, 0.6f),
            O("MT_PergaminoCuracion", 90, 0.7f, stack: 3, unoAlDia: false),
            O("MT_PergaminoDesintoxicacion", 75, 0.5f, stack: 3, unoAlDia: false),
            O("MT_PergaminoEstamina", 70, 0.6f, stack: 3, unoAlDia: false),
            O("MT_PocionVidaMenor", 60, 0.6f, stack: 3, unoAlDia: false),
            O("MT_PocionManaMenor", 60, 0.5f, stack: 3, unoAlDia: false),
            O("MT_PocionEstaminaMenor", 40, 0.6f, stack: 3, unoAlDia: false),
            O("MT_Antidoto", 50, 0.4f, stack: 3, unoAlDia: false),
            O("MT_VaritaAprendiz", 40, 1f),
            O("MT_BastonAprendiz", 150, 0.5f, "defeated_eikthyr"),
            O("MT_BastonAdepto", 300, 0.35f, "defeated_gdking"),
            O("MT_BastonMaestro", 500, 0.25f, "defeated_bonemass"),
            O("MT_BastonArchimago", 750, 0.15f, "defeated_goblinking"),
            O("MT_BastonAgua", 1000, 0.06f, "defeated_bonemass"),
            O("MT_BastonSilfide", 1000, 0.06f, "defeated_dragon"),
            O("MT_BastonRudeus", 1000, 0.06f, "defeated_goblinking"),
            O("MT_BastonTempestad", 1000, 0.06f, "defeated_queen"),
            O("MT_GrimorioRunico", 1200, 0.08f, "defeated_queen")
        };

        /// <summary>
        /// Without an environment manager, everything here behaves as day 0.
        /// </summary>
        internal static int Dia() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        internal static bool HayHoy(Oferta o)
        {
            // A probability of 1 or more is always on sale and skips the hash.
            if (o.Prob >= 1f) return true;
            // Determinista por mundo y día: cargar no baraja el surtido de hoy.
            int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            // This is 32-bit FNV-1a over "seed:day:item". The hash modulo 10000 gives a roll from
            // 0 to 0.9999. With Prob 0.06 the item shows when the roll is under 0.06, roughly 6
            // days in 100.
            uint hash = 2166136261u;
            string id = seed + ":" + Dia() + ":" + o.Item;
            for (int i = 0; i < id.Length; i++)
            {
                hash ^= id[i];
                hash *= 16777619u;
            }
            return (float)(hash % 10000u) / 10000f < o.Prob;
        }

        private static HashSet<string> CompradosHoy(Player p)
        {
            if (p == null || !p.m_customData.TryGetValue(Key, out string raw))
                return new HashSet<string>();
            // Colons are stripped from the day text when writing, so a valid value splits into
            // exactly two parts. Anything else counts as nothing bought today.
            string[] parts = raw.Split(':');
            return parts.Length == 2 && parts[0] == PRIRONOR.Core.Mundo.Dia(Dia()).Replace(":", "")
                ? new HashSet<string>(parts[1].Split(',').Where(x => x.Length > 0))
                : new HashSet<string>();
        }

        internal static void MarcarComprado(Player p, string item)
        {
            HashSet<string> hoy = CompradosHoy(p);
            hoy.Add(item);
            // Rewrites the whole value with today's day, which drops any earlier day's list.
            p.m_customData[Key] = PRIRONOR.Core.Mundo.Dia(Dia()).Replace(":", "") + ":"
                + string.Join(",", hoy);
        }

        /// <summary>
        /// Items outside the list and the stacked consumables never count as once per day.
        /// </summary>
        internal static bool EsUnoAlDia(string item) => Ofertas().Any(o => o.Item == item && o.UnoAlDia);

        // La lista vigente de Magia: lo que toca hoy y no se ha vendido ya.
        internal static IEnumerable<Trader.TradeItem> Hoy(Player p, Trader.TradeItem plantilla)
        {
            HashSet<string> vendidos = CompradosHoy(p);
            foreach (Oferta o in Ofertas())
            {
                if (o.Precio <= 0 || !HayHoy(o) || (o.UnoAlDia && vendidos.Contains(o.Item))) continue;
                ItemDrop drop = ObjectDB.instance?.GetItemPrefab(o.Item)?.GetComponent<ItemDrop>();
                if (drop == null) continue;   // un prefab que falte no desmonta la tienda
                Trader.TradeItem t = new Trader.TradeItem();
                // Se copia la forma de un puesto ya a la venta, para conservar los datos
                // extra que le pongan otros mods.
                if (plantilla != null)
                    foreach (FieldInfo f in typeof(Trader.TradeItem).GetFields())
                        f.SetValue(t, f.GetValue(plantilla));
                // These fields are set after the template copy, so they override whatever the
                // template carried.
                t.m_prefab = drop;
                t.m_stack = o.Stack;
                t.m_price = o.Precio;
                t.m_requiredGlobalKey = o.Clave;
                // Nombre y descripción vacíos: que mande el prefab, como en la tienda nativa.
                t.m_name = "";
                t.m_tooltip = "";
                t.m_icon = null;
                t.m_buyKey = "";
                t.m_incrementKey = "";
                t.m_levelUpEffect = false;
                // Ensures a non-null list whether or not the template supplied one.
                if (t.m_buyPlayerEffects == null) t.m_buyPlayerEffects = new EffectList();
                yield return t;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    public static class TiendaMagiaPatch
    {
        /// <summary>
        /// A higher priority runs this before normal-priority postfixes, so those already see the
        /// Magia stock.
        /// </summary>
        [HarmonyLib.HarmonyPriority(Priority.HigherThanNormal)]
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            // Solo la de Haldor (prefab «Haldor», «Haldor (Clone)»…).
            if (__result == null || __instance == null || !__instance.name.StartsWith("Haldor")) return;
            // Si la tienda ya lleva lo nuestro (otra pasada o un mod que enumera de
            // esta fuente), no se duplica.
            if (__result.Any(t => t.m_prefab != null && TiendaMagia.Ofertas().Any(o => o.Item == t.m_prefab.name))) return;
            // Plantilla: un puesto ya a la venta, para copiar su forma exacta. Los
            // elementos de Magia no llevan efectos; se apagan también en la copia por si
            // el puesto elegido traía alguno.
            Trader.TradeItem plantilla = __result.FirstOrDefault(t => t.m_prefab != null);
            // A new list is assigned rather than adding to the original. The global-key filter is
            // applied here, not in Hoy. ZoneSystem is only consulted for offers that carry a key.
            __result = new List<Trader.TradeItem>(
                __result.Concat(TiendaMagia.Hoy(Player.m_localPlayer, plantilla).Where(t =>
                    string.IsNullOrEmpty(t.m_requiredGlobalKey)
                    || ZoneSystem.instance.GetGlobalKey(t.m_requiredGlobalKey))));
        }
    }

    // Lo que es uno al día queda marcado como comprado hoy.
    [HarmonyLib.HarmonyPatch(typeof(Trader), "OnBought")]
    public static class TiendaMagiaCompraPatch
    {
        private static void Postfix(Trader.TradeItem item)
        {
            Player p = Player.m_localPlayer;
            // Only the local player's purchases are recorded; stacked consumables stay unlimited.
            if (p != null && item?.m_prefab != null && TiendaMagia.EsUnoAlDia(item.m_prefab.name))
                TiendaMagia.MarcarComprado(p, item.m_prefab.name);
        }
    }
}
