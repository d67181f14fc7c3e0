/*
 * Plays a sound and a visual effect when one of eight passive techniques triggers. Activar takes
 * the technique as an int, casts it to Tecnica and looks it up in a table. Techniques not in the
 * table, including every stance, produce nothing. Each routine combines a SonidoHabilidad call
 * with effects from PasivasNuevasVfx, TajoAnillo and TrazosViento, placed relative to the chest
 * position and facing direction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>Señal de cada técnica al activarse: sonido y efecto visual.</summary>
    public static class PosturasVfx
    {
        /// <summary>
        /// Maps each passive technique to its signal routine. A technique with no entry is silently
        /// ignored by Activar.
        /// </summary>
        static readonly Dictionary<Tecnica, Action<Vector3, Vector3, Color>> Senales = new()
        {
            { Tecnica.PasoViento, Viento },
            { Tecnica.FiloSangrante, Sangre },
            { Tecnica.GuardiaHierro, Guardia },
            { Tecnica.Nagare, Agua },
            { Tecnica.RupturaMana, Mana },
            { Tecnica.LuchaDesesperada, Furia },
            { Tecnica.GolpeCerteo, Precision },
            { Tecnica.FiloAcero, Acero },
        };

        public static void Activar(Vector3 pecho, Vector3 dir, int tecnica, Color color)
        {
            // The int is cast without a range check, and any value missing from the table falls
            // through with no effect.
            if (Senales.TryGetValue((Tecnica)tecnica, out Action<Vector3, Vector3, Color> mostrar))
                mostrar(pecho, dir, color);
        }

        static void Viento(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "aire", 2, 0.18f);
            PasivasNuevasVfx.PasoViento(pos, dir, c);
        }

        static void Sangre(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "aire", 1, 0f);
            // The cut is placed 0.7 units along the facing direction, in front of the chest. The
            // dome is only drawn when EfectosTajo is on.
            PasivasNuevasVfx.Corte(pos + dir * 0.7f, dir, c);
            if (MTEspadaPlugin.EfectosTajo.Value) TajoAnillo.Cupula(pos, c, 1.2f);
        }

        static void Guardia(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "rotura", 1, 0f);
            PasivasNuevasVfx.Chispas(pos + dir * 0.6f, dir, c);
        }

        static void Agua(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "aire", 3, 0.30f);
            PasivasNuevasVfx.Corriente(pos, dir, c);
            TrazosViento.Giro(pos, 1.4f, 8, -1f, c, 3.0f);
        }

        static void Mana(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "rotura", 1, 0f);
            PasivasNuevasVfx.RupturaMana(pos + dir * 0.7f, dir, c);
        }

        static void Furia(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "fuego", 1, 0f);
            // The flames start one unit below the chest position.
            PasivasNuevasVfx.Llamas(pos - Vector3.up, c);
            if (MTEspadaPlugin.EfectosTajo.Value) TajoAnillo.Cupula(pos, c, 1.5f);
        }

        static void Precision(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "aire", 3, 0.15f);
            // Three waves step forward and grow. Their offsets are 0.5, 0.95 and 1.4 units, with
            // sizes 0.6, 0.85 and 1.1.
            for (int i = 0; i < 3; i++)
                TajoAnillo.Onda(pos + dir * (0.5f + i * 0.45f), dir, c, 0.6f + i * 0.25f);
        }

        static void Acero(Vector3 pos, Vector3 dir, Color c)
        {
            SonidoHabilidad.Reproducir(pos, "rotura", 1, 0f);
            PasivasNuevasVfx.Chispas(pos + dir * 0.8f, dir, c);
            // Sparks appear 0.8 units ahead, and a fan of wind traces opens along the facing
            // direction.
            TrazosViento.Abanico(pos, dir, 2.5f, 5, c, 2f);
        }
    }
}
