// Stand-in for BepInEx's BaseUnityPlugin (small working replacement): Info, Config and Logger of the plugin.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");

            PluginInfo info;
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                Info = info;
            }
            else
            {
                Info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = GetType().GetCustomAttributes<BepInDependency>(),
                    Location = GetType().Assembly.Location,
                    Instance = this,
                };
            }

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
