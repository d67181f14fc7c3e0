// Jotunn raises its events handler by handler: one failing mod does not stop the others.
using System;
namespace Jotunn.Managers
{
    internal static class Eventos
    {
        public static void Avisar(Action evento, string nombre)
        {
            if (evento == null)
                return;
            foreach (Action manejador in evento.GetInvocationList())
            {
                try { manejador(); }
                catch (Exception e)
                {
                    Logger.LogWarning("Exception thrown at event " + nombre + " in " + manejador.Method.DeclaringType + "." + manejador.Method.Name + ":\n" + e);
                }
            }
        }
    }
}
