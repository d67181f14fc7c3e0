/*
 * Default layout of the guild port in local coordinates. Positive z runs out along the pier, and
 * negative z is the shore plaza whose centre sits at PlazaZ. Defecto lists the pieces, and Pieza
 * turns a yaw in degrees into the quaternion stored in each PiezaPlano.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Mundo
{
    /// <summary>
    /// El puerto del gremio: un muelle de tablones mar adentro y una plaza junto a la
    /// orilla con los servicios del gremio.
    /// </summary>
    public static class PuertoRules
    {
        /// <summary>
        /// Name under which the port plan is loaded and registered as embedded.
        /// </summary>
        public const string NombrePlano = "puerto_gremio";
        public const float AltoMuelle = 0.4f;
        public const int TramosMuelle = 9;
        public const float AnchoTabla = 2f;
        /// <summary>
        /// The plaza centre is the port's core; the shield, terrain and template marking are placed
        /// there.
        /// </summary>
        public const float PlazaZ = -7f;
        public const float RadioPlaza = 8f;

        public static List<PiezaPlano> Defecto()
        {
            List<PiezaPlano> plano = new List<PiezaPlano>();
            for (int tramo = 0; tramo < TramosMuelle; tramo++)
            {
                // Boards run from z = 2 (tramo 0) to z = 18 (tramo 8), two side by side at x = ±1.
                float z = AnchoTabla * (tramo + 1);
                plano.Add(Pieza("wood_floor", -1f, AltoMuelle, z, 0f));
                plano.Add(Pieza("wood_floor", 1f, AltoMuelle, z, 0f));
            }
            // Posts at z = 1, 5, 9, 13 and 17 on both sides, 1.6 m below ground level.
            for (float z = 1f; z <= 18f; z += 4f)
            {
                plano.Add(Pieza("wood_pole2", -2f, -1.6f, z, 0f));
                plano.Add(Pieza("wood_pole2", 2f, -1.6f, z, 0f));
            }

            // Punta del muelle.
            float punta = 18f;
            plano.Add(Pieza("piece_groundtorch_wood", -1.6f, 0.5f, punta, 0f));
            plano.Add(Pieza("piece_groundtorch_wood", 1.6f, 0.5f, punta, 0f));
            // The raft lies to one side of the pier, 3 m short of its tip.
            plano.Add(Pieza("Raft", 4.5f, 0f, punta - 3f, 0f));

            // Plaza en la orilla.
            plano.Add(Pieza("fire_pit", 0f, 0f, -4f, 0f));
            // These MT_ pieces are the ones the shield recovery code can use as anchors.
            plano.Add(Pieza("MT_TablonGremio", -5.5f, 0f, -8.5f, 45f));
            plano.Add(Pieza("MT_BuzonGremio", 5.5f, 0f, -8.5f, -45f));
            plano.Add(Pieza("piece_chest_wood", 6.5f, 0f, -3f, -90f));
            plano.Add(Pieza("MT_Gremio_barril", 6.5f, 0f, -1f, 0f));
            plano.Add(Pieza("MT_Banco", -6.5f, 0f, -0.5f, 90f));
            plano.Add(Pieza("piece_bench01", -2.5f, 0f, -6.5f, 30f));
            plano.Add(Pieza("piece_bench01", 2.5f, 0f, -6.5f, -30f));
            // The banner stands behind the plaza, 5 m past its centre at z = -12.
            plano.Add(Pieza("MT_EstandarteCampamento", 0f, 0f, -12f, 0f));
            plano.Add(Pieza("piece_groundtorch_wood", -3f, 0f, -0.5f, 0f));
            plano.Add(Pieza("piece_groundtorch_wood", 3f, 0f, -0.5f, 0f));
            return plano;
        }

        /// <summary>Una pieza del plano girada <paramref name="yaw"/> grados sobre el eje Y.</summary>
        public static PiezaPlano Pieza(string prefab, float x, float y, float z, float yaw)
        {
            // A rotation about Y by angle a has Ry = sin(a/2) and Rw = cos(a/2), and yaw·π/360 is
            // that half angle in radians. Yaw 90 gives π/4, so Ry = Rw ≈ 0.7071, and yaw 0 gives
            // the identity (0,0,0,1).
            double medio = yaw * Math.PI / 360d;
            return new PiezaPlano
            {
                Nombre = prefab,
                Categoria = "Misc",
                Info = "",
                Px = x,
                Py = y,
                Pz = z,
                Rx = 0f,
                Ry = (float)Math.Sin(medio),
                Rz = 0f,
                Rw = (float)Math.Cos(medio),
                Sx = 1f,
                Sy = 1f,
                Sz = 1f
            };
        }
    }
}
