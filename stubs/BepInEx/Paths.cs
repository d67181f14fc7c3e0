// Stand-in for BepInEx's Paths: the BepInEx folder is $MT_BEPINEX if set, else <program folder>/BepInEx.
using System;
using System.IO;
namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath
        {
            get
            {
                string raiz = Environment.GetEnvironmentVariable("MT_BEPINEX");
                if (string.IsNullOrEmpty(raiz)) raiz = Path.Combine(AppContext.BaseDirectory, "BepInEx");
                return Path.GetFullPath(raiz);
            }
        }

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
