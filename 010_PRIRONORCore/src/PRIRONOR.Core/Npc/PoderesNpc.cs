/*
 * Holds one implementer each for spells, techniques and step trails, set by other code, and
 * forwards calls to them. Each forwarding method returns false when nothing is registered or when
 * the implementer throws, and it logs the exception through AvisoUnaVez. Otherwise it returns the
 * implementer's answer. Registering again replaces the earlier implementer.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Registro de los implementadores de hechizos, técnicas y rastro de paso. Cada llamada se reparte al implementador registrado; sin él, o si falla, devuelve false.
    /// </summary>
    public static class PoderesNpc
    {
        /// <summary>
        /// The getters are public but the setters are private, so only the Registrar overloads
        /// change these.
        /// </summary>
        public static IHechizosNpc Hechizos { get; private set; }
        public static ITecnicasNpc Tecnicas { get; private set; }
        public static IPasoNpc Paso { get; private set; }

        /// <summary>
        /// Passing null unregisters, after which the matching calls return false.
        /// </summary>
        public static void Registrar(IHechizosNpc hechizos) => Hechizos = hechizos;
        public static void Registrar(ITecnicasNpc tecnicas) => Tecnicas = tecnicas;
        public static void Registrar(IPasoNpc paso) => Paso = paso;

        public static bool LanzarHechizo(string hechizo, Character actor, Character objetivo, float poder)
        {
            if (Hechizos == null) return false;
            try { return Hechizos.Lanzar(hechizo, actor, objetivo, poder); }
            catch (Exception e) { AvisoUnaVez.Log("PoderesNpc.Lanzar", e); return false; }
        }

        public static bool RecitarHechizo(string hechizo, Character actor, float segundos)
        {
            if (Hechizos == null) return false;
            try { return Hechizos.Recitar(hechizo, actor, segundos); }
            catch (Exception e) { AvisoUnaVez.Log("PoderesNpc.Recitar", e); return false; }
        }

        /// <summary>
        /// Tajo aims at a character and TajoDir at a direction, and both go to the same techniques
        /// implementer.
        /// </summary>
        public static bool Tajo(Character actor, Character objetivo, float poder)
        {
            if (Tecnicas == null) return false;
            try { return Tecnicas.Tajo(actor, objetivo, poder); }
            catch (Exception e) { AvisoUnaVez.Log("PoderesNpc.Tajo", e); return false; }
        }

        public static bool TajoDir(Character actor, Vector3 direccion, float poder, TajoNpc tajo)
        {
            if (Tecnicas == null) return false;
            try { return Tecnicas.TajoDir(actor, direccion, poder, tajo); }
            catch (Exception e) { AvisoUnaVez.Log("PoderesNpc.TajoDir", e); return false; }
        }

        public static bool Area(Character actor, Vector3 centro, float radio, FormaAreaNpc forma)
        {
            if (Tecnicas == null) return false;
            try { return Tecnicas.Area(actor, centro, radio, forma); }
            catch (Exception e) { AvisoUnaVez.Log("PoderesNpc.Area", e); return false; }
        }

        /// <summary>
        /// Any result from the implementer is not used here, so true means only that the call ran
        /// without throwing.
        /// </summary>
        public static bool Rastro(Character actor, Vector3 desde, Vector3 hasta)
        {
            if (Paso == null) return false;
            try { Paso.Rastro(actor, desde, hasta); return true; }
            catch (Exception e) { AvisoUnaVez.Log("PoderesNpc.Rastro", e); return false; }
        }
    }
}
