using System;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Viajes
{
    /// <summary>Matemática pura de los círculos de teletransporte.</summary>
    public static class CirculosRules
    {
        /// <summary>Días de juego de una semana.</summary>
        public const int DiasSemana = 7;

        /// <summary>Máximo de etapas del círculo antiguo (el 5 = la final).</summary>
        public const int Etapas = 5;

        /// <summary>Prefab del estandarte del gremio.</summary>
        public const string PrefabEstandarte = "MT_EstandarteGuardia";

        /// <summary>Radio del templo y del anillo de velas (la zona Limpiar).</summary>
        public const float MargenTemplo = 6f;

        /// <summary>Viajeros que llegan una semana a un círculo y si ha sido floja, normal o
        /// con cola; un número estable por semana.</summary>
        public static int ViajerosSemana(int semillaMundo, long semana, int circulo,
                                         out Demanda demanda)
        {
            // The * binds tighter than ^, so each input is multiplied and then XORed. uint
            // arithmetic wraps, so the same seed, week and circle always give the same number.
            uint raiz = (uint)semillaMundo * 0x9E3779B1u ^ (uint)semana * 0x85EBCA77u
                        ^ (uint)circulo * 0xC2B2AE35u;
            raiz = (raiz ^ (raiz >> 15)) * 0x85EBCA77u;
            raiz ^= raiz >> 13;
            // dado (0–99) picks the band and sorteo (0–999, from higher bits) picks within it.
            // Below 25 is Baja with 2–6 travellers, 25–74 is Normal with 7–14, and 75–99 is Alta
            // with 15–30. For example, with sorteo 123 the result is 5, 10 or 26.
            int dado = (int)(raiz % 100u);
            int sorteo = (int)((raiz >> 8) % 1000u);
            if (dado < 25)
            {
                demanda = Demanda.Baja;
                return 2 + sorteo % 5;
            }
            if (dado < 75)
            {
                demanda = Demanda.Normal;
                return 7 + sorteo % 8;
            }
            demanda = Demanda.Alta;
            return 15 + sorteo % 16;
        }

        /// <summary>Renta de la semana: viajeros × tarifa × porcentaje del reparto.</summary>
        public static int RentaSemana(int viajeros, int tarifa, int porcentaje)
        {
            // Any zero or negative input gives 0.
            if (viajeros <= 0 || tarifa <= 0 || porcentaje <= 0)
            {
                return 0;
            }
            // The product is taken in long and truncated by the integer division, then capped at
            // int.MaxValue. For example, 7 × 3 × 50 = 1050 gives 10.
            long renta = (long)viajeros * tarifa * porcentaje / 100;
            return (int)Math.Min(int.MaxValue, renta);
        }

        /// <summary>La demanda general del mundo: la que tengan más círculos; sin una
        /// mayoría clara, Normal.</summary>
        public static Demanda DemandaGeneral(int baja, int normal, int alta)
        {
            // The comparisons are strict, so any tie, including all zeros, gives Normal. For
            // example, (3,1,3) gives Normal.
            if (alta > normal && alta > baja)
            {
                return Demanda.Alta;
            }
            return baja > normal && baja > alta ? Demanda.Baja : Demanda.Normal;
        }

        /// <summary>Ingreso acumulado: días pasados (hasta <paramref name="maxDias"/>) × lo de
        /// cada día.</summary>
        public static int Ingreso(int diasPasados, int porDia, int maxDias)
        {
            if (diasPasados <= 0 || porDia <= 0)
            {
                return 0;
            }
            // maxDias caps the days. For example, 10 days at 5 per day with a cap of 7 gives 35.
            long ingreso = (long)Math.Min(diasPasados, maxDias) * porDia;
            return (int)Math.Min(int.MaxValue, ingreso);
        }

        /// <summary>Oro que cuesta pasar de la etapa <paramref name="etapa"/> a la siguiente:
        /// -1 = ya no hay siguiente (la etapa 5 se ha mejorado el máximo de veces).</summary>
        public static int CosteSiguiente(int etapa, int mejoras, int[] costesEtapas,
                                         int costeMejora, int maxMejoras)
        {
            // Stages below 1 cost nothing.
            if (etapa < 1)
            {
                return 0;
            }
            if (etapa < Etapas)
            {
                // Stages 1–4 read costesEtapas[etapa - 1]. A missing or short array gives 0, and
                // negative costs become 0.
                if (costesEtapas == null || etapa - 1 >= costesEtapas.Length)
                {
                    return 0;
                }
                return Math.Max(0, costesEtapas[etapa - 1]);
            }
            // From stage 5 on, each improvement costs costeMejora until mejoras reaches
            // maxMejoras, then -1. Callers must tell -1 apart from 0, which means free.
            return mejoras >= maxMejoras ? -1 : Math.Max(0, costeMejora);
        }

        /// <summary>"80,500,2500,8000" → cuatro valores (huecos a cero).</summary>
        public static int[] LeerCostes(string texto)
        {
            // The result always has four entries, one per stage 1–4. Extra parts are ignored, and
            // null, empty, non-numeric, zero or negative parts stay 0. For example, "80,,x,8000,9"
            // gives [80,0,0,8000].
            int[] valores = new int[Etapas - 1];
            string[] partes = (texto ?? "").Split(',');
            for (int i = 0; i < valores.Length && i < partes.Length; i++)
            {
                if (int.TryParse(partes[i].Trim(), out int valor) && valor > 0)
                {
                    valores[i] = valor;
                }
            }
            return valores;
        }

        /// <summary>Si un círculo es de los del mundo antiguo establecidos: los
        /// mismos sitios en las partidas con la misma semilla.</summary>
        public static bool Establecido(long mundo, float x, float z, int deCadaDiez)
        {
            // Coordinates are rounded to whole metres so small float differences at the same
            // circle give the same roll. Salt 21 keeps this roll apart from Mejora's 30 + n. The
            // result is true when the roll (0–9) is below deCadaDiez, so 0 or less is never and 10
            // or more is always.
            ulong dado = CeldasRules.Mezcla(mundo, (int)Math.Round(x), (int)Math.Round(z), 21) % 10;
            return dado < (ulong)Math.Max(0, deCadaDiez);
        }

        /// <summary>La etapa con que nace un círculo: la final si es establecido, la primera
        /// si no.</summary>
        public static int EtapaInicial(bool establecido)
        {
            return establecido ? Etapas : 1;
        }

        /// <summary>La mejora que da el giro <paramref name="n"/> de un círculo antiguo:
        /// estable por sitio y mundo, sobre el catálogo (<paramref name="cuantas"/>).</summary>
        public static int Mejora(long mundo, float x, float z, int n, int cuantas)
        {
            // -1 is returned for an empty catalogue, because % 0 would throw.
            if (cuantas <= 0)
            {
                return -1;
            }
            // Each turn n gets its own salt (n = 0 uses 30), so successive turns roll
            // independently but stay repeatable for that place and world.
            return (int)(CeldasRules.Mezcla(mundo, (int)Math.Round(x), (int)Math.Round(z),
                                            30 + n) % (ulong)cuantas);
        }

        /// <summary>Separa unas piezas del plano de su sitio por este otro colocado fuera
        /// (en la misma dirección, otros <paramref name="metros"/>), para que se vean aunque
        /// caigan tapadas por el árbol de al lado o la piedra del templo.</summary>
        public static System.Collections.Generic.List<PiezaPlano> Apartar(
            System.Collections.Generic.List<PiezaPlano> piezas, float metros)
        {
            for (int i = 0; i < piezas.Count; i++)
            {
                PiezaPlano pieza = piezas[i];
                // Distance is measured in the horizontal plane from the centre. Pieces within 1 cm
                // of the centre have no direction to push, so they stay put.
                double dist = Math.Sqrt(pieza.Px * pieza.Px + pieza.Pz * pieza.Pz);
                if (dist < 0.01)
                {
                    continue;
                }
                // The factor moves the piece metros further out along the same direction. For
                // example, at 4.5 m with metros 2 the factor is 6.5/4.5 ≈ 1.44, giving 6.5 m.
                float factor = (float)((dist + metros) / dist);
                pieza.Px *= factor;
                pieza.Pz *= factor;
                // Writing the element back keeps the change even if PiezaPlano is a value type.
                // The list passed in is modified and returned.
                piezas[i] = pieza;
            }
            return piezas;
        }

        /// <summary>Cuánta gente llega a un círculo en una semana: floja, normal o con cola.</summary>
        public enum Demanda
        {
            Baja,
            Normal,
            Alta
        }

        /// <summary>Las piezas que añade la etapa <paramref name="n"/> al plano del círculo
        /// antiguo (ninguna fuera de rango).</summary>
        public static System.Collections.Generic.List<PiezaPlano> Etapa(int n)
        {
            // The table has six rows, 0–5, and rows 0 and 5 are empty, so the final stage adds no
            // pieces. A new list is returned on every call, so adding or removing entries leaves
            // the table unchanged.
            if (n < 0 || n >= PiezasPorEtapa.Length)
            {
                return new System.Collections.Generic.List<PiezaPlano>();
            }
            return new System.Collections.Generic.List<PiezaPlano>(PiezasPorEtapa[n]);
        }

        /// <summary>Las piezas de cada etapa del círculo antiguo: nada, el estandarte, fuego y
        /// bancos, antorchas y un barril, y los puestos del gremio.</summary>
        private static readonly PiezaPlano[][] PiezasPorEtapa =
        {
            new PiezaPlano[0],

            new[] { PlanoRules.EnCorro("MT_EstandarteGuardia", 0f, 4.5f, true) },

            new[]
            {
                PlanoRules.EnCorro("fire_pit", 180f, 7f, false),
                PlanoRules.EnCorro("piece_bench01", 155f, 9.5f, true),
                PlanoRules.EnCorro("piece_bench01", 205f, 9.5f, true)
            },

            new[]
            {
                PlanoRules.EnCorro("piece_groundtorch_wood", 45f, 6f, false),
                PlanoRules.EnCorro("piece_groundtorch_wood", 135f, 6f, false),
                PlanoRules.EnCorro("piece_groundtorch_wood", 225f, 6f, false),
                PlanoRules.EnCorro("piece_groundtorch_wood", 315f, 6f, false),
                PlanoRules.EnCorro("MT_Gremio_barril", 100f, 7f, true)
            },

            new[]
            {
                PlanoRules.EnCorro("MT_PuestoPergaminos", 270f, 6.5f, true),
                PlanoRules.EnCorro("MT_Banco", 310f, 7f, true),
                PlanoRules.EnCorro("MT_BuzonGremio", 345f, 6.5f, true)
            },

            new PiezaPlano[0],
        };
    }
}
