using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Dialogos
{
    /// <summary>
    /// The RPC is registered and the director's state reset on ZNet.Awake.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class DialogosRpcPatch
    {
        // ZNet.Awake = el mundo está levantado: los RPCs se registran por nombre.
        static void Postfix() { DirectorDialogos.RegistrarRpc(); }
    }

    /// <summary>
    /// Al morir un personaje, el director se entera. Prefix: el personaje sigue vivo.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class DialogosBajaPatch
    {
        static void Prefix(Character __instance)
        {
            if (__instance == null || !MTDialogosPlugin.Activo.Value)
            {
                return;
            }

            DirectorDialogos.AlMorir(__instance);
        }
    }

    /// <summary>
    /// Lo que un compañero recuerda de su líder, guardado en su ZDO.
    /// </summary>
    public sealed class MemoriaCompanero
    {
        static readonly int HLider = "mt_dlg_lider".GetStableHashCode();
        static readonly int HDesde = "mt_dlg_desde".GetStableHashCode();
        static readonly int HJefes = "mt_dlg_jefes".GetStableHashCode();
        static readonly int HSalvo = "mt_dlg_salvo".GetStableHashCode();
        static readonly int HCasi = "mt_dlg_casi".GetStableHashCode();
        static readonly int HCombates = "mt_dlg_combates".GetStableHashCode();

        /// <summary>La confianza ya dicha.</summary>
        static readonly int HConfianza = "mt_dlg_conf".GetStableHashCode();

        readonly ZDO _zdo;

        MemoriaCompanero(ZDO zdo) { _zdo = zdo; }

        /// <summary>La memoria del NPC con líder <paramref name="lider"/>; si el líder cambió
        /// y este equipo es el dueño, la memoria empieza de cero.</summary>
        public static MemoriaCompanero De(ZNetView nview, long lider)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || lider == 0)
            {
                return null;
            }

            // Líder distinto: memoria nueva.
            if (zdo.GetLong(HLider, 0) != lider && nview.IsOwner())
            {
                zdo.Set(HLider, lider);
                zdo.Set(HDesde, Cronica.Dia());
                zdo.Set(HJefes, "");
                zdo.Set(HSalvo, 0);
                zdo.Set(HCasi, 0);
                zdo.Set(HCombates, 0);
                zdo.Set(HConfianza, 0);
            }

            return zdo.GetLong(HLider, 0) == lider ? new MemoriaCompanero(zdo) : null;
        }

        /// <summary>Días llevados con el líder.</summary>
        public int Dias { get { return Math.Max(0, Cronica.Dia() - _zdo.GetInt(HDesde, Cronica.Dia())); } }
        public int Salvo { get { return _zdo.GetInt(HSalvo, 0); } }
        public int Casi { get { return _zdo.GetInt(HCasi, 0); } }
        public int Combates { get { return _zdo.GetInt(HCombates, 0); } }

        /// <summary>El último nivel de confianza ya dicho.</summary>
        public int ConfianzaDicha { get { return _zdo.GetInt(HConfianza, 0); } }

        /// <summary>La puntuación presente (DialogosRules.Confianza).</summary>
        public int Confianza { get { return DialogosRules.Confianza(Dias, Combates, Jefes().Count, Salvo); } }

        /// <summary>Los jefes caídos con él (separados por comas en el ZDO).</summary>
        public List<string> Jefes()
        {
            List<string> lista = new List<string>();
            string texto = _zdo.GetString(HJefes, "");
            if (string.IsNullOrEmpty(texto))
            {
                return lista;
            }

            // Empty names and duplicates in the stored list are dropped.
            foreach (string nombre in texto.Split(','))
            {
                if (nombre.Length > 0 && !lista.Contains(nombre))
                {
                    lista.Add(nombre);
                }
            }

            return lista;
        }

        public void SumarSalvo() { _zdo.Set(HSalvo, Salvo + 1); }
        public void SumarCasi() { _zdo.Set(HCasi, Casi + 1); }
        public void SumarCombate() { _zdo.Set(HCombates, Combates + 1); }

        /// <summary>Guarda el nivel de confianza ya dicho.</summary>
        public void Confio(int nivel) { _zdo.Set(HConfianza, nivel); }

        /// <summary>Un jefe más, sin repetirse; los nombres con coma no se guardan.</summary>
        public void Jefe(string nombre)
        {
            // A comma would split the name in two on the next read, since comma is the separator.
            if (string.IsNullOrEmpty(nombre) || nombre.IndexOf(',') >= 0)
            {
                return;
            }

            List<string> jefes = Jefes();
            if (jefes.Contains(nombre))
            {
                return;
            }

            jefes.Add(nombre);
            _zdo.Set(HJefes, string.Join(",", jefes.ToArray()));
        }
    }
}
