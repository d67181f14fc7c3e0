namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// El tablón también <b>cuenta</b>: además de contratos, pone lo que
    /// <i>sucede</i> en el mundo.
    ///
    /// <para>Determinista: lo que pasa hoy en el mundo es lo mismo en todas
    /// las máquinas, sin guardar nada — no hay que persistir «qué noticia me
    /// tocó».</para>
    /// </summary>
    public static class NoticiasMundoRules
    {
        /// <summary>Variantes de texto por tipo, iguales en todas las máquinas.</summary>
        public const int Variantes = 2;

        /// <summary>Los lugares de <c>LocationList</c> asociados a cada tipo de suceso.</summary>
        public static readonly string[][] Lugares =
        {
            new[] { "GoblinCamp" },
            new[] { "TrollCave" },
            new[] { "Crypt" },
            new[] { "GoblinCamp", "TrollCave", "Crypt" },
            new[] { "SunkenCrypt", "Crypt" },
            new string[] { },
        };

        public static int Tipos { get { return Lugares.Length; } }

        public struct Suceso
        {
            public int Tipo;
            public int Variante;
            public int Semilla; // para que el texto exprese datos concretos
        }

        static uint H(int mundo, long dia, int i, uint sal)
        {
            unchecked
            {
                int x = mundo * -1640531535 ^ (int)(uint)dia * -2048144777
                        ^ i * -1028477379 ^ (int)sal * 668265263;
                int m = (x ^ (int)(((uint)x) >> 15)) * -2048144777;
                return (uint)(m ^ (int)(((uint)m) >> 13));
            }
        }

        /// <summary>Cuántos sucesos traerá «hoy»: ninguno el primero; uno o dos después.</summary>
        public static int Cuantos(int mundo, long dia)
        {
            return dia < 1 ? 0 : (int)(1 + H(mundo, dia, 0, 1) % 2);
        }

        public static Suceso De(int mundo, long dia, int i)
        {
            return new Suceso
            {
                Tipo = (int)(H(mundo, dia, i, 2) % (uint)Tipos),
                Variante = (int)(H(mundo, dia, i, 3) % Variantes),
                Semilla = (int)H(mundo, dia, i, 4),
            };
        }
    }
}
