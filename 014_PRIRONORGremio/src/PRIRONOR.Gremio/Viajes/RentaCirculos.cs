/*
 * Pays the local player, once per game week, a simulated share of the traveller tolls from the
 * circles they sold to the Gremio, sent as gold by mail. Anotar appends a circle to a per-world
 * list in the player's custom data; Vendidos parses it back and Guardar writes it. Update polls
 * every ten seconds and calls Cobrar, which prunes circles no longer sold by this player, replays
 * each unpaid week up to a cap, stores the new week and sends the letter.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core.Viaje;
using PRIRONOR.Gremio.Correo;
using UnityEngine;

namespace PRIRONOR.Gremio.Viajes {
    /// <summary>Renta de los círculos vendidos al Gremio: cada semana de juego el Gremio manda por
    /// carta al jugador local su parte de los peajes de los viajeros (simulados) de sus círculos
    /// vendidos, hasta <see cref="ConfigViajes.MaxCirculosVendidos"/> círculos y con hasta
    /// <see cref="ConfigViajes.MaxSemanasRenta"/> semanas acumuladas mientras no está.</summary>
    public class RentaCirculos : MonoBehaviour {
        const string ClaveCirculos = "mt_gremio_vendidos.";
        const string ClaveSemana = "mt_gremio_renta_semana.";
        const float Cada = 10f;

        float _siguiente;

        static string Mundo => ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0";
        /// <summary>
        /// Integer division twice: whole units of 1800 seconds, then whole groups of DiasSemana of
        /// them, so the value only rises when a full week ends.
        /// </summary>
        static long Semana => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() / 1800d) / CirculosRules.DiasSemana : 0L;

        /// <summary>Apunta un círculo vendido por el jugador; la renta empieza la semana siguiente.</summary>
        public static void Anotar(Player p, Vector3 circulo) {
            if (p == null) return;
            List<Vector3> lista = Vendidos(p);
            // Only the first sale sets the starting week; because Cobrar needs a later week, rent
            // begins the week after that sale.
            if (lista.Count == 0)
                p.m_customData[ClaveSemana + Mundo] = Semana.ToString(CultureInfo.InvariantCulture);
            lista.Add(circulo);
            Guardar(p, lista);
        }

        public static List<Vector3> Vendidos(Player p) {
            var lista = new List<Vector3>();
            // A missing key gives an empty list, and any entry without three numbers is skipped
            // without error.
            if (p == null || !p.m_customData.TryGetValue(ClaveCirculos + Mundo, out string datos)) return lista;
            foreach (string s in datos.Split(';')) {
                string[] v = s.Split(',');
                if (v.Length == 3 && float.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(v[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    lista.Add(new Vector3(x, y, z));
            }
            return lista;
        }

        static void Guardar(Player p, List<Vector3> lista) {
            var partes = new List<string>();
            foreach (Vector3 v in lista)
                partes.Add(string.Format(CultureInfo.InvariantCulture, "{0:F1},{1:F1},{2:F1}", v.x, v.y, v.z));
            p.m_customData[ClaveCirculos + Mundo] = string.Join(";", partes);
        }

        void Update() {
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;
            Cobrar(p);
        }

        /// <summary>Manda la carta con la renta de las semanas pasadas desde la última.</summary>
        public static bool Cobrar(Player p) {
            List<Vector3> lista = Vendidos(p);
            if (lista.Count == 0 || !p.m_customData.TryGetValue(ClaveSemana + Mundo, out string s)
                || !long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ultima)) return false;
            long semana = Semana;
            // Returns false and changes nothing within the same week, or when the stored week is
            // ahead.
            if (semana <= ultima) return false;

            // Los que el jugador ya no tiene vendidos (liberados) dejan de contar.
            lista.RemoveAll(c => {
                ICirculoMundo m = Circulos.Cercano(c, 2f);
                return m != null && (m.Dueno != DuenoCirculo.Gremio || m.Vendedor != p.GetPlayerID());
            });
            Guardar(p, lista);

            int semilla = (int)ZNet.instance.GetWorldUID();
            int circulos = Mathf.Min(lista.Count, ConfigViajes.MaxCirculosVendidos.Value);
            int oro = 0, baja = 0, normal = 0, alta = 0;
            // For example, last paid week 3, current week 10 and a cap of 4 give weeks 7 to 10;
            // weeks 4 to 6 are never paid.
            for (long w = System.Math.Max(ultima + 1, semana - ConfigViajes.MaxSemanasRenta.Value + 1); w <= semana; w++) {
                for (int i = 0; i < circulos; i++) {
                    // Only the first circulos entries count, each identified by its rounded x and
                    // z, so the same place always gives the same traveller numbers.
                    int id = Mathf.RoundToInt(lista[i].x) * 73856093 ^ Mathf.RoundToInt(lista[i].z) * 19349663;
                    int viajeros = CirculosRules.ViajerosSemana(semilla, w, id, out CirculosRules.Demanda d);
                    oro += CirculosRules.RentaSemana(viajeros, ConfigViajes.Tarifa.Value, ConfigViajes.PorcentajeRenta.Value);
                    if (d == CirculosRules.Demanda.Baja) baja++; else if (d == CirculosRules.Demanda.Alta) alta++; else normal++;
                }
            }
            // The week is stored before the gold check, so weeks that paid nothing are not counted
            // again.
            p.m_customData[ClaveSemana + Mundo] = semana.ToString(CultureInfo.InvariantCulture);
            if (circulos == 0 || oro <= 0) return false;
            string demanda = CirculosRules.DemandaGeneral(baja, normal, alta).ToString().ToLowerInvariant();
            return Buzon.Enviar(p, CorreoRules.Tipo.RentaCirculos, oro, circulos.ToString(CultureInfo.InvariantCulture), demanda);
        }
    }
}
