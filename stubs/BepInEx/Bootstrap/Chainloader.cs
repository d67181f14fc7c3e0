// Stand-in for BepInEx's Chainloader: loads the plugin assemblies of a folder, orders the [BepInPlugin] classes by [BepInDependency]
// and adds each to one GameObject (so its Awake runs), filling PluginInfos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Loads every plugin found in the .dll files of <paramref name="carpeta"/>.</summary>
        public static void Iniciar(string carpeta)
        {
            if (ManagerObject != null)
                return;

            var encontrados = new List<(PluginInfo info, Type tipo)>();
            // Only the .dll files at the top level of the folder are read, while BepInEx's plugin
            // scan also searches its subfolders.
            foreach (string ruta in Directory.GetFiles(carpeta, "*.dll").OrderBy(x => x, StringComparer.Ordinal))
            {
                Assembly asm = Cargar(ruta);
                if (asm == null || !UsaBepInEx(asm))
                    continue;
                foreach (Type tipo in Tipos(asm))
                {
                    if (!tipo.IsClass || tipo.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(tipo))
                        continue;
                    var metadata = tipo.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null)
                        continue;
                    if (string.IsNullOrEmpty(metadata.GUID) || metadata.Version == null)
                    {
                        Log.LogWarning("Skipping type [" + tipo.FullName + "] because its metadata is invalid.");
                        continue;
                    }
                    encontrados.Add((new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = tipo.GetCustomAttributes<BepInDependency>().ToList(),
                        Location = asm.Location,
                    }, tipo));
                }
            }

            // One plugin per GUID: the first found wins.
            var porGuid = new Dictionary<string, (PluginInfo info, Type tipo)>();
            foreach (var p in encontrados)
            {
                // Here the first plugin found in path order keeps the GUID, whereas BepInEx keeps
                // the highest version of a GUID and skips the rest.
                if (porGuid.ContainsKey(p.info.Metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + p.info + "] because a plugin with the same GUID (" + p.info.Metadata.GUID + ") is already loaded.");
                    continue;
                }
                porGuid.Add(p.info.Metadata.GUID, p);
            }

            Log.LogInfo(porGuid.Count + " plugin" + (porGuid.Count == 1 ? "" : "s") + " to load");

            ManagerObject = new GameObject("BepInEx_Manager");

            foreach (string guid in Ordenar(porGuid))
            {
                var (info, tipo) = porGuid[guid];

                // Only whether each hard dependency got loaded is checked. BepInEx also rejects a
                // dependency older than its MinimumVersion and honours BepInIncompatibility and
                // BepInProcess, which this stub ignores.
                var faltan = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID)
                    .ToList();
                if (faltan.Count > 0)
                {
                    Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", faltan));
                    continue;
                }

                try
                {
                    Log.LogInfo("Loading [" + info + "]");
                    PluginInfos[guid] = info;
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(tipo);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError("Error loading [" + info + "] : " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }

            Log.LogInfo("Chainloader startup complete");
        }

        // Dependencies first; otherwise in the order the GUIDs sort (as BepInEx does).
        private static List<string> Ordenar(Dictionary<string, (PluginInfo info, Type tipo)> porGuid)
        {
            var orden = new List<string>();
            var visitados = new HashSet<string>();
            var enCurso = new HashSet<string>();

            void Visitar(string guid)
            {
                if (visitados.Contains(guid) || !porGuid.ContainsKey(guid))
                    return;
                if (!enCurso.Add(guid))
                {
                    Log.LogError("Skipping [" + porGuid[guid].info + "] because it has cyclic dependencies.");
                    return;
                }
                foreach (var d in porGuid[guid].info.Dependencies.OrderBy(x => x.DependencyGUID, StringComparer.Ordinal))
                    Visitar(d.DependencyGUID);
                enCurso.Remove(guid);
                visitados.Add(guid);
                orden.Add(guid);
            }

            foreach (string guid in porGuid.Keys.OrderBy(x => x, StringComparer.Ordinal))
                Visitar(guid);
            return orden;
        }

        private static Assembly Cargar(string ruta)
        {
            AssemblyName nombre;
            try { nombre = AssemblyName.GetAssemblyName(ruta); }
            catch (Exception) { return null; }   // not a .NET assembly

            Assembly yaCargado = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, nombre.Name, StringComparison.OrdinalIgnoreCase));
            if (yaCargado != null)
                return yaCargado;
            try { return Assembly.LoadFrom(ruta); }
            catch (Exception e)
            {
                Log.LogWarning("Could not load assembly " + Path.GetFileName(ruta) + ": " + e.Message);
                return null;
            }
        }

        private static bool UsaBepInEx(Assembly asm)
        {
            string propio = typeof(BaseUnityPlugin).Assembly.GetName().Name;
            if (asm.GetName().Name == propio)
                return false;
            return asm.GetReferencedAssemblies().Any(r => r.Name == propio);
        }

        private static IEnumerable<Type> Tipos(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
