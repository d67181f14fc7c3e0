using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Core.Planos
{

    /// <summary>
    /// Reglas puras de la impresora y catálogo 3D: parseo con tolerancia a «sucio» (.blueprint, .vbuild),
    /// generación de .blueprint, y centrado/cálculo matemático del plano. Sin Unity ni prefabs: testeable.
    /// </summary>
    public static class PlanoRules
    {
        /// <summary>Tope de piezas leídas por plano.</summary>
        public const int MaxPiezas = 4000;

        /// <summary>Margen entre el borde de la formación y el primer plano, en metros, al pegar en su sitio guardado.</summary>
        private const float MargenHueco = 2.5f;

        /// <summary>Direcciones que se prueban alrededor de la formación al buscar un sitio libre (16 = cada 22,5°).</summary>
        private const int DireccionesHueco = 16;

        /// <summary>Altura máxima (metros respecto al suelo) para que una pieza se considere planta baja.</summary>
        public const float AlturaPlantaBaja = 0.6f;

        /// <summary>Cuánto se hunde el plano bajo el suelo real más alto de su planta baja.</summary>
        public const float Hundir = 0.15f;

        /// <summary>Hueco mínimo bajo la base para poner pilares/escaleras. Por debajo se da por <i>hundida</i> la
        /// pieza (terreno que sube por dentro del plano) y se omite: ahí encaja solo.</summary>
        public const float HuecoMin = 0.3f;

        /// <summary>Separación mínima entre columnas de pilares (metros) bajo la planta baja del plano.</summary>
        public const float SeparacionPilares = 1.4f;

        /// <summary>Hueco mínimo que salva una escalera.</summary>
        public const float HuecoEscalera = 0.5f;

        /// <summary>Separación mínima entre el punto de salida de una puerta y las piezas de alrededor.</summary>
        public const float SalidaPuerta = 0.35f;

        /// <summary>Tope de pilares apilados por columna.</summary>
        public const int MaxPilares = 12;

        /// <summary>Escalones máximos de una escalera que no alcanza el suelo.</summary>
        public const int MaxEscalones = 20;

        /// <summary>
        /// Uses invariant culture with NumberStyles.Float. "1.5" reads as 1.5, but "1,5", NaN and
        /// infinities give the default.
        /// </summary>
        private static float F(string s, float defecto)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v)
                ? v
                : defecto;
        }

        /// <summary>Texto invariante (punto decimal) para no romperse en alemán/francés al guardar.</summary>
        private static string S(float v)
        {
            // At most five decimals, with trailing zeros dropped: 1.234567 becomes "1.23457" and 2
            // becomes "2".
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        // ---------------- Parseo ----------------

        /// <summary>
        /// Lee un .blueprint: «nombre;categoria;x;y;z;qx;qy;qz;qw;info;sx;sy;sz» por línea, cabecera «#». Sin las
        /// 13 columnas la escala es 1. Tolerante a CRLF, BOM, líneas en blanco y campos rotos.
        /// </summary>
        public static List<PiezaPlano> LeerBlueprint(string texto)
        {
            List<PiezaPlano> piezas = new List<PiezaPlano>();
            if (string.IsNullOrEmpty(texto))
            {
                return piezas;
            }
            string[] lineas = texto.Split('\n');
            // Lines beyond MaxPiezas pieces are not read at all.
            for (int i = 0; i < lineas.Length && piezas.Count < MaxPiezas; i++)
            {
                // Trim also removes the '\r' left by CRLF endings.
                string l = lineas[i].Trim();
                if (l.Length == 0 || l[0] == '#')
                {
                    continue; // cabeceras (#Name:, #SnapPoints…) y vacías
                }
                string[] c = l.Split(';');
                if (c.Length < 9 || c[0].Trim().Length == 0)
                {
                    continue; // hacen falta al menos 9 columnas y un nombre
                }
                PiezaPlano p = new PiezaPlano();
                p.Nombre = LimpiarNombre(c[0]);
                p.Categoria = c[1];
                p.Px = F(c[2], 0);
                p.Py = F(c[3], 0);
                p.Pz = F(c[4], 0);
                p.Rx = F(c[5], 0);
                p.Ry = F(c[6], 0);
                p.Rz = F(c[7], 0);
                // Missing or broken fields become 0, except qw, which becomes 1, so a fully broken
                // rotation normalizes to identity.
                p.Rw = F(c[8], 1);
                // Info is the raw tenth column, kept as written.
                p.Info = c.Length > 9 ? c[9] : "";
                // Scale is read only when all 13 columns are present. With 10 to 12 columns it
                // stays 1.
                p.Sx = c.Length > 12 ? F(c[10], 1) : 1f;
                p.Sy = c.Length > 12 ? F(c[11], 1) : 1f;
                p.Sz = c.Length > 12 ? F(c[12], 1) : 1f;
                Normalizar(ref p);
                piezas.Add(p);
            }
            return piezas;
        }

        /// <summary>
        /// Lee un .vbuild: «prefab qx qy qz qw px py pz», 8 campos por línea separados por espacios.
        /// </summary>
        public static List<PiezaPlano> LeerVbuild(string texto)
        {
            List<PiezaPlano> piezas = new List<PiezaPlano>();
            if (string.IsNullOrEmpty(texto))
            {
                return piezas;
            }
            string[] lineas = texto.Split('\n');
            for (int i = 0; i < lineas.Length && piezas.Count < MaxPiezas; i++)
            {
                // Only spaces separate fields. A line needs at least eight, and any beyond that
                // are ignored. Trim strips the CR of CRLF.
                string[] c = lineas[i].Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (c.Length < 8)
                {
                    continue;
                }
                PiezaPlano p = new PiezaPlano();
                p.Nombre = LimpiarNombre(c[0]);
                p.Categoria = "";
                p.Info = "";
                // In this format rotation comes before position, the reverse of .blueprint.
                p.Rx = F(c[1], 0);
                p.Ry = F(c[2], 0);
                p.Rz = F(c[3], 0);
                p.Rw = F(c[4], 1);
                p.Px = F(c[5], 0);
                p.Py = F(c[6], 0);
                p.Pz = F(c[7], 0);
                p.Sx = p.Sy = p.Sz = 1f; // el .vbuild no guarda escala

                Normalizar(ref p);
                piezas.Add(p);
            }
            return piezas;
        }

        /// <summary>
        /// Genera un .blueprint completo: las cabeceras y una pieza por línea con 13 columnas.
        /// Es el mismo formato que lee LeerBlueprint.
        /// </summary>
        public static string Escribir(List<PiezaPlano> piezas, string nombre, string autor)
        {
            StringBuilder sb = new StringBuilder();
            // A null name or author is written as empty.
            sb.Append("#Name:").Append(nombre ?? "").Append('\n');
            sb.Append("#Creator:").Append(autor ?? "").Append('\n');
            sb.Append("#Description:\"PRIRONOR\"\n");
            sb.Append("#Category:Misc\n");
            sb.Append("#SnapPoints\n");
            sb.Append("#Terrain\n");
            sb.Append("#Pieces\n");
            for (int i = 0; piezas != null && i < piezas.Count; i++)
            {
                PiezaPlano p = piezas[i];
                if (string.IsNullOrEmpty(p.Nombre) || p.Nombre.IndexOf(';') >= 0)
                {
                    continue; // sin nombre o con «;» rompería la línea
                }
                // Empty Info is written as two double quotes. Info and category are written as
                // given, so they must not hold ';' or line breaks (see TextoSeguro).
                sb.Append(p.Nombre).Append(';')
                    .Append(string.IsNullOrEmpty(p.Categoria) ? "Misc" : p.Categoria).Append(';')
                    .Append(S(p.Px)).Append(';').Append(S(p.Py)).Append(';').Append(S(p.Pz)).Append(';')
                    .Append(S(p.Rx)).Append(';').Append(S(p.Ry)).Append(';').Append(S(p.Rz)).Append(';').Append(S(p.Rw)).Append(';')
                    .Append(string.IsNullOrEmpty(p.Info) ? "\"\"" : p.Info).Append(';')
                    .Append(S(p.Sx)).Append(';').Append(S(p.Sy)).Append(';').Append(S(p.Sz)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>True si la altura de la pieza respecto al plano cabe entre el suelo (hundido) y un techo razonable.</summary>
        public static bool DentroAltura(float y, float abajo, float arriba)
        {
            // Both bounds are inclusive. abajo is a depth, so abajo 1 accepts y down to -1.
            return y >= -abajo && y <= arriba;
        }

        // ---------------- Centrado del plano (solo matemática, sin Unity) ----------------

        /// <summary>Centra solo X y Z (para los planos pegados: su altura viene del suelo, no de la pieza más baja).</summary>
        public static void CentrarHorizontal(List<PiezaPlano> piezas)
        {
            if (piezas == null || piezas.Count == 0)
            {
                return;
            }
            // Sums are kept in double to hold precision across up to 4000 pieces. Px 0 and 4 give
            // centre 2, leaving -2 and 2. Py is left untouched.
            double acX = 0, acZ = 0;
            for (int i = 0; i < piezas.Count; i++) { acX += piezas[i].Px; acZ += piezas[i].Pz; }
            float cx = (float)(acX / piezas.Count), cz = (float)(acZ / piezas.Count);
            for (int i = 0; i < piezas.Count; i++)
            {
                PiezaPlano p = piezas[i];
                p.Px -= cx;
                p.Pz -= cz;
                piezas[i] = p;
            }
        }

        /// <summary>Centra X y Z en la media de las piezas y deja la pieza más baja a altura 0.</summary>
        public static void Centrar(List<PiezaPlano> piezas)
        {
            if (piezas == null || piezas.Count == 0)
            {
                return;
            }

            // X and Z are centred on the mean, not on the bounding box. Py 1.5 and 3 become 0 and
            // 1.5.
            double acumX = 0, acumZ = 0;
            float minY = float.MaxValue;

            for (int i = 0; i < piezas.Count; i++)
            {
                acumX += piezas[i].Px;
                acumZ += piezas[i].Pz;
                minY = Math.Min(minY, piezas[i].Py);
            }

            float cx = (float)(acumX / piezas.Count);
            float cz = (float)(acumZ / piezas.Count);

            for (int i = 0; i < piezas.Count; i++)
            {
                PiezaPlano p = piezas[i];
                p.Px -= cx;
                p.Py -= minY;
                p.Pz -= cz;
                piezas[i] = p;
            }
        }

        // ---------------- Corro: un trazo de refuerzo del generador 3D ----------------

        /// <summary>
        /// Pieza suelta en coordenadas de plano: a «distancia» del centro en la dirección de «angulo»,
        /// girada según el ángulo; con «miraAlCentro» gira media vuelta más.
        /// </summary>
        public static PiezaPlano EnCorro(string prefab, float angulo, float distancia, bool miraAlCentro)
        {
            double rad = angulo * Math.PI / 180d;
            // Angle 0 points to +Z and 90 to +X: with distancia 5 and angulo 90, the piece is at x
            // 5, z 0.
            float x = (float)(Math.Sin(rad) * distancia);
            float z = (float)(Math.Cos(rad) * distancia);

            // Pilar/árbol mirado al centro -> medio giro respecto del ángulo del trazo.
            double yaw = (miraAlCentro ? angulo + 180f : angulo) * Math.PI / 360d;
            PiezaPlano p = new PiezaPlano();
            p.Nombre = prefab;
            p.Categoria = "Misc";
            p.Info = "";
            p.Px = x;
            p.Py = 0f;
            p.Pz = z;
            p.Rx = 0f;
            // yaw is already half the angle (divided by 360), as a Y-axis quaternion needs. Angulo
            // 90 gives Ry = Rw ≈ 0.7071, a 90° turn.
            p.Ry = (float)Math.Sin(yaw);
            p.Rz = 0f;
            p.Rw = (float)Math.Cos(yaw);
            p.Sx = 1f;
            p.Sy = 1f;
            p.Sz = 1f;
            return p;
        }

        /// <summary>
        /// Sitio libre junto a una formación: de dieciséis direcciones a dos distancias del borde,
        /// el punto que queda más lejos de todas sus piezas.
        /// </summary>
        public static void SitioLibre(List<PiezaPlano> piezas, out float x, out float z)
        {
            // Null or empty input gives radius 0. With no pieces to measure, the first candidate
            // wins: x 0, z 2.5.
            float rMio = piezas != null && piezas.Count > 0 ? Radio(piezas) : 0f;

            x = 0f;
            z = -(rMio + MargenHueco);
            float mejor = -1f; // la mayor distancia mínima a las piezas de cada sitio: maximizar
            // Two rings are tried: MargenHueco beyond the radius, then 1.5 m further out.
            for (int rigor = 0; rigor < 2; rigor++)
            {
                for (int i = 0; i < DireccionesHueco; i++)
                {
                    double rad = i * 2d * Math.PI / DireccionesHueco;
                    float dist = rMio + MargenHueco + rigor * 1.5f;
                    float px = (float)(Math.Sin(rad) * dist);
                    float pz = (float)(Math.Cos(rad) * dist);
                    float minDist = float.MaxValue;
                    for (int k = 0; piezas != null && k < piezas.Count; k++)
                    {
                        float dx = piezas[k].Px - px, dz = piezas[k].Pz - pz;
                        // Squared distances are compared, since only their order matters.
                        minDist = Math.Min(minDist, dx * dx + dz * dz);
                    }
                    // A candidate must beat the best by more than 0.01, so on near-ties the
                    // earlier direction and the inner ring win.
                    if (minDist > mejor + 0.01f)
                    {
                        mejor = minDist;
                        x = px;
                        z = pz;
                    }
                }
            }
        }

        /// <summary>Radio horizontal del plano: distancia al origen de la pieza más lejana.</summary>
        public static float Radio(List<PiezaPlano> piezas)
        {
            float rMio = 0f;
            for (int i = 0; piezas != null && i < piezas.Count; i++)
            {
                // Measured from the plan origin, so it is the true radius only after centring.
                rMio = Math.Max(rMio, (float)Math.Sqrt(piezas[i].Px * piezas[i].Px + piezas[i].Pz * piezas[i].Pz));
            }

            return rMio;
        }

        /// <summary>
        /// Cuántos pilares de «<paramref name="alto"/>» hacen falta para llegar al suelo desde un
        /// hueco de «<paramref name="hueco"/>», con margen para enterrarlo y como mucho <see cref="MaxPilares"/>.
        /// 0 si el suelo queda demasiado cerca o hundido (ahí no hay nada que sostener).
        /// </summary>
        public static int Pilares(float hueco, float alto)
        {
            if (hueco <= HuecoMin || alto <= 0.05f)
            {
                return 0;
            }

            // hueco 3 and alto 2 give ceil(3.3 / 2) = 2 pillars. The extra HuecoMin buries the
            // bottom one. A hueco of 0.3 or less gives 0.
            return Math.Min(MaxPilares, (int)Math.Ceiling((hueco + HuecoMin) / alto));
        }

        /// <summary>Pilares de piedra probados por orden: el primero con prefab en el juego gana.</summary>
        public static readonly string[] PilaresPiedra = { "stone_pillar", "wood_pole2", "wood_pole" };

        /// <summary>Pilares de madera probados por orden.</summary>
        public static readonly string[] PilaresMadera = { "wood_pole2", "stone_pillar", "wood_pole" };

        /// <summary>Escaleras de piedra probadas: stone_stair y luego wood_stair.</summary>
        public static readonly string[] EscalerasPiedra = { "stone_stair", "wood_stair" };

        /// <summary>Escaleras de madera probadas.</summary>
        public static readonly string[] EscalerasMadera = { "wood_stair", "stone_stair" };

        /// <summary>
        /// El plano es de piedra si más de la mitad de sus piezas son de piedra: manda el material que se usa de verdad.
        /// </summary>
        public static bool EsPiedra(List<PiezaPlano> piezas)
        {
            int piedra = 0;
            for (int i = 0; piezas != null && i < piezas.Count; i++)
            {
                // Any name containing "stone", in any case, counts.
                if (piezas[i].Nombre != null && piezas[i].Nombre.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    piedra++;
                }
            }

            // Strictly more than half: 5 stone pieces out of 10 count as wood. A null list gives
            // false.
            return piezas != null && piedra * 2 > piezas.Count;
        }

        /// <summary>Ángulo de giro sumando pasos de 22,5° sobre el actual, siempre en [0;360).</summary>
        public static float Girar(float giro, int pasos)
        {
            // C# % keeps the sign of the left side, hence the correction: 0 with -1 step gives
            // -22.5, returned as 337.5. 350 with 1 step gives 12.5.
            float g = (giro + pasos * 22.5f) % 360f;
            return g < 0f ? g + 360f : g;
        }

        // ---------------- Texto y nombres ----------------

        /// <summary>
        /// Texto o comentario de usuario seguros para el .blueprint: sin «;» ni saltos de línea, como mucho 200 caracteres.
        /// </summary>
        public static string TextoSeguro(string t)
        {
            if (string.IsNullOrEmpty(t))
            {
                return "";
            }

            // Replacements run before Trim, so a trailing line break is removed too. The cut at
            // 200 counts UTF-16 chars.
            t = t.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return t.Length <= 200 ? t : t.Substring(0, 200);
        }

        /// <summary>
        /// Nombre interno del prefab: fuera el «(Clone)» y cualquier sufijo entre paréntesis del juego,
        /// que harían fallar el GetPrefab al pegar.
        /// </summary>
        public static string LimpiarNombre(string n)
        {
            if (n == null)
            {
                return "";
            }

            n = n.Trim();
            int i = n.IndexOf('(');
            // The name is cut at the first '(' only when it is not the first char.
            // "wood_wall(Clone)" and "wood_wall (1)" give "wood_wall", while "(x)" stays as is.
            return (i > 0 ? n.Substring(0, i) : n).Trim();
        }

        /// <summary>
        /// Nombre seguro para archivo: solo letras Unicode, números, guion alto y guion bajo, máximo 64 caracteres.
        /// </summary>
        public static string NombreArchivo(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            string s = n.Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Other chars are dropped, not replaced, so input with only symbols or spaces
                // gives empty text.
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                {
                    sb.Append(c);
                }
            }

            return sb.Length <= 64 ? sb.ToString() : sb.ToString(0, 64);
        }

        /// <summary>Cuaternión normalizado; si viene a cero o corrupto, rotación identidad.</summary>
        private static void Normalizar(ref PiezaPlano p)
        {
            // Computed in double. A zero vector becomes identity instead of being divided by zero,
            // and (0,0,0,2) becomes (0,0,0,1).
            double m = Math.Sqrt(p.Rx * p.Rx + p.Ry * p.Ry + p.Rz * p.Rz + p.Rw * p.Rw);
            if (m < 1e-6)
            {
                p.Rx = p.Ry = p.Rz = 0f;
                p.Rw = 1f;
                return;
            }
            p.Rx = (float)(p.Rx / m);
            p.Ry = (float)(p.Ry / m);
            p.Rz = (float)(p.Rz / m);
            p.Rw = (float)(p.Rw / m);
        }
    }
}
