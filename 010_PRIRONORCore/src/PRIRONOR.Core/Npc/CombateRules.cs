using System;

namespace PRIRONOR.Core.Npc
{
    /// <summary>Qué hace un NPC ante un ataque cuerpo a cuerpo.</summary>
    public sealed class PerfilCombate
    {
        public int Rango, Rol;
        public EspecialidadCombate Especialidad;

        public float Reaccion;       // tiempo de reacción
        public float Guardia;        // probabilidad de plantarse con el escudo o el arma
        public float Parry;          // probabilidad de que la guardia sea parry
        public float Esquiva;        // probabilidad de salir a un lado
        public float EsperaEsquiva;  // descanso entre esquivas
        public bool PrefiereEsquivar;

        public float Contra;         // probabilidad de contraatacar
        public float Retirada;       // por debajo de esta vida empieza a apartarse
        public float Volver;         // con esta vida recuperada deja el repliegue
        public float UmbralPocion;   // por debajo de esto se bebe una poción
        public float DistanciaSegura;// lo que se empeña en estar del enemigo cuerpo a cuerpo; 0, ninguna
        public float RadioProvocar;  // desde qué distancia provoca; 0, no lo hace nunca
        public float EsperaProvocar;

        public float ToukiReduccion; // 0, no lo enciende nunca
        public float ToukiUmbral;    // por debajo de esta vida lo enciende
        public bool ToukiSiempre;
        public float PoderBloqueo;   // multiplicador del poder de bloqueo
    }

    /// <summary>
    /// Lo que decide un NPC de combate, como número y sin Unity.
    /// </summary>
    public static class CombateRules
    {
        /// <summary>
        /// Ranks run from 0 to this value, so every per-rank table below needs RangoS + 1 entries.
        /// </summary>
        public const int RangoS = 6;
        public const float TopeProbabilidad = 0.95f;
        public const float VolverExtra = 0.3f;          // hay un rango entre retirarse y volver: sin él, oscila
        public const float DuracionRepliegue = 6f;
        public const float EsperaRepliegue = 18f;
        public const float Acorralado = 2.5f;
        public const float DuracionGuardia = 0.9f;
        public const float DuracionEsquiva = 0.4f;
        public const float VelocidadEsquiva = 9f;
        public const float DuracionToki = 20f;
        public const float EsperaToki = 30f;
        public const float DuracionRecular = 0.7f;
        public const float EsperaRecular = 2.5f;
        public const float ProteccionPropiaVida = 0.7f;

        /// <summary>Mantiene el rango entre 0 y <see cref="RangoS"/>.</summary>
        public static int Rango(int r)
        {
            return Math.Max(0, Math.Min(RangoS, r));
        }

        private static int Rol(int r)
        {
            // Any role outside the role tables falls back to role 0. Only GuardiaRol's length is
            // checked, so all role tables must keep the same length.
            return r >= 0 && r < GuardiaRol.Length ? r : 0;
        }

        private static float Tope(float p)
        {
            return Math.Max(0f, Math.Min(TopeProbabilidad, p));
        }

        /// <summary>
        /// La especialidad que le toca: por debajo del rango S no hay ninguna; si el rol tiene la suya, esa;
        /// si no, uno de los estilos de espada según la semilla.
        /// </summary>
        public static EspecialidadCombate EspecialidadDe(int rango, int rol, int semilla)
        {
            if (rango < RangoS)
            {
                return EspecialidadCombate.Ninguna;
            }
            // An unknown role maps to index 0, which has no specialty, so it gets a sword style.
            EspecialidadCombate sagrada = EspecialidadRol[Rol(rol)];
            if (sagrada != EspecialidadCombate.Ninguna)
            {
                return sagrada;
            }
            // The cast and product wrap around in uint, so negative seeds also work. The same seed
            // always gives the same style out of the three.
            uint mezclado = (uint)semilla * 0x85EBCA77u;
            return EstilosEspada[(mezclado >> 7) % EstilosEspada.Length];
        }

        /// <summary>
        /// Lo que corresponde según rango, rol y especialidad; <paramref name="habilidad"/> (entre 0 y 2) escala
        /// guardia, parry y esquiva, sin pasar del tope de probabilidad.
        /// </summary>
        public static PerfilCombate Perfil(int rango, int rol, EspecialidadCombate esp, float habilidad, PerfilCombate p = null)
        {
            // A passed-in profile is reused, and every field is overwritten. ToukiSiempre is reset
            // to false because the specialty only ORs into it.
            p = p ?? new PerfilCombate();
            int R = Rango(rango), rl = Rol(rol);
            // Skill is clamped to 0..2. At 0 the NPC never guards, parries or dodges.
            float ajuste = Math.Max(0f, Math.Min(2f, habilidad));

            p.Rango = R;
            p.Rol = rl;
            p.Especialidad = esp;
            p.Reaccion = ReaccionR[R];
            p.Guardia = GuardiaR[R] * GuardiaRol[rl];
            p.Parry = ParryR[R];
            p.Esquiva = EsquivaR[R] * EsquivaRol[rl];
            p.EsperaEsquiva = EsperaEsquivaR[R];
            p.PrefiereEsquivar = EsquivarPrimeroRol[rl];
            p.Contra = ContraR[R];
            p.Retirada = RetiradaR[R] * RetiradaRol[rl];
            p.UmbralPocion = PocionR[R];
            // Roles that keep their distance get no touki from rank. A specialty applied
            // afterwards can still set one.
            p.DistanciaSegura = DistanciaRol[rl] ? DistanciaR[R] : 0f;
            p.RadioProvocar = ProvocaRol[rl] ? ProvocarRadioR[R] : 0f;
            p.EsperaProvocar = ProvocaRol[rl] ? ProvocarEsperaR[R] : 0f;
            p.ToukiReduccion = DistanciaRol[rl] ? 0f : ToukiR[R];
            p.ToukiUmbral = ToukiUmbralR[R];
            p.ToukiSiempre = false;
            p.PoderBloqueo = BloqueoR[R];
            // The specialty is applied before skill scaling and capping, and before Volver is
            // derived, so its multipliers are capped too.
            AplicarEspecialidad(p, esp);
            // Example: rank 6, role 1, skill 1: Guardia 0.65 * 1.4 = 0.91. A 1.3 multiplier gives
            // 1.183, which is capped to 0.95.
            p.Guardia = Tope(p.Guardia * ajuste);
            p.Parry = Tope(p.Parry * ajuste);
            p.Esquiva = Tope(p.Esquiva * ajuste);
            // Contra is capped at 1, not at the probability cap, so a specialty value of 1 means
            // it always counters.
            p.Contra = Math.Max(0f, Math.Min(1f, p.Contra));
            // Retirada itself is not capped. Example: 0.30 * 1.25 = 0.375 gives Volver 0.675. Any
            // Retirada of 0.65 or more gives 0.95.
            p.Volver = Math.Min(TopeProbabilidad, p.Retirada + VolverExtra);
            return p;
        }

        private static void AplicarEspecialidad(PerfilCombate p, EspecialidadCombate esp)
        {
            int indice = (int)esp;
            // Index 0 and values outside the table leave the profile as it is.
            if (indice <= 0 || indice >= Especialidades.Length)
            {
                return;
            }
            Mod mod = Especialidades[indice];
            p.Guardia *= mod.Guardia;
            p.Parry *= mod.Parry;
            p.Esquiva *= mod.Esquiva;
            p.EsperaEsquiva *= mod.EsperaEsquiva;
            p.Retirada *= mod.Retirada;
            p.PoderBloqueo *= mod.Bloqueo;
            // These fields mean "not set" at 0. A positive value replaces the profile value
            // instead of multiplying it.
            if (mod.Contra > 0f) p.Contra = mod.Contra;
            if (mod.Distancia > 0f) p.DistanciaSegura = mod.Distancia;
            if (mod.Toki > 0f) p.ToukiReduccion = mod.Toki;
            if (mod.RadioProvocar > 0f)
            {
                p.RadioProvocar = mod.RadioProvocar;
                p.EsperaProvocar = mod.EsperaProvocar;
            }
            if (mod.EsquivarPrimero) p.PrefiereEsquivar = true;
            // This is checked after EsquivarPrimero, so if both are set, guarding wins.
            if (mod.Guardar) p.PrefiereEsquivar = false;
            p.ToukiSiempre |= mod.TokiSiempre;
        }

        /// <summary>
        /// El reparto del perfil: un tiro por si se planta, otro por si esquiva. Se planta solo con escudo, o con
        /// arma cuerpo a cuerpo; quien prefiere esquivar mira antes la esquiva.
        /// </summary>
        public static ReaccionCombate Reaccionar(PerfilCombate p, float azar1, float azar2,
                                                 bool cuerpoACuerpo, bool tieneArma, bool tieneEscudo, bool esquivaLista)
        {
            if (p == null)
            {
                return ReaccionCombate.Nada;
            }
            // && binds before ||: a shield is enough on its own, but a weapon only counts in
            // melee. Both rolls are taken independently.
            bool seGuarda = (tieneEscudo || cuerpoACuerpo && tieneArma) && azar1 < p.Guardia;
            bool seEsquiva = esquivaLista && azar2 < p.Esquiva;
            // The preference only matters when both rolls succeed.
            if (p.PrefiereEsquivar)
            {
                return seEsquiva ? ReaccionCombate.Esquiva : seGuarda ? ReaccionCombate.Guardia : ReaccionCombate.Nada;
            }
            return seGuarda ? ReaccionCombate.Guardia : seEsquiva ? ReaccionCombate.Esquiva : ReaccionCombate.Nada;
        }

        public static bool EsParry(PerfilCombate p, float azar) => p != null && azar < p.Parry;

        public static bool Contraataca(PerfilCombate p, float azar) => p != null && azar < p.Contra;

        /// <summary>
        /// La parte del golpe que pasa tras restarle el poder del bloqueo; la guardia se rompe si el poder no
        /// llega al daño.
        /// </summary>
        public static float DanoTrasBloqueo(float dano, float poder, out bool rota)
        {
            // The result is the fraction of the hit that gets through, not an amount. Example:
            // dano 50, poder 30 gives 20 / 50 = 0.4, and the guard breaks. Negative poder counts
            // as 0 in the fraction.
            rota = poder < dano;
            return dano <= 0f ? 0f : Math.Max(0f, dano - Math.Max(0f, poder)) / dano;
        }

        /// <summary>Empieza a apartarse con poca vida, si ya pasó la espera del repliegue anterior.</summary>
        public static bool EmpiezaRepliegue(PerfilCombate p, float vida, float ahora, float listoEn)
        {
            // vida is compared directly with Retirada, so it must be on the same scale. A vida of
            // 0 or less never starts a retreat.
            return p != null && vida > 0f && vida < p.Retirada && ahora >= listoEn;
        }

        /// <summary>Termina al recuperar vida, al agotarse el tiempo o estando acorralado.</summary>
        public static bool TerminaRepliegue(PerfilCombate p, float vida, float ahora, float hasta, bool acorralado)
        {
            // With no profile the retreat ends at once.
            return p == null || vida >= p.Volver || ahora >= hasta || acorralado;
        }

        /// <summary>
        /// Recula si guarda distancia y el enemigo cuerpo a cuerpo está a menos del 60 % de ella.
        /// </summary>
        public static bool Recula(PerfilCombate p, float distanciaEnemigo, bool enemigoCuerpo)
        {
            // Example: DistanciaSegura 7 makes it back away from enemies closer than 4.2.
            return p != null && enemigoCuerpo && p.DistanciaSegura > 0f && distanciaEnemigo < p.DistanciaSegura * 0.6f;
        }

        /// <summary>Se enciende en combate, pasada la espera, siempre o por debajo de su umbral de vida.</summary>
        public static bool EnciendeToki(PerfilCombate p, float vida, bool enCombate, float ahora, float listoEn)
        {
            // With no reduction, touki never turns on, even if ToukiSiempre is set.
            if (p == null || p.ToukiReduccion <= 0f || !enCombate || ahora < listoEn)
            {
                return false;
            }
            return p.ToukiSiempre || vida < p.ToukiUmbral;
        }

        /// <summary>
        /// Poder del bloqueo: el del objeto, multiplicado por el del perfil y por la fuerza (al menos 1).
        /// </summary>
        public static float PoderBloqueo(PerfilCombate p, float poderObjeto, float fuerza)
        {
            // Strength below 1 counts as 1, so it never lowers the block. Example: 20 * 1.25 * 1.5
            // = 37.5.
            return Math.Max(0f, poderObjeto) * (p != null ? p.PoderBloqueo : 1f) * Math.Max(1f, fuerza);
        }

        /// <summary>
        /// Indexed by rank from 0 to RangoS.
        /// </summary>
        private static readonly float[] ReaccionR = { 0.40f, 0.33f, 0.27f, 0.21f, 0.16f, 0.11f, 0.06f };
        private static readonly float[] GuardiaR = { 0.10f, 0.18f, 0.27f, 0.36f, 0.45f, 0.55f, 0.65f };
        private static readonly float[] ParryR = { 0.00f, 0.04f, 0.08f, 0.14f, 0.22f, 0.32f, 0.45f };
        private static readonly float[] EsquivaR = { 0.04f, 0.08f, 0.13f, 0.19f, 0.26f, 0.33f, 0.40f };
        private static readonly float[] EsperaEsquivaR = { 7f, 6f, 5f, 4.5f, 4f, 3.2f, 2.5f };
        private static readonly float[] ContraR = { 0.20f, 0.30f, 0.40f, 0.50f, 0.60f, 0.70f, 0.80f };
        private static readonly float[] RetiradaR = { 0.10f, 0.13f, 0.16f, 0.20f, 0.24f, 0.27f, 0.30f };
        private static readonly float[] PocionR = { 0.30f, 0.33f, 0.36f, 0.40f, 0.44f, 0.47f, 0.50f };
        private static readonly float[] DistanciaR = { 0f, 0f, 4f, 5f, 6f, 6.5f, 7f };
        private static readonly float[] ProvocarRadioR = { 0f, 0f, 0f, 7f, 8f, 9f, 10f };
        private static readonly float[] ProvocarEsperaR = { 0f, 0f, 0f, 14f, 12f, 11f, 10f };
        private static readonly float[] ToukiR = { 0f, 0f, 0f, 0f, 0f, 0.1f, 0.2f };
        private static readonly float[] ToukiUmbralR = { 0f, 0f, 0f, 0f, 0f, 0.35f, 0.6f };
        private static readonly float[] BloqueoR = { 0.6f, 0.7f, 0.8f, 0.9f, 1f, 1.1f, 1.25f };

        private static readonly float[] GuardiaRol = { 1f, 1.4f, 0.35f, 0.35f, 0.4f };
        private static readonly float[] EsquivaRol = { 1f, 0.6f, 1.2f, 1.2f, 1.3f };
        private static readonly float[] RetiradaRol = { 1f, 0.7f, 1.15f, 1.25f, 1.1f };
        private static readonly bool[] DistanciaRol = { false, false, true, true, true };
        private static readonly bool[] ProvocaRol = { false, true, false, false, false };
        private static readonly bool[] EsquivarPrimeroRol = { false, false, true, true, true };
        private static readonly EspecialidadCombate[] EspecialidadRol = {
            EspecialidadCombate.Ninguna, EspecialidadCombate.Muralla, EspecialidadCombate.Archimago,
            EspecialidadCombate.Santo, EspecialidadCombate.Halcon,
        };
        private static readonly EspecialidadCombate[] EstilosEspada =
        {
            EspecialidadCombate.DiosNorte, EspecialidadCombate.DiosAgua, EspecialidadCombate.DiosEspada,
        };

        private sealed class Mod
        {
            /// <summary>
            /// Multipliers default to 1, which is neutral. The fields below default to 0, which
            /// means "not set".
            /// </summary>
            public float Guardia = 1f, Parry = 1f, Esquiva = 1f, EsperaEsquiva = 1f, Retirada = 1f, Bloqueo = 1f;
            public float Contra, Distancia, Toki, RadioProvocar, EsperaProvocar;
            public bool EsquivarPrimero, Guardar, TokiSiempre;
        }

        /// <summary>
        /// Indexed by the enum value cast to int, so the order must follow the enum. Entry 0 is the
        /// neutral one.
        /// </summary>
        private static readonly Mod[] Especialidades =
        {
            new Mod(),
            new Mod { Esquiva = 1.8f, EsperaEsquiva = 0.6f, EsquivarPrimero = true, Contra = 0.9f, TokiSiempre = true },
            new Mod { Guardia = 1.3f, Parry = 1.7f, Contra = 1f, Guardar = true },
            new Mod { Esquiva = 1.3f, Parry = 1.2f },
            new Mod { Guardia = 1.35f, Parry = 1.5f, Retirada = 0.6f, Bloqueo = 1.3f, Toki = 0.3f, TokiSiempre = true, RadioProvocar = 12f, EsperaProvocar = 8f },
            new Mod { Esquiva = 1.7f, Distancia = 10f },
            new Mod { Esquiva = 1.4f, Distancia = 9f },
            new Mod { Retirada = 1.2f },
        };
    }
}
