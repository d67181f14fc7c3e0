/*
 * Pure rules for recruit orders sent by mail: which ranks may be ordered, what shipping and totals
 * cost, how role surcharges apply, and when a delivery is due. It also saves an order to a
 * comma-separated string and restores it. Escribir and Leer work as a pair. Leer returns null for
 * any malformed or out-of-range field rather than half-filling a Pedido. One Pedido can carry
 * several recruits, which Entregado consumes from the front.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRIRONOR.Gremio.Correo
{
    public static class PedidoRules
    {
        public const float Espera = 900f;
        public const int EnvioMinimo = 20;
        public const float RadioEntrega = 80f;
        public const int RangosPorEncima = 1;
        public const int MaximoSolicitud = 3;

        /// <summary>
        /// Player rank is clamped at 0, raised by one and capped at 6. Rank 3 gives 4, rank 6 gives
        /// 6, and rank -2 gives 1.
        /// </summary>
        public static int RangoMaximo(int rangoJugador)
        {
            return Math.Min(6, Math.Max(0, rangoJugador) + RangosPorEncima);
        }

        public static bool PuedePedir(int rangoPedido, int rangoJugador)
        {
            return rangoPedido >= 0 && rangoPedido <= RangoMaximo(rangoJugador);
        }

        /// <summary>
        /// Shipping is half the contract by integer division, but never below EnvioMinimo. Contract
        /// 30 gives 20 and contract 100 gives 50, so Total(100) is 150.
        /// </summary>
        public static int Envio(int contrato)
        {
            return Math.Max(EnvioMinimo, contrato / 2);
        }

        public static int Total(int contrato)
        {
            return contrato + Envio(contrato);
        }

        public static int TotalCompania(int contrato, int cantidad)
        {
            // Only 1 to MaximoSolicitud recruits are priced; any other count gives 0. The
            // multiplication is done in long and capped at int.MaxValue: Total 150 times 3 gives
            // 450.
            return cantidad >= 1 && cantidad <= MaximoSolicitud
                ? (int)Math.Min(int.MaxValue, (long)Total(contrato) * cantidad)
                : 0;
        }

        private static readonly float[] PrecioRol = { 1.10f, 1.20f, 1.30f, 1.40f, 1.15f };

        public static int ConRol(int contrato, int rol)
        {
            // Roles out of range, including -1, leave the price unchanged. Otherwise the result
            // rounds up: contract 15 with role 0 gives 16.5, which becomes 17.
            return rol < 0 || rol >= PrecioRol.Length
                ? contrato
                : (int)Math.Ceiling(contrato * PrecioRol[rol]);
        }

        public static int TotalSolicitud(IList<int> contratos)
        {
            // Works like TotalCompania, but each recruit has its own contract: {100, 30} gives 150
            // + 50 = 200. A null or empty list, or more than MaximoSolicitud entries, gives 0.
            if (contratos == null || contratos.Count < 1 || contratos.Count > MaximoSolicitud)
            {
                return 0;
            }

            long total = 0;
            foreach (int c in contratos)
            {
                total += Total(c);
            }

            return (int)Math.Min(int.MaxValue, total);
        }

        // Codificación del estado guardado: `Rango,Llega,X,Y,Z,Cantidad[,Rangos][,rRoles]`
        public static string Escribir(Pedido p)
        {
            if (p == null)
            {
                return "";
            }

            string texto = string.Join(",", new[]
            {
                p.Rango.ToString(CultureInfo.InvariantCulture),
                p.Llega.ToString("R", CultureInfo.InvariantCulture),
                p.X.ToString("R", CultureInfo.InvariantCulture),
                p.Y.ToString("R", CultureInfo.InvariantCulture),
                p.Z.ToString("R", CultureInfo.InvariantCulture),
                p.Cantidad.ToString(CultureInfo.InvariantCulture)
            });
            // Per-recruit ranks are written, joined by '|', only when there is one per recruit;
            // otherwise the count field ends the string.
            string llegadas = p.Rangos != null && p.Rangos.Count == p.Cantidad
                ? "," + string.Join("|", p.Rangos.ConvertAll(x => x.ToString(CultureInfo.InvariantCulture)).ToArray())
                : "";
            // Roles are written after an 'r' marker only when there is one per recruit and at
            // least one is not -1. A list of all -1 is dropped and reads back as null, and
            // RolSiguiente reports -1 either way. Example: 2,1500.5,x,y,z,2,2|3,r0|-1.
            string roles = p.Roles != null && p.Roles.Count == p.Cantidad && p.Roles.Exists(x => x >= 0)
                ? ",r" + string.Join("|", p.Roles.ConvertAll(x => x.ToString(CultureInfo.InvariantCulture)).ToArray())
                : "";
            return texto + llegadas + roles;
        }

        public static Pedido Leer(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            List<int> roles = null;
            // The roles segment is always last, so it is found from the final comma and cut off
            // before the fixed fields are split.
            int marcaRoles = s.LastIndexOf(',');
            if (marcaRoles > 0 && marcaRoles + 1 < s.Length && s[marcaRoles + 1] == 'r')
            {
                roles = new List<int>();
                foreach (string t in s.Substring(marcaRoles + 2).Split('|'))
                {
                    if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) || r < -1 || r > 4)
                    {
                        return null;
                    }

                    roles.Add(r);
                }

                s = s.Substring(0, marcaRoles);
            }

            string[] partes = s.Split(',');
            if (partes.Length < 5 || partes.Length > 7)
            {
                return null;
            }

            CultureInfo invariante = CultureInfo.InvariantCulture;
            if (!int.TryParse(partes[0], NumberStyles.Integer, invariante, out int rango)
                || !double.TryParse(partes[1], NumberStyles.Float, invariante, out double llega)
                || !float.TryParse(partes[2], NumberStyles.Float, invariante, out float x)
                || !float.TryParse(partes[3], NumberStyles.Float, invariante, out float y)
                || !float.TryParse(partes[4], NumberStyles.Float, invariante, out float z)
                || rango < 0
                || rango > 6
                || double.IsNaN(llega)
                || float.IsNaN(x)
                || float.IsNaN(y)
                || float.IsNaN(z))
            {
                return null;
            }

            int cantidad = 1;
            // A string with only five fields reads as a single recruit.
            if (partes.Length >= 6)
            {
                if (!int.TryParse(partes[5], out cantidad) || cantidad < 1 || cantidad > MaximoSolicitud)
                {
                    return null;
                }
            }

            List<int> rangos = null;
            if (partes.Length == 7)
            {
                rangos = new List<int>();
                foreach (string texto in partes[6].Split('|'))
                {
                    if (!int.TryParse(texto, NumberStyles.Integer, invariante, out int rango_reclutado)
                        || rango_reclutado < 0
                        || rango_reclutado > 6)
                    {
                        return null;
                    }

                    rangos.Add(rango_reclutado);
                }

                if (rangos.Count != cantidad)
                {
                    return null;
                }

                // With a rank list, its first entry replaces the first field as the current rank,
                // matching the front-first order that Entregado uses.
                rango = rangos[0];
            }

            // Parsing accepts infinities, so they are rejected here, together with a negative
            // arrival time.
            if (double.IsInfinity(llega) || llega < 0 || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
            {
                return null;
            }

            // A single role is copied to every recruit, so r1 with count 3 becomes 1,1,1. Any
            // other count mismatch makes the whole string invalid.
            if (roles != null && roles.Count == 1 && cantidad > 1)
            {
                while (roles.Count < cantidad)
                {
                    roles.Add(roles[0]);
                }
            }

            return roles == null || roles.Count == cantidad
                ? new Pedido { Rango = rango, Rangos = rangos, Roles = roles, Llega = llega, X = x, Y = y, Z = z, Cantidad = cantidad }
                : null;
        }

        /// <summary>
        /// A saved order. Rango is the rank of the next recruit. Rangos and Roles hold one entry
        /// per remaining recruit, or are null. Toca compares Llega with the current time, and X, Y,
        /// Z is a position.
        /// </summary>
        public sealed class Pedido
        {
            public int Rango;
            public List<int> Rangos;
            public List<int> Roles; // -1: sin puesto
            public int RolSiguiente => Roles != null && Roles.Count > 0 ? Roles[0] : -1;

            /// <summary>
            /// Marks the front recruit as delivered: the count drops and the first role and rank
            /// are removed. When the last rank is removed, Rango keeps its previous value.
            /// </summary>
            public void Entregado()
            {
                Cantidad--;
                if (Roles != null && Roles.Count > 0)
                {
                    Roles.RemoveAt(0);
                }
                if (Rangos == null || Rangos.Count == 0)
                {
                    return;
                }

                Rangos.RemoveAt(0);
                if (Rangos.Count > 0)
                {
                    Rango = Rangos[0];
                }
            }
            public double Llega;
            public float X;
            public float Y;
            public float Z;
            public int Cantidad = 1;
        }

        /// <summary>
        /// Adds the part of the day still left to ahora: ahora 1000, duracion 1800 and fraccion
        /// 0.25 give 1000 + 1800 × 0.75 = 2350. An invalid or negative ahora gives 0. A day shorter
        /// than 60, or invalid, becomes 1800, and fraccion is clamped to 0..1.
        /// </summary>
        public static double SiguienteDia(double ahora, double duracion, double fraccion)
        {
            if (double.IsNaN(ahora) || double.IsInfinity(ahora) || ahora < 0)
            {
                return 0;
            }

            if (double.IsNaN(duracion) || double.IsInfinity(duracion) || duracion < 60)
            {
                duracion = 1800;
            }

            if (double.IsNaN(fraccion) || double.IsInfinity(fraccion))
            {
                fraccion = 0;
            }

            return ahora + duracion * (1 - Math.Max(0, Math.Min(1, fraccion)));
        }

        /// <summary>
        /// An order is due once the current time reaches its arrival time; a null order is never
        /// due.
        /// </summary>
        public static bool Toca(Pedido p, double ahora)
        {
            return p != null && ahora >= p.Llega;
        }
    }
}
