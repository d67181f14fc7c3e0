using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Registro;
using PRIRONOR.Gremio.Guardias;
using PRIRONOR.Gremio.Quests;

namespace PRIRONOR.Gremio.Ranking
{
    /// <summary>Una fila de la clasificación del Gremio.</summary>
    public sealed class GuildMemberEntry
    {
        public string Name;
        public bool IsPlayer;
        public RangoAventurero Rank;
        public int Points;
        public int QuestsCompleted;
    }

    /// <summary>
    /// La clasificación del Gremio: los jugadores, con lo último que cada uno apuntó en el registro
    /// del mundo (clave «ranking», una línea «nombre|puntos|bajas» por jugador), junto a los
    /// aventureros del Gremio de este mundo, que salen del uid del mundo y suben con los días.
    /// </summary>
    public static class GuildRankingManager
    {
        private const string Clave = "ranking";
        private const string Operacion = "gremio.ranking";
        private const int Aventureros = 15;
        private const int MaxJugadores = 200;
        private const int Mostrar = 10;

        static GuildRankingManager()
        {
            RegistroMundo.RegistrarOperacion(Operacion, Apuntar);
        }

        /// <summary>El servidor apunta (o pone al día) la línea del jugador.</summary>
        private static void Apuntar(long remitente, string datos, RegistroMundo.Escritor registro)
        {
            string[] d = datos.Split('|');
            if (d.Length != 3 || d[0].Length == 0 || !int.TryParse(d[1], out _) || !int.TryParse(d[2], out _)) return;
            var lineas = new List<string>();
            foreach (string l in registro.Leer(Clave).Split('\n'))
                if (l.Length > 0 && !l.StartsWith(d[0] + "|")) lineas.Add(l);
            if (lineas.Count >= MaxJugadores) return;
            lineas.Add(datos);
            registro.Escribir(Clave, string.Join("\n", lineas));
        }

        public static void RegisterPlayerScore(Player p, int points, int kills)
        {
            if (p == null) return;
            RegistroMundo.Pedir(Operacion, p.GetPlayerName().Replace("|", "/").Replace("\n", " ") + "|"
                + points.ToString(CultureInfo.InvariantCulture) + "|" + kills.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Jugadores y aventureros, de más a menos puntos. El jugador p va con lo que
        /// tiene ahora, si es del Gremio.</summary>
        public static IEnumerable<GuildMemberEntry> GetCombinedRanking(Player p)
        {
            var lista = new List<GuildMemberEntry>();
            string yo = p != null ? p.GetPlayerName() : null;
            if (p != null && Afiliacion.Miembro(p))
                lista.Add(new GuildMemberEntry { Name = yo, IsPlayer = true, Rank = EnlaceGremioCore.Rango(p),
                    Points = GuildQuestManager.GetPlayerPoints(p), QuestsCompleted = GuildQuestManager.GetPlayerTotalKills(p) });
            foreach (string l in RegistroMundo.Leer(Clave).Split('\n'))
            {
                string[] d = l.Split('|');
                if (d.Length != 3 || d[0] == yo || !int.TryParse(d[1], out int puntos) || !int.TryParse(d[2], out int bajas)) continue;
                lista.Add(new GuildMemberEntry { Name = d[0], IsPlayer = true, Rank = RangoDe(puntos), Points = puntos, QuestsCompleted = bajas });
            }
            AnadirAventureros(lista);
            lista.Sort((a, b) => b.Points != a.Points ? b.Points.CompareTo(a.Points) : string.CompareOrdinal(a.Name, b.Name));
            return lista;
        }

        /// <summary>El puesto del jugador (1 = el primero); 0 si no está.</summary>
        public static int Puesto(Player p)
        {
            if (p == null) return 0;
            int i = 0;
            foreach (GuildMemberEntry e in GetCombinedRanking(p))
            {
                i++;
                if (e.IsPlayer && e.Name == p.GetPlayerName()) return i;
            }
            return 0;
        }

        public static string GetRankingTableString(Player p)
        {
            var lista = new List<GuildMemberEntry>(GetCombinedRanking(p));
            int puesto = Puesto(p);
            var sb = new StringBuilder();
            sb.AppendLine(Tr.Get("gremio_ranking_title"));
            sb.AppendLine(string.Format("{0,-4}{1,-28}{2,-7}{3,8}{4,8}", "#", Tr.Get("gremio_ranking_col_nombre"),
                Tr.Get("gremio_ranking_col_rango"), Tr.Get("gremio_ranking_col_puntos"), Tr.Get("gremio_ranking_col_bajas")));
            for (int i = 0; i < lista.Count && i < Mostrar; i++) sb.AppendLine(Fila(i + 1, lista[i]));
            if (puesto > Mostrar) sb.AppendLine("...").AppendLine(Fila(puesto, lista[puesto - 1]));
            sb.Append(puesto > 0 ? Tr.Get("gremio_ranking_tu_puesto", puesto, lista.Count) : Tr.Get("gremio_no_miembro"));
            return sb.ToString();
        }

        private static string Fila(int n, GuildMemberEntry e)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0,-4}{1,-28}{2,-7}{3,8}{4,8}", n,
                e.Name + (e.IsPlayer ? " *" : ""), e.Rank, e.Points, e.QuestsCompleted);
        }

        private static RangoAventurero RangoDe(int puntos)
        {
            int r = 0;
            for (int i = 1; i < EnlaceGremioCore.PuntosPorRango.Length; i++)
                if (puntos >= EnlaceGremioCore.PuntosPorRango[i]) r = i;
            return (RangoAventurero)r;
        }

        /// <summary>Los aventureros del Gremio de este mundo: nombre y arranque del uid del mundo;
        /// cada día de juego suman lo suyo.</summary>
        private static void AnadirAventureros(List<GuildMemberEntry> lista)
        {
            long mundo = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            int dia = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            for (int i = 0; i < Aventureros; i++)
            {
                uint h = (uint)(mundo ^ (mundo >> 32)) * 0x9E3779B1u ^ (uint)(i + 1) * 0x85EBCA77u;
                h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
                h ^= h >> 12;
                // Pocos arriba: el arranque sale del cuadrado de un sorteo.
                float t = (h % 1000u) / 1000f;
                int puntos = (int)(t * t * 9000f) + dia * (int)(1u + (h >> 10) % 6u) * 4;
                lista.Add(new GuildMemberEntry { Name = AventureroNombres.Nombre((int)h), IsPlayer = false,
                    Rank = RangoDe(puntos), Points = puntos, QuestsCompleted = puntos / 12 });
            }
        }
    }
}
