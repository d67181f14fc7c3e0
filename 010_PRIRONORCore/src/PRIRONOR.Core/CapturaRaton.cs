/*
 * Decides whether some open window has captured the mouse: Activa is true when MediadorFocoUI
 * reports an open window, or when any registered callback returns true. Registrar ignores null and
 * already-registered delegates, and a callback that throws is logged through AvisoUnaVez and
 * treated as closed.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.UI;

namespace PRIRONOR.Core
{
    public static class CapturaRaton
    {
        private static readonly List<Func<bool>> Abiertas = new List<Func<bool>>();

        public static void Registrar(Func<bool> abierta)
        {
            if (abierta != null && !Abiertas.Contains(abierta))
                Abiertas.Add(abierta);
        }

        public static bool Activa
        {
            get
            {
                if (MediadorFocoUI.HayVentanaAbierta)
                    return true;
                for (int i = 0; i < Abiertas.Count; i++)
                {
                    try
                    {
                        if (Abiertas[i]())
                            return true;
                    }
                    catch (Exception ex)
                    {
                        AvisoUnaVez.Log("CapturaRaton", ex);
                    }
                }
                return false;
            }
        }
    }
}
