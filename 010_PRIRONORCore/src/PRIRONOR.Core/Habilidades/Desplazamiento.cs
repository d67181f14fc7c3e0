using System;

namespace PRIRONOR.Core.Habilidades
{
    /// <summary>
    /// El turno del cuerpo para los desplazamientos de las habilidades (paso, embestida,
    /// salto, levitar…): solo uno mueve al jugador a la vez. El que empieza le quita el
    /// turno al anterior, que se corta; el que sigue en curso pregunta si aún es suyo.
    /// </summary>
    public static class Desplazamiento
    {
        private sealed class Turno
        {
            public int Numero;
            public string Id;
            public Action Cortar;
        }

        private static Turno _actual;
        /// <summary>
        /// Only ever increases, so an old turn number never matches a newer turn.
        /// </summary>
        private static int _ultimo;

        /// <summary>Empieza un desplazamiento y corta el que hubiera. Devuelve su turno;
        /// <paramref name="cortar"/> se llama si otro lo corta antes de que termine.</summary>
        public static int Empezar(string id, Action cortar = null)
        {
            Turno previo = _actual;
            // The new turn is installed before the previous one is cut. If the cut callback calls
            // Sigue, it already sees that its turn is lost.
            _actual = new Turno { Numero = ++_ultimo, Id = id, Cortar = cortar };
            Cortar(previo);
            return _actual.Numero;
        }

        /// <summary>¿Sigue siendo suyo el turno?</summary>
        public static bool Sigue(int turno)
        {
            return _actual != null && _actual.Numero == turno;
        }

        /// <summary>El desplazamiento acabó por sí mismo: suelta el turno si aún es suyo.</summary>
        public static void Terminar(int turno)
        {
            // Does nothing if another move has taken the turn, so a late finish can't clear the
            // newer move.
            if (Sigue(turno)) _actual = null;
        }

        /// <summary>Corta el desplazamiento en curso (desatascar, cierre forzado de ventanas…).</summary>
        public static void TerminarTodos()
        {
            Turno previo = _actual;
            _actual = null;
            Cortar(previo);
        }

        private static void Cortar(Turno t)
        {
            if (t?.Cortar == null) return;
            // An exception from a cut callback is logged once per id and swallowed, so the new
            // move still starts.
            try { t.Cortar(); }
            catch (Exception e) { AvisoUnaVez.Log("Desplazamiento:" + t.Id, e); }
        }
    }
}
