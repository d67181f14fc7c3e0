/*
 * Una bolsa de frases: se sacan sin repetir hasta vaciarla, y entonces se vuelve a
 * llenar barajada (sin empezar por la última dicha). Lo dicho hace poco descansa,
 * salvo en las situaciones críticas, que siempre tienen algo que decir.
 */

using System;
using System.Collections.Generic;

namespace PRIRONOR.Dialogos
{
    public sealed class BolsaFrases
    {
        /// <summary>Segundos que descansa una frase ya dicha antes de poder repetirse.</summary>
        public const float Reposo = 120f;

        private readonly List<string> _claves;
        private readonly List<string> _pendientes = new List<string>();
        private readonly Dictionary<string, float> _dichaEn = new Dictionary<string, float>();
        private string _ultima;

        public BolsaFrases(IEnumerable<string> claves)
        {
            _claves = claves != null ? new List<string>(claves) : new List<string>();
        }

        /// <summary>La siguiente frase, o null si la bolsa no tiene ninguna que decir ahora.</summary>
        public string Sacar(float ahora, bool critica, Func<double> azar)
        {
            if (_claves.Count == 0) return null;
            if (_pendientes.Count == 0) Rellenar(azar);

            for (int i = _pendientes.Count - 1; i >= 0; i--)
            {
                string clave = _pendientes[i];
                float en;
                if (!critica && _dichaEn.TryGetValue(clave, out en) && ahora - en < Reposo) continue;

                _pendientes.RemoveAt(i);
                _dichaEn[clave] = ahora;
                _ultima = clave;
                return clave;
            }

            return null;
        }

        // Se sacan desde el final: la última de la lista es la primera en salir.
        private void Rellenar(Func<double> azar)
        {
            _pendientes.Clear();
            _pendientes.AddRange(_claves);
            for (int i = _pendientes.Count - 1; i > 0; i--)
            {
                int j = Math.Max(0, Math.Min(i, (int)(azar() * (i + 1))));
                string tmp = _pendientes[i];
                _pendientes[i] = _pendientes[j];
                _pendientes[j] = tmp;
            }

            int n = _pendientes.Count;
            if (n > 1 && _pendientes[n - 1] == _ultima)
            {
                _pendientes[n - 1] = _pendientes[0];
                _pendientes[0] = _ultima;
            }
        }
    }
}
