using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Registro;

namespace PRIRONOR.Comercio.Mercado
{
    /// <summary>El precio de lo que la gente vende y compra compartido por todos: es <c>ValorObjeto</c> por el
    /// indice de mercado de cada objeto, que se mueve con lo que se le vende y se le compra. Cada cambio pasa
    /// por el host (<see cref="RegistroMundo"/>).</summary>
    public static class MercadoMundo
    {
        /// <summary>
        /// Clave is the world register key and Operacion is the host operation name. They share a
        /// text but are used for different things.
        /// </summary>
        private const string Clave = "mercado";   // objeto -> indice
        private const string Operacion = "mercado";
        private const float UmbralBarato = 0.8f;
        private const float UmbralCaro = 1.4f;

        /// <summary>
        /// Volumen and Elasticidad go to MercadoRules.Mover. A category without an entry falls back
        /// to the Otro rhythm.
        /// </summary>
        private static readonly Dictionary<Categoria, Ritmo> Ritmos = new Dictionary<Categoria, Ritmo>
        {
            { Categoria.Material, new Ritmo { Volumen = 40f,  Elasticidad = 0.7f } },
            { Categoria.Municion, new Ritmo { Volumen = 30f,  Elasticidad = 0.6f } },
            { Categoria.Herramienta, new Ritmo { Volumen = 10f,  Elasticidad = 0.5f } },
            { Categoria.Trofeo,   new Ritmo { Volumen = 3f,   Elasticidad = 0.35f } },
            { Categoria.Armadura, new Ritmo { Volumen = 3f,   Elasticidad = 0.35f } },
            { Categoria.Comida,   new Ritmo { Volumen = 100f, Elasticidad = 0.5f } },
            { Categoria.Valioso,  new Ritmo { Volumen = 8f,   Elasticidad = 0.5f } },
            { Categoria.Pocion,   new Ritmo { Volumen = 10f,  Elasticidad = 0.3f } },
            { Categoria.Arma,     new Ritmo { Volumen = 3f,   Elasticidad = 0.3f } },
            { Categoria.Otro,    new Ritmo { Volumen = 20f,  Elasticidad = 0.4f } }
        };

        // Las cuentas corren con el dia de juego (media hora real); si falta el reloj no pasa nada.
        private static double Hoy => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() / 1800d : 0;

        static string _leido;
        static Dictionary<string, MercadoRules.Entrada> _mapa = new Dictionary<string, MercadoRules.Entrada>();

        public static void Registrar()
        {
            RegistroMundo.RegistrarOperacion(Operacion, Aplicar);
        }

        /// <summary>Indice efectivo hoy del objeto (1 = al parejo).</summary>
        public static float Indice(string id)
        {
            if (string.IsNullOrEmpty(id)) return 1f;

            // El registro se vuelve a leer solo cuando cambia.
            string registro = RegistroMundo.Leer(Clave);
            if (registro != _leido) { _mapa = MercadoRules.Leer(registro); _leido = registro; }
            // An item with no stored entry trades at index 1.
            return _mapa.TryGetValue(id, out MercadoRules.Entrada e) ? MercadoRules.Hoy(e, Hoy) : 1f;
        }

        public static float Valor(string id) => ValorObjeto.ValorPrefab(id) * Indice(id);

        public static float Valor(ItemDrop.ItemData item) => ValorObjeto.Valor(item) * Indice(ValorObjeto.Id(item));

        /// <summary>Valor base por el indice que quedaria si se movieran estas unidades, sin escribir nada.</summary>
        public static float ValorTrasFlujo(string id, float valorBase, int unidades)
        {
            // If the item can't be resolved to a prefab, it is priced with the Otro rhythm.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Categoria cat = drop != null ? ValorObjeto.CategoriaDe(drop.m_itemData) : Categoria.Otro;
            if (!Ritmos.TryGetValue(cat, out Ritmo r)) r = Ritmos[Categoria.Otro];
            // valorBase ya lleva el índice de hoy (Valor): se mueve solo lo que cambiaría.
            return valorBase * MercadoRules.Mover(Indice(id), unidades, r.Volumen, r.Elasticidad) / Indice(id);
        }

        /// <summary>Unidades vendidas al mercader (negativo si se compraron): se piden al host y pesan en los
        /// precios de todos.</summary>
        public static void Flujo(string id, int unidades)
        {
            if (string.IsNullOrEmpty(id) || unidades == 0) return;
            // The request is "id:units" in invariant culture, for example "Wood:-5", so Aplicar
            // can split it at the last colon whatever the local number format.
            RegistroMundo.Pedir(Clave, id + ":" + unidades.ToString(CultureInfo.InvariantCulture));
        }

        private static void Aplicar(long remitente, string datos, RegistroMundo.Escritor registro)
        {
            // Splits at the last colon, so the count is always the final field. Position 0 means
            // an empty id, and anything past 64 rejects overlong ids.
            int corte = datos.LastIndexOf(':');
            if (corte <= 0 || corte > 64) return;                                                      // sin objeto absurdo
            string id = datos.Substring(0, corte);
            // Only a non-zero count within ±999 is applied; anything else is dropped without
            // writing.
            if (!int.TryParse(datos.Substring(corte + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int unidades)
                || unidades == 0 || unidades < -999 || unidades > 999) return;                         // cantidades fuera de rango

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Only real item prefabs are accepted, and ids containing ';', '=' or '@' never reach
            // the stored map.
            if (drop == null || id.IndexOf(';') >= 0 || id.IndexOf('=') >= 0 || id.IndexOf('@') >= 0) return;

            if (!Ritmos.TryGetValue(ValorObjeto.CategoriaDe(drop.m_itemData), out Ritmo r)) r = Ritmos[Categoria.Otro];
            // Reads through the host's writer rather than the cached _mapa, so the change builds
            // on the register being written.
            Dictionary<string, MercadoRules.Entrada> mapa = MercadoRules.Leer(registro.Leer(Clave));
            double ahora = Hoy;
            mapa.TryGetValue(id, out MercadoRules.Entrada previa);
            float antes = MercadoRules.Hoy(previa, ahora);
            float despues = MercadoRules.Mover(antes, unidades, r.Volumen, r.Elasticidad);
            // The new index is stamped with today's day, and MercadoRules.Hoy ages it from that
            // stamp later.
            mapa[id] = new MercadoRules.Entrada { Indice = despues, Dia = ahora };

            // Una noticia cuando el mercado cruza un umbral.
            if (antes >= UmbralBarato && despues < UmbralBarato) Noticias.Agregar(registro, "barato", id, "");
            if (antes <= UmbralCaro && despues > UmbralCaro) Noticias.Agregar(registro, "caro", id, "");
            // News and the new map go through the same writer.
            registro.Escribir(Clave, MercadoRules.Escribir(mapa));
        }

        private struct Ritmo
        {
            public float Volumen;
            public float Elasticidad;
        }
    }
}
