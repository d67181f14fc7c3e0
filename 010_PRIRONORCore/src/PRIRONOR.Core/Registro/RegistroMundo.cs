using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Registro
{
    // Lugar compartido ENTRE JUGADORES de un mismo mundo.
    //
    // El problema que arregla: un ZDO solo lo escribe su dueño; un cliente que
    // escribe a mano un ZDO del mundo lo PISA el servidor al siguiente ciclo.
    //
    // Diseño: un ZDO dedicado, con el SERVIDOR como dueño (el del mundo, el que
    // persiste). Cualquiera lee sus campos desde su copia local. Las
    // contribuciones de los clientes son peticiones por RPC que el servidor
    // aplica sobre SU copia y propaga como Set ordinarios. En un jugador solo el
    // servidor es él: la petición va y vuelve al mismo.
    public static class RegistroMundo
    {
        // Bajo el terreno, donde nadie lo ve.
        private static readonly Vector3 Sitio = new Vector3(0f, -900f, 0f);
        public const string Prefab = "MT_RegistroMundo";

        // Cualquier cliente puede mandar el RPC que el servidor ejecuta — el
        // servidor valida SIEMPRE. Solo operaciones registradas por nombre y
        // ninguna operación libre.
        public delegate void Operacion(long remitente, string datos, Escritor registro);
        private static readonly Dictionary<string, Operacion> Operaciones = new Dictionary<string, Operacion>();
        private static readonly List<ZDO> Encontrados = new List<ZDO>();
        public static void RegistrarOperacion(string nombre, Operacion op)
        {
            if (!string.IsNullOrEmpty(nombre) && op != null) Operaciones[nombre] = op;
        }

        // Escritor restringido: la operación toca SOLO claves prefijadas del
        // registro, no cualquier campo del ZDO.
        public sealed class Escritor
        {
            private readonly ZDO _z;
            internal Escritor(ZDO z) { _z = z; }
            public string Leer(string clave) { return _z.GetString("mt_r_" + clave, ""); }
            public void Escribir(string clave, string valor)
            {
                if (valor != null && valor.Length > MaxTexto)
                {
                    Debug.LogWarning("[MT] Registro: " + clave + " demasiado grande, no se guarda.");
                    return;
                }
                _z.Set("mt_r_" + clave, valor ?? "");
            }
        }
        private const string Rpc = "MT_RegistroMundo_Pedir";
        private const int MaxTexto = 60000;

        private static ZDO _zdo;
        private static float _buscarEn;

        // True cuando el ZDO ya existe y se puede leer.
        public static bool Listo { get { return Zdo() != null; } }

        // Lectura directa y barata.
        // Vacío si no hay ZDO todavía — el llamador conserva su copia local.
        public static string Leer(string clave)
        {
            ZDO z = Zdo();
            return z != null ? z.GetString("mt_r_" + clave, "") : "";
        }

        // Pide cambiar el registro; el que lo ejecuta es el servidor. Uso:
        // RegistroMundo.Pedir("tesoro", "12000").
        public static void Pedir(string operacion, string datos)
        {
            if (ZRoutedRpc.instance == null)
            {
                // Sin red cargada: ejecutar en el sitio.
                Ejecutar(0L, operacion, datos);
                return;
            }
            // ZRoutedRpc se direcciona al PEER, no al UID de partida: el
            // cliente apunta al peer del servidor y el servidor, a su sesión.
            bool esServer = ZNet.instance == null || ZNet.instance.IsServer();
            long destino = esServer
                ? ZDOMan.GetSessionID()
                : (ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0L);
            if (destino == 0L) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(destino, Rpc,
                operacion ?? "", datos ?? "");
        }

        // --- lado del servidor ---
        private static void Ejecutar(long remitente, string operacion, string datos)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            ZDO z = Zdo();
            Operacion op;
            // Operación libre prohibida: cualquier cliente llama a este RPC,
            // así que solo corre lo registrado por nombre.
            if (z == null || operacion == null || !Operaciones.TryGetValue(operacion, out op)) return;
            if (datos != null && datos.Length > 4000) return; // petición absurda
            try { op(remitente, datos ?? "", new Escritor(z)); }
            catch (Exception ex) { AvisoUnaVez.Log("registro." + operacion, ex); }
        }

        private static ZDO Zdo()
        {
            if (_zdo != null && _zdo.IsValid()) return _zdo;
            _zdo = null;
            if (ZDOMan.instance == null) return null;
            if (Time.unscaledTime < _buscarEn) return null;
            _buscarEn = Time.unscaledTime + 3f; // no buscar en cada frame si falta
            // Busca entre los ZDO cargados el que lleva este prefab.
            int hash = Prefab.GetStableHashCode();
            foreach (ZDO z in Campos.ZdosPorId(ZDOMan.instance).Values)
                if (z != null && z.GetPrefab() == hash) { _zdo = z; break; }
            // Solo el servidor lo crea (un cliente que escribe un ZDO suyo
            // propio no llegaría a los demás).
            if (_zdo == null && ZNet.instance != null && ZNet.instance.IsServer())
                _zdo = Crear(hash);
            return _zdo;
        }

        private static ZDO Crear(int hash)
        {
            ZDO z = ZDOMan.instance.CreateNewZDO(Sitio, hash);
            z.Persistent = true;
            z.Distant = true;
            z.SetPrefab(hash);
            z.SetOwner(ZDOMan.GetSessionID());
            // Queda persistido en el mundo.
            return z;
        }

        public static void Iniciar()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegistrarPrefab;
        }

        // Prefab vacío, persistente y distante, para que el ZDO tenga a qué
        // corresponder.
        private static void RegistrarPrefab()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegistrarPrefab;
            GameObject p = PrefabManager.Instance.CreateEmptyPrefab(Prefab);
            var nv = p.GetComponent<ZNetView>();
            if (nv != null) { nv.m_persistent = true; nv.m_distant = true; }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(p, false));
        }

        // Con cada ZNet nuevo: olvidar el ZDO del mundo anterior y registrar el
        // RPC de contribución (el servidor valida la operación y el dato).
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegistrarRpc
        {
            private static void Postfix()
            {
                // Mundo nuevo = ZDO nuevo: olvidar el del mundo anterior.
                _zdo = null;
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.Register<string, string>(Rpc,
                        delegate(long remitente, string operacion, string datos)
                        { Ejecutar(remitente, operacion, datos); });
            }
        }
    }
}
