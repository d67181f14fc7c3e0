using System;
using System.Collections.Generic;

namespace PRIRONOR.Core.Interfaz
{
    /// <summary>
    /// El HUD común de MT: cada mod registra un proveedor que llena su parte del estado;
    /// el mod de HUD (si está) lo pide en cada refresco y lo pinta. Mientras él pinta
    /// (<see cref="Activo"/>), los demás no dibujan sus propias piezas.
    /// </summary>
    public static class Hud
    {
        private static readonly List<ProveedorHud> Lista = new List<ProveedorHud>();

        /// <summary>El mod de HUD está puesto y pinta él.</summary>
        public static bool Activo { get; set; }

        /// <summary>Sube cuando cambia algo que el HUD debe repintar ya (grupo, casillas…).</summary>
        public static int Cambios;

        /// <summary>Registra (o sustituye, por Id) un proveedor, en orden de prioridad.</summary>
        public static void Registrar(ProveedorHud proveedor)
        {
            if (proveedor == null || string.IsNullOrEmpty(proveedor.Id) || proveedor.Llenar == null) return;
            Lista.RemoveAll(x => x.Id == proveedor.Id);
            int i = 0;
            while (i < Lista.Count && Lista[i].Prioridad <= proveedor.Prioridad) i++;
            Lista.Insert(i, proveedor);
            Cambios++;
        }

        /// <summary>Vacía el estado y lo llena con todos los proveedores, de menor a mayor prioridad.</summary>
        public static void Llenar(Player p, EstadoHud estado)
        {
            if (estado == null) return;
            estado.Limpiar();
            if (p == null) return;
            for (int i = 0; i < Lista.Count; i++)
            {
                ProveedorHud proveedor = Lista[i];
                try { proveedor.Llenar(p, estado); }
                catch (Exception e) { AvisoUnaVez.Log("Hud:" + proveedor.Id, e); }
            }
        }
    }
}
