using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PRIRONOR.Core.Modelos
{
    /// <summary>
    /// Los ficheros de texto de rig (registros POSE, B, J, V, T…): valen tal cual o
    /// comprimidos en «.gz» al lado, con el mismo nombre.
    /// </summary>
    public static class RigTexto
    {
        /// <summary>¿Está el fichero, tal cual o en «.gz»?</summary>
        public static bool Existe(string ruta)
            => !string.IsNullOrEmpty(ruta) && (File.Exists(ruta) || File.Exists(ruta + ".gz"));

        /// <summary>Sus líneas; del «.gz» si está, descomprimidas al leer.</summary>
        public static IEnumerable<string> Lineas(string ruta)
        {
            if (string.IsNullOrEmpty(ruta)) yield break;
            if (File.Exists(ruta + ".gz"))
            {
                using (var fichero = File.OpenRead(ruta + ".gz"))
                using (var gz = new GZipStream(fichero, CompressionMode.Decompress))
                using (var lector = new StreamReader(gz))
                {
                    string linea;
                    while ((linea = lector.ReadLine()) != null) yield return linea;
                }
                yield break;
            }
            if (!File.Exists(ruta)) yield break;
            foreach (string linea in File.ReadLines(ruta)) yield return linea;
        }
    }
}
