using HarmonyLib;

namespace PRIRONOR.Core
{
    /// <summary>Aplica parches Harmony por clase, para que uno que falle al aplicar no se lleve
    ///    consigo al resto. El que falla deja su error nombrado en el log.</summary>
    public static class Parches
    {
        /// <summary>Devuelve cuántos parches han fallado (0 = todos aplicados).</summary>
        public static int Aplicar(string guid, System.Reflection.Assembly asm, BepInEx.Logging.ManualLogSource log)
        {
            var harmony = new Harmony(guid);
            int fallidos = 0;
            foreach (var tipo in AccessTools.GetTypesFromAssembly(asm))
            {
                // One processor per class, so an exception aborts only that class's patches.
                try { harmony.CreateClassProcessor(tipo).Patch(); }
                catch (System.Exception e)
                {
                    fallidos++;
                    // When the exception wraps another, the wrapped one's message is logged.
                    log.LogError($"Parche {tipo.FullName} no aplicado (el resto sí): {(e.InnerException ?? e).Message}");
                }
            }
            return fallidos;
        }
    }
}
