/*
 * Las reglas de la charla: cuánto pesa cada situación, cuándo se puede volver a
 * decir, cuál de las activas sale y cuánto tarda y dura lo dicho.
 */

using System;

namespace PRIRONOR.Dialogos
{
    public static class DialogosRules
    {
        /// <summary>Cuántas situaciones hay (el tamaño de Activa/ListoEn por NPC).</summary>
        public static readonly int Total = Enum.GetValues(typeof(Situacion)).Length;

        /// <summary>Desde esta prioridad la frase es urgente: no espera los silencios ni el azar de la charla.</summary>
        public const int Urgente = 70;

        /// <summary>Silencio tras lo último dicho por el mismo NPC y por cualquiera, con Chattiness = 1.</summary>
        public const float SilencioPropio = 12f;
        public const float SilencioGlobal = 4f;

        /// <summary>Ni las urgentes se pisan: lo dicho hace menos de esto no se corta.</summary>
        public const float SilencioUrgente = 1.5f;

        /// <summary>La definición de cada situación, por (int)Situacion.</summary>
        public static readonly DefSituacion[] Defs = Crear();

        private static DefSituacion[] Crear()
        {
            var d = new DefSituacion[Total];
            Def(d, Situacion.LiderMuerto, 95, 30f, 1f);
            Def(d, Situacion.Huir, 90, 20f, 1f);
            Def(d, Situacion.Jefe, 90, 60f, 1f);
            Def(d, Situacion.AliadoMuerto, 88, 20f, 1f);
            Def(d, Situacion.Ayuda, 85, 15f, 1f);
            Def(d, Situacion.JefeVencido, 85, 10f, 1f);
            Def(d, Situacion.Curo, 80, 8f, 1f);
            Def(d, Situacion.LiderHerido, 80, 20f, 0.9f);
            Def(d, Situacion.Muchos, 75, 30f, 0.8f);
            Def(d, Situacion.Orsted, 75, 120f, 0.9f);
            Def(d, Situacion.Bebo, 72, 20f, 0.8f);
            Def(d, Situacion.Lanzo, 72, 10f, 0.6f);
            Def(d, Situacion.Combate, 70, 30f, 0.7f);
            Def(d, Situacion.FinHerido, 65, 30f, 0.9f);
            Def(d, Situacion.FinDuro, 65, 30f, 0.9f);
            Def(d, Situacion.Baja, 60, 10f, 0.4f);
            Def(d, Situacion.Respuesta, 60, 5f, 1f);
            Def(d, Situacion.BajaLider, 55, 15f, 0.4f);
            Def(d, Situacion.VuelveLider, 55, 60f, 1f);
            Def(d, Situacion.Seguir, 50, 60f, 0.8f);
            Def(d, Situacion.Esperar, 50, 60f, 0.8f);
            Def(d, Situacion.HeridoAjeno, 50, 60f, 0.7f);
            Def(d, Situacion.Reencuentro, 45, 600f, 0.9f);
            Def(d, Situacion.Confianza, 45, 120f, 1f);
            Def(d, Situacion.Mazmorra, 45, 120f, 0.9f);
            Def(d, Situacion.FinCombate, 40, 30f, 0.5f);
            Def(d, Situacion.Bioma, 40, 120f, 0.9f);
            Def(d, Situacion.Noche, 35, 300f, 0.6f);
            Def(d, Situacion.Barco, 35, 180f, 0.8f);
            Def(d, Situacion.Lluvia, 30, 300f, 0.5f);
            Def(d, Situacion.Nieve, 30, 300f, 0.5f);
            Def(d, Situacion.Cansado, 30, 120f, 0.4f);
            Def(d, Situacion.Cargado, 30, 180f, 0.4f);
            Def(d, Situacion.Nadando, 30, 120f, 0.4f);
            Def(d, Situacion.Dormir, 30, 600f, 0.7f);
            Def(d, Situacion.EquipoNuevo, 30, 120f, 0.6f);
            Def(d, Situacion.Saludo, 25, 60f, 0.8f);
            Def(d, Situacion.Hoguera, 20, 120f, 0.5f, true);
            Def(d, Situacion.Ronda, 20, 120f, 0.5f, true);
            Def(d, Situacion.Recuerdo, 15, 300f, 0.3f, true);
            Def(d, Situacion.Construir, 15, 300f, 0.2f, true);
            Def(d, Situacion.Broma, 10, 240f, 0.15f, true);
            Def(d, Situacion.Anecdota, 10, 300f, 0.1f, true);
            Def(d, Situacion.Ambiente, 5, 180f, 0.1f, true);
            return d;
        }

        private static void Def(DefSituacion[] d, Situacion s, int prioridad, float enfriamiento, float probabilidad, bool ambiente = false)
        {
            d[(int)s] = new DefSituacion { Prioridad = prioridad, Enfriamiento = enfriamiento, Probabilidad = probabilidad, Ambiente = ambiente };
        }

        /// <summary>
        /// La confianza de un compañero en su líder, de 0 a 3, por los días juntos, las peleas
        /// dignas, los jefes caídos y las veces que le curó.
        /// </summary>
        public static int Confianza(int dias, int combates, int jefes, int salvo)
        {
            int puntos = 2 * Math.Max(0, dias) + Math.Max(0, combates) + 6 * Math.Max(0, jefes) + 3 * Math.Max(0, salvo);
            return puntos >= 60 ? 3 : puntos >= 25 ? 2 : puntos >= 8 ? 1 : 0;
        }

        /// <summary>
        /// La situación que toca decir ahora entre las activas, o -1. Van primero las de más
        /// prioridad; las urgentes solo esperan a que no se pise lo recién dicho, las demás a los
        /// silencios (más cortos cuanto más charlatán) y al azar de su probabilidad, y nunca en
        /// combate salvo las de combate. Cada una que se prueba queda en espera: entera si sale,
        /// un cuarto si el azar dijo que no.
        /// </summary>
        public static int Elegir(bool[] activa, float[] listoEn, float t, float ultimoDicho, float ultimoGlobal,
            bool combate, float charla, Func<double> azar)
        {
            bool silencioPropio = t - ultimoDicho < SilencioPropio / Math.Max(charla, 0.1f);
            bool silencioGlobal = t - ultimoGlobal < SilencioGlobal / Math.Max(charla, 0.1f);
            bool pisa = t - ultimoDicho < SilencioUrgente;

            int n = Math.Min(activa.Length, Math.Min(listoEn.Length, Defs.Length));
            bool[] probada = new bool[n];
            while (true)
            {
                int mejor = -1;
                for (int i = 0; i < n; i++)
                {
                    if (!activa[i] || probada[i] || t < listoEn[i]) continue;
                    if (mejor < 0 || Defs[i].Prioridad > Defs[mejor].Prioridad) mejor = i;
                }
                if (mejor < 0) return -1;
                probada[mejor] = true;

                DefSituacion def = Defs[mejor];
                double p;
                if (def.Prioridad >= Urgente)
                {
                    if (pisa) continue;
                    p = def.Probabilidad;
                }
                else
                {
                    if (charla <= 0f || silencioPropio || silencioGlobal || (combate && def.Prioridad < 60)) continue;
                    p = def.Probabilidad * Math.Min(1f, def.Ambiente ? charla * charla : charla);
                }

                if (azar() < p)
                {
                    listoEn[mejor] = t + def.Enfriamiento;
                    return mejor;
                }
                listoEn[mejor] = t + def.Enfriamiento * 0.25f;
            }
        }

        /// <summary>El matiz de la frase del barco: quedarse en el agua, zarpar, viento fuerte o calma.</summary>
        public static string MatizBarco(bool zarpa, bool nadando, float viento)
        {
            if (nadando) return "nadando";
            if (zarpa) return "zarpa";
            if (viento >= 0.7f) return "viento";
            return viento <= 0.2f ? "calma" : null;
        }

        /// <summary>Lo que tarda en decirlo (s): las urgentes casi al momento.</summary>
        public static float Reaccion(bool urgente, float azar)
        {
            float a = Math.Max(0f, Math.Min(1f, azar));
            return urgente ? 0.2f + 0.4f * a : 0.8f + 1.2f * a;
        }

        /// <summary>Cuánto se ve lo dicho (s): de 3 a 7 según lo largo que sea.</summary>
        public static float Duracion(int largo)
        {
            return Math.Max(3f, Math.Min(7f, 3f + Math.Max(0, largo) / 20f));
        }
    }
}
