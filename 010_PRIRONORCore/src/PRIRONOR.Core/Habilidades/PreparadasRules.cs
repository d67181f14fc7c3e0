/*
 * Rules for the queue of prepared spells: they clamp the configured queue size, pick which queued
 * spell a strike, thrust or arrow consumes, and label each slot with the attack that would fire
 * it. Elegir walks the queue in order, using parallel lists of shot kinds and usability flags.
 * Etiquetas calls Elegir once per attack kind and fills an array that the caller supplies.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Core.Habilidades
{
    public static class PreparadasRules
    {
        public const int MaxMinimo = 1;
        public const int MaxMaximo = 4;
        public const int MaxPorDefecto = 2;

        public enum Etiqueta
        {
            Ninguna,
            Golpe,
            Estocada,
            GolpeOEstocada,
            Flecha,
        }

        public static int Max(int configurado)
        {
            // Clamps the value to 1..4, so 0 becomes 1 and 7 becomes 4.
            if (configurado < MaxMinimo) return MaxMinimo;
            return configurado > MaxMaximo ? MaxMaximo : configurado;
        }

        public static bool Encaja(Disparo suya, Disparo ataque)
        {
            // An arrow matches only arrow spells, while a strike or thrust matches its own kind or
            // GolpeOEstocada.
            return ataque == Disparo.Flecha ? suya == Disparo.Flecha : suya == Disparo.GolpeOEstocada || suya == ataque;
        }

        public static int Elegir(IList<Disparo> cola, IList<bool> vale, Disparo ataque, bool estocadaSegunda)
        {
            if (cola == null || vale == null) return -1;
            int primera = -1;
            int segunda = -1;
            // If the lists differ in length, only the shorter length is scanned.
            int pasa = Math.Min(cola.Count, vale.Count);

            for (int i = 0; i < pasa; i++)
            {
                if (!vale[i] || !Encaja(cola[i], ataque)) continue;
                if (primera < 0) primera = i;
                else { segunda = i; break; }
            }

            // For example, the queue [GolpeOEstocada, Estocada] gives slot 1 for a thrust and slot
            // 0 for a strike.
            return estocadaSegunda && ataque == Disparo.Estocada && segunda >= 0 ? segunda : primera;
        }

        public static void Etiquetas(IList<Disparo> cola, IList<bool> vale, bool estocadaSegunda, Etiqueta[] salida)
        {
            if (salida == null) return;
            // Every slot is cleared first, so slots past the queue read Ninguna.
            for (int i = 0; i < salida.Length; i++) salida[i] = Etiqueta.Ninguna;
            if (cola == null || vale == null) return;

            int golpe = Elegir(cola, vale, Disparo.Golpe, estocadaSegunda);
            int estocada = Elegir(cola, vale, Disparo.Estocada, estocadaSegunda);
            int flecha = Elegir(cola, vale, Disparo.Flecha, estocadaSegunda);

            if (flecha >= 0 && flecha < salida.Length) salida[flecha] = Etiqueta.Flecha;
            // When the strike and the thrust pick the same slot, it gets one combined label.
            if (golpe >= 0 && golpe < salida.Length) salida[golpe] = golpe == estocada ? Etiqueta.GolpeOEstocada : Etiqueta.Golpe;
            if (estocada >= 0 && estocada < salida.Length && estocada != golpe) salida[estocada] = Etiqueta.Estocada;
        }
    }
}
