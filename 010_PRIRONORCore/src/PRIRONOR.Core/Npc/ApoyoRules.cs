using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Lo que decide cuándo usa cada hechizo un compañero con magia: el nivel por rango, lo
    /// que hace falta (curar, purificar, proteger), la entrada en combate y la espera por hechizo.
    /// </summary>
    public static class ApoyoRules
    {
        public enum Tipo { CuraUno, CuraGrupo, Purificar, Proteccion }

        public sealed class Hechizo
        {
            public string Id;
            public int Nivel;
            public Tipo Tipo;
            public float Espera;
            /// <summary>El hechizo va a un solo objetivo.</summary>
            public bool AUno;
        }

        /// <summary>
        /// Within one level, the order of this list breaks ties in Elegir, because the first spell
        /// listed wins. A spell with no Espera set waits 0.
        /// </summary>
        public static readonly Hechizo[] Hechizos =
        {
            new Hechizo{Id="curar",Nivel=0,Tipo=Tipo.CuraUno,AUno=true},
            new Hechizo{Id="antidoto",Nivel=0,Tipo=Tipo.Purificar,AUno=true},
            new Hechizo{Id="escudo_menor",Nivel=0,Tipo=Tipo.Proteccion,Espera=20,AUno=true},
            new Hechizo{Id="curacion_mayor",Nivel=1,Tipo=Tipo.CuraUno,AUno=true},
            new Hechizo{Id="curacion_area",Nivel=2,Tipo=Tipo.CuraGrupo,Espera=8},
            new Hechizo{Id="escudo_grupo",Nivel=2,Tipo=Tipo.Proteccion,Espera=45},
            new Hechizo{Id="resistencia",Nivel=2,Tipo=Tipo.Proteccion,Espera=120},
            new Hechizo{Id="regeneracion",Nivel=3,Tipo=Tipo.CuraUno,Espera=20,AUno=true},
            new Hechizo{Id="purificacion_area",Nivel=3,Tipo=Tipo.Purificar,Espera=15},
            new Hechizo{Id="barrera_sagrada",Nivel=3,Tipo=Tipo.Proteccion,Espera=40},
            new Hechizo{Id="piel_piedra",Nivel=3,Tipo=Tipo.Proteccion,Espera=60,AUno=true},
            new Hechizo{Id="curacion_total",Nivel=4,Tipo=Tipo.CuraGrupo,Espera=60},
            new Hechizo{Id="aura_sagrada",Nivel=4,Tipo=Tipo.Proteccion,Espera=60},
            new Hechizo{Id="inmunidad",Nivel=4,Tipo=Tipo.Proteccion,Espera=90},
            new Hechizo{Id="santuario",Nivel=5,Tipo=Tipo.CuraGrupo,Espera=90},
        };

        /// <summary>
        /// Rank 0 or 1 gives level 0, and each rank above that adds one, capped at 5. Rank 4 gives
        /// 3, and rank 9 gives 5.
        /// </summary>
        public static int NivelMagia(int rango) { return rango <= 1 ? 0 : System.Math.Min(rango - 1, 5); }

        public static Hechizo Buscar(string id)
        {
            for (int i = 0; i < Hechizos.Length; i++) if (Hechizos[i].Id == id) return Hechizos[i];
            return null;
        }

        /// <summary>
        /// An unknown id has no wait.
        /// </summary>
        public static float EsperaDe(string id) { var h = Buscar(id); return h != null ? h.Espera : 0f; }
        public static bool AUno(string id) { var h = Buscar(id); return h != null && h.AUno; }

        /// <summary>El mejor hechizo de ese tipo que ya sabe y tiene listo; null si ninguno.</summary>
        public static string Mejor(Tipo tipo, int nivel, IDictionary<string, float> listoEn, float ahora)
        {
            return Elegir(tipo, nivel, listoEn, ahora, false);
        }

        /// <summary>Como Mejor, pero solo los de protección que van a un solo objetivo.</summary>
        public static string MejorPropia(int nivel, IDictionary<string, float> listoEn, float ahora)
        {
            return Elegir(Tipo.Proteccion, nivel, listoEn, ahora, true);
        }

        private static string Elegir(Tipo tipo, int nivel, IDictionary<string, float> listoEn, float ahora, bool soloAUno)
        {
            string mejor = null;
            int mejorNivel = -1;
            for (int i = 0; i < Hechizos.Length; i++)
            {
                var h = Hechizos[i];
                if (h.Tipo != tipo) continue;
                if (soloAUno && !h.AUno) continue;
                // The strict <= keeps the first spell found at a level. At level 3, Proteccion
                // picks barrera_sagrada over piel_piedra, and escudo_grupo over resistencia.
                if (h.Nivel > nivel || h.Nivel <= mejorNivel) continue;
                float fin;
                // A spell is blocked only while ahora is before its stored ready time. With no
                // entry, or a null map, the spell counts as ready.
                if (listoEn != null && listoEn.TryGetValue(h.Id, out fin) && ahora < fin) continue;
                mejor = h.Id;
                mejorNivel = h.Nivel;
            }
            return mejor;
        }

        /// <summary>
        /// Lo que el compañero lanza en su ratito libre, o null. Curar primero (en grupo si
        /// hay varios heridos); luego purificar si nadie está grave; y lo de proteger solo en pelea.
        /// </summary>
        public static string Decidir(int nivel, int heridos, bool hayGrave, int conEstadoMalo, bool enCombate, IDictionary<string, float> listoEn, float ahora)
        {
            // With 2 or more wounded, a group heal comes first. If none is ready, the code falls
            // through to a single-target heal.
            if (heridos >= HeridosParaGrupo)
            {
                string g = Mejor(Tipo.CuraGrupo, nivel, listoEn, ahora);
                if (g != null) return g;
            }
            if (heridos > 0)
            {
                string u = Mejor(Tipo.CuraUno, nivel, listoEn, ahora);
                if (u != null) return u;
            }
            // Purifying waits while anyone is grave, even when no heal was ready.
            if (conEstadoMalo > 0 && !hayGrave)
            {
                string p = Mejor(Tipo.Purificar, nivel, listoEn, ahora);
                if (p != null) return p;
            }
            // Outside combat, protection is never cast, so the result is null.
            if (!enCombate) return null;
            return Mejor(Tipo.Proteccion, nivel, listoEn, ahora);
        }

        public const float Herido = 0.6f;
        public const float Grave = 0.35f;
        public const int HeridosParaGrupo = 2;
    }
}
