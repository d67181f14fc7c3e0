/*
 * Keeps ZNetScene's private instance map free of views that were destroyed or have lost their ZDO.
 * A prefix on ZNetView.OnDestroy removes the dying view's own entry. A finalizer on RemoveObjects,
 * when that method throws, strips null ZDOs from both lists and purges dead map entries. Returning
 * null from the finalizer swallows the exception. A Shutdown postfix resets the state. All three
 * patches share one service instance held by ContextoRedCicloVida, and warnings are deduplicated
 * by prefab and instance name.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Retira de ZNetScene las vistas destruidas o sin ZDO para que RemoveObjects
    /// no falle por ellas.
    /// </summary>
    public sealed class IntegridadZNetScene
    {
        /// <summary>
        /// Once 15 distinct signatures have been logged, no more warnings appear until Reiniciar
        /// clears the set.
        /// </summary>
        private const int MaxAvisosUnicos = 15;

        public void AlDestruirVista(ZNetView view)
        {
            ZNetScene scene = ZNetScene.instance;
            // The object casts test for a true null reference and skip Unity's destroyed-object
            // equality, so a view that is mid-destruction still gets through.
            if ((object)scene == null || (object)view == null)
                return;

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return;

            Dictionary<ZDO, ZNetView> instances = InstanciasRef(scene);
            ZNetView registrada;
            // The entry is removed only when the map still points at this same view, so a
            // different view registered for the same ZDO is left alone.
            if (instances != null && instances.TryGetValue(zdo, out registrada) && (object)registrada == (object)view)
            {
                instances.Remove(zdo);
                AvisarUnaVez(scene, view.gameObject.name, zdo.GetPrefab(), "Destruido con Object.Destroy (posible pieza de armadura/VFX con ZNetView)");
            }
        }

        public System.Exception RecuperarDeCrashRemoveObjects(
            System.Exception exception,
            ZNetScene scene,
            List<ZDO> currentNearObjects,
            List<ZDO> currentDistantObjects)
        {
            // With no exception there is nothing to recover, and returning null keeps the call's
            // normal outcome.
            if (exception == null || (object)scene == null)
                return null;

            // Any failure during the cleanup is dropped here, and the method still returns null
            // below.
            try
            {
                SanearListaZdo(currentNearObjects);
                SanearListaZdo(currentDistantObjects);

                Dictionary<ZDO, ZNetView> instances = InstanciasRef(scene);
                if (instances != null && instances.Count > 0)
                {
                    // Keys are collected first and removed after the loop, because a Dictionary
                    // cannot be modified while it is being enumerated.
                    _bufferPurga.Clear();
                    foreach (KeyValuePair<ZDO, ZNetView> kvp in instances)
                    {
                        ZDO zdo = kvp.Key;
                        ZNetView view = kvp.Value;
                        // The implicit bool of a Unity object is false for a destroyed object as
                        // well as for null, so both cases are purged.
                        if (!view || view.GetZDO() == null)
                        {
                            _bufferPurga.Add(zdo);
                            string instanceName = (bool)view ? view.gameObject.name : "<DestroyedGameObject>";
                            int prefabHash = zdo != null ? zdo.GetPrefab() : 0;
                            AvisarUnaVez(scene, instanceName, prefabHash, "Vista corrupta en RemoveObjects (ZDO nulo o huérfano)");
                            // A view that is still alive but has no ZDO has its whole GameObject
                            // destroyed, in addition to leaving the map.
                            if ((bool)view)
                                Object.Destroy(view.gameObject);
                        }
                    }
                    for (int i = 0; i < _bufferPurga.Count; i++)
                        instances.Remove(_bufferPurga[i]);
                    _bufferPurga.Clear();
                }
            }
            catch
            {
            }

            // Returning null tells Harmony to discard the exception, so RemoveObjects' caller
            // carries on as if the call had succeeded.
            return null;
        }

        public void Reiniciar()
        {
            _bufferPurga.Clear();
            _avisadas.Clear();
        }

        private void AvisarUnaVez(ZNetScene scene, string instanceName, int prefabHash, string razon)
        {
            if (_avisadas.Count >= MaxAvisosUnicos)
                return;

            string prefabName = "Desconocido";
            string firma;
            if (prefabHash != 0 && scene != null)
            {
                GameObject prefab = scene.GetPrefab(prefabHash);
                if (prefab != null)
                    prefabName = prefab.name;
            }
            // The signature combines prefab and instance name, so the same kind of object is
            // reported only once.
            firma = prefabName + ":" + instanceName;
            if (!_avisadas.Add(firma))
                return;

            MTCorePlugin.Log?.LogWarning(
                "[MT Auditoría] Objeto corrupto neutralizado -> Prefab: '" + prefabName +
                "' | Instancia: '" + instanceName + "' | Causa: " + razon);
        }

        private static void SanearListaZdo(List<ZDO> lista)
        {
            if (lista == null)
                return;
            // Nulls are removed by swapping in the last element, which costs constant time but
            // does not keep the order. Walking backwards means the swapped-in element has already
            // been checked. Example: [A, null, B] becomes [A, B].
            for (int i = lista.Count - 1; i >= 0; i--)
            {
                if (lista[i] == null)
                {
                    int last = lista.Count - 1;
                    lista[i] = lista[last];
                    lista.RemoveAt(last);
                }
            }
        }

        /// <summary>
        /// The buffer is reused on every recovery so the purge does not allocate.
        /// </summary>
        private readonly List<ZDO> _bufferPurga = new List<ZDO>(32);
        private readonly HashSet<string> _avisadas = new HashSet<string>();

        /// <summary>
        /// Reads the scene's private m_instances directly, so removals change the scene's own
        /// dictionary.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> InstanciasRef =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

    }

    public static class ContextoRedCicloVida
    {
        /// <summary>
        /// This is the single instance shared by all the patches and by InstanciasHuerfanas.
        /// </summary>
        public static IntegridadZNetScene ServicioIntegridad { get; } = new IntegridadZNetScene();
    }

    public static class InstanciasHuerfanas
    {
        public static void Limpiar()
        {
            ContextoRedCicloVida.ServicioIntegridad.Reiniciar();
        }
    }

    [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
    internal static class ParcheZNetViewOnDestroy
    {
        private static void Prefix(ZNetView __instance)
        {
            ContextoRedCicloVida.ServicioIntegridad.AlDestruirVista(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    internal static class ParcheZNetSceneRemoveObjects
    {
        [HarmonyFinalizer]
        private static System.Exception Finalizer(
            System.Exception __exception,
            ZNetScene __instance,
            List<ZDO> currentNearObjects,
            List<ZDO> currentDistantObjects)
        {
            // The returned value replaces the original exception, which here is always null.
            return ContextoRedCicloVida.ServicioIntegridad.RecuperarDeCrashRemoveObjects(
                __exception,
                __instance,
                currentNearObjects,
                currentDistantObjects);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
    internal static class ParcheZNetSceneShutdown
    {
        private static void Postfix()
        {
            ContextoRedCicloVida.ServicioIntegridad.Reiniciar();
        }
    }
}
