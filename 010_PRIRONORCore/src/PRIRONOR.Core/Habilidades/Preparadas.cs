using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Core.Habilidades
{
    /// <summary>
    /// Cola de hechizos preparados: solo local, solo en memoria. Se consume por ataque compatible.
    /// El máximo se lee de CoreConfig.MaxPreparadas.
    /// </summary>
    public static class Preparadas
    {
        /// <summary>
        /// The queue belongs to one player; Revisar empties it when the player changes, including
        /// to null.
        /// </summary>
        private static Player _dueno;
        private static readonly List<Habilidad> Cola = new List<Habilidad>();
        private static readonly List<Disparo> Disparos = new List<Disparo>();
        private static readonly List<bool> Valen = new List<bool>();
        /// <summary>
        /// Fixed at MaxMaximo entries; any position beyond that reads as Ninguna.
        /// </summary>
        private static readonly PreparadasRules.Etiqueta[] Etiquetas = new PreparadasRules.Etiqueta[PreparadasRules.MaxMaximo];
        /// <summary>
        /// Starts well below zero so the very first attack is not caught by the 0.25 s window.
        /// </summary>
        private static float _ultima = -9f;

        public static int Max => PreparadasRules.Max(CoreConfig.MaxPreparadas?.Value ?? PreparadasRules.MaxPorDefecto);
        public static bool EstocadaSegunda => CoreConfig.EstocadaSegunda?.Value ?? true;

        public static IList<Habilidad> Lista(Player p)
        {
            Revisar(p);
            // This is the live list, so callers see every later change.
            return Cola;
        }

        public static bool Contiene(Player p, Habilidad h)
        {
            Revisar(p);
            return h != null && Cola.Contains(h);
        }

        internal static bool Anadir(Player p, Habilidad h)
        {
            Revisar(p);
            if (Habilidad.OfensivoMagiaEnMarcha != null && Habilidad.OfensivoMagiaEnMarcha(p))
            {
                p.Message(MessageHud.MessageType.TopLeft, PRIRONOR.Core.I18n.Tr.Get("core_one_offensive"));
                return false;
            }
            while (Cola.Count >= Max && Cola.Count > 0) Cola.RemoveAt(0); // recorta por delante si la cola está llena
            Cola.Add(h);
            // The label is computed after the add, so it reflects the new spell's actual position.
            string ape = h.AvisoAlCargar(Etiqueta(p, Cola.Count - 1) == PreparadasRules.Etiqueta.Estocada);
            if (!string.IsNullOrEmpty(ape)) p.Message(MessageHud.MessageType.TopLeft, ape);
            return true;
        }

        public static void Vaciar(Player p)
        {
            Revisar(p);
            Cola.Clear();
        }

        internal static bool Quitar(Player p, Habilidad h)
        {
            Revisar(p);
            return h != null && Cola.Remove(h);
        }

        public static Habilidad Siguiente(Player p, Disparo ataque)
        {
            int i = Elegir(p, ataque);
            return i < 0 ? null : Cola[i];
        }

        /// <summary>Golpe/estocada/flecha del jugador local: lanza el hechizo de la cola que encaja con el ataque, siguiendo el orden de la cola.
        /// Con la estocada configurada como segunda, la estocada toma el segundo que encaje, si lo hay</summary>
        public static Habilidad AlAtacar(Player p, Disparo ataque, Projectile flecha = null)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return null; // solo el jugador local
            // Arrows are exempt from the window, and _ultima only advances after a successful
            // payment.
            if (ataque != Disparo.Flecha && Time.time - _ultima < 0.25f) return null; // dos ataques seguidos: solo el primero gasta
            int i = Elegir(p, ataque);
            if (i < 0) return null;
            var h = Cola[i];
            // Paying comes before removal, so a spell that cannot be paid for keeps its place in
            // the queue.
            if (!h.Pagar(p, out bool porToki)) return null; // no alcanza el pago: el hechizo no sale y sigue en la cola
            Cola.RemoveAt(i);
            _ultima = Time.time;
            h.Lanzar(p, porToki, flecha);
            return h;
        }

        public static PreparadasRules.Etiqueta Etiqueta(Player p, int i)
        {
            Calcular(p);
            PreparadasRules.Etiquetas(Disparos, Valen, EstocadaSegunda, Etiquetas);
            return i >= 0 && i < Etiquetas.Length ? Etiquetas[i] : PreparadasRules.Etiqueta.Ninguna;
        }

        private static int Elegir(Player p, Disparo ataque)
        {
            Calcular(p);
            return PreparadasRules.Elegir(Disparos, Valen, ataque, EstocadaSegunda);
        }

        private static void Calcular(Player p)
        {
            Revisar(p);
            Disparos.Clear();
            Valen.Clear();
            foreach (Habilidad h in Cola)
            {
                Disparos.Add(h.Disparo);
                bool vale;
                // A spell whose check throws counts as not fitting, so it cannot break the choice
                // for the rest of the queue.
                try { vale = p != null && h.ValeCon(p); }
                catch { vale = false; }
                Valen.Add(vale);
            }
        }

        private static void Revisar(Player p)
        {
            if (_dueno == p) return;
            _dueno = p;
            Cola.Clear();
        }

        /// <summary>El arma en mano es cuerpo a cuerpo (no el puño)</summary>
        public static bool CuerpoACuerpo(Player p)
        {
            var w = ((Humanoid)p)?.GetCurrentWeapon();
            if (w == null || w.m_shared == null) return false;
            var t = w.m_shared.m_skillType;
            // Unarmed is excluded even if MeleeWeapons lists it.
            return t != Skills.SkillType.Unarmed && Array.IndexOf(PRIRONOR.Core.Touki.BodyLevel.MeleeWeapons, t) >= 0;
        }
    }

    /// <summary>
    /// Un ataque cuerpo a cuerpo del jugador local consume el hechizo preparado que encaje: estocada con el secundario, golpe con el primario.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class PreparadasGolpePatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // Only attacks that actually started consume a spell.
            if (!__result || !(__instance is Player p) || p != Player.m_localPlayer || !Preparadas.CuerpoACuerpo(p)) return;
            Preparadas.AlAtacar(p, Campos.AtaqueSecundario(p) ? Disparo.Estocada : Disparo.Golpe);
        }
    }
}
