using UnityEngine;

namespace PRIRONOR.Core.Modelos
{
    /// <summary>
    /// Una malla que va bajo una capa: los vértices de la espalda (del torso arriba) que asoman
    /// hasta el plano de la capa se hunden un poco hacia delante, para que la tela los tape.
    /// </summary>
    public static class HundirBajoCapa
    {
        /// <summary>Grosor de la capa, en metros del mundo.</summary>
        public const float Grosor = 0.03f;

        /// <summary>
        /// <paramref name="adelante"/> y <paramref name="arriba"/>: ejes del personaje en el espacio
        /// de la malla; <paramref name="escala"/>: escala del cuerpo. Devuelve cuántos vértices se hundieron.
        /// </summary>
        public static int Aplicar(Mesh malla, Transform[] huesos, Vector3 adelante, Vector3 arriba, float escala)
        {
            if (malla == null || adelante == Vector3.zero) return 0;
            Vector3[] v = malla.vertices;
            if (v == null || v.Length == 0) return 0;
            adelante = adelante.normalized;
            arriba = arriba == Vector3.zero ? Vector3.up : arriba.normalized;
            float grosor = Grosor / (escala > 0f ? escala : 1f);

            Vector3 centro = malla.bounds.center;
            float espalda = float.MaxValue;
            foreach (Vector3 p in v) espalda = Mathf.Min(espalda, Vector3.Dot(p - centro, adelante));

            int n = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 d = v[i] - centro;
                if (Vector3.Dot(d, arriba) < 0f) continue;
                float fondo = Vector3.Dot(d, adelante) - espalda;
                if (fondo >= grosor) continue;
                v[i] += adelante * (grosor - fondo);
                n++;
            }
            if (n > 0) { malla.vertices = v; malla.RecalculateBounds(); }
            return n;
        }
    }
}
