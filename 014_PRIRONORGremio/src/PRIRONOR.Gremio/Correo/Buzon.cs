/*
 * Keeps each player's letters as one text entry in the player's custom data, keyed by world, and
 * turns game events into letters. Buzon reads that entry with CorreoRules.Leer, changes the parsed
 * list and writes it back with CorreoRules.Escribir on every change. Each read builds new Carta
 * objects, so callers must reload after any Buzon call to see its effect. CorreoRules holds the
 * parts that need no game objects: the storage format, text cleaning, the 30-letter limit, id
 * numbering, claiming gold and picking text variants. Titles and bodies are built at display time
 * from translation keys and the fields stored in the letter.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Core;
using I18n = PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Correo
{
    /// <summary>Las cartas se guardan en los datos del jugador, una lista por mundo.</summary>
    public static class Buzon
    {
        /// <summary>
        /// Prefix for the letters entry; the world id is appended, so the same character has a
        /// separate mailbox in each world.
        /// </summary>
        private const string Clave = "mt_correo.";
        /// <summary>
        /// Prefix for the last rank already announced by letter in each world, stored as decimal
        /// text.
        /// </summary>
        private const string ClaveRango = "mt_correo_rango.";
        /// <summary>
        /// Indexed by the integer value of Tipo: the n-th key titles letters of type n.
        /// </summary>
        private static readonly string[] Titulos = { "gremio_correo_t0", "gremio_correo_t1",
            "gremio_correo_t2", "gremio_correo_t3", "gremio_correo_t4", "gremio_correo_t5",
            "gremio_correo_t6", "gremio_correo_t7", "gremio_correo_t8", "gremio_correo_t9" };
        /// <summary>
        /// Body keys, indexed like Titulos; Texto may append a suffix such as "_1" or "_2" to pick
        /// a variant.
        /// </summary>
        private static readonly string[] Textos = { "gremio_correo_x0", "gremio_correo_x1",
            "gremio_correo_x2", "gremio_correo_x3", "gremio_correo_x4", "gremio_correo_x5",
            "gremio_correo_x6", "gremio_correo_x7", "gremio_correo_x8", "gremio_correo_x9" };

        /// <summary>
        /// With no network instance every letter goes under world "0".
        /// </summary>
        private static string Mundo =>
            ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "0";

        /// <summary>
        /// Letter date in units of 1800 seconds of game time: 5400 s gives 3. It is 0 when there is
        /// no network instance.
        /// </summary>
        private static int Hoy => ZNet.instance != null
            ? (int)(ZNet.instance.GetTimeSeconds() / 1800d) : 0;

        /// <summary>
        /// A null player or a missing entry both give an empty list, because Leer treats null text
        /// as empty.
        /// </summary>
        public static List<CorreoRules.Carta> Cartas(Player p)
        {
            if (p == null) return new List<CorreoRules.Carta>();
            p.m_customData.TryGetValue(Clave + Mundo, out string datos);
            return CorreoRules.Leer(datos);
        }

        /// <summary>
        /// Replaces the whole entry. Creating the entry is also what stops Bienvenida from sending
        /// again.
        /// </summary>
        public static void Guardar(Player p, List<CorreoRules.Carta> cartas)
        {
            if (p != null) p.m_customData[Clave + Mundo] = CorreoRules.Escribir(cartas);
        }

        /// <summary>
        /// Parses the stored entry each call, so the count reflects the latest saved state.
        /// </summary>
        public static int Nuevas(Player p) => CorreoRules.Nuevas(Cartas(p));

        /// <summary>Solo sobre el jugador local: cada cliente guarda y avisa únicamente de sus propias cartas.</summary>
        public static bool Enviar(Player p, CorreoRules.Tipo tipo, int oro = 0,
            string a = "", string b = "")
        {
            // Any other player is ignored and nothing is written, so remote players get no letters
            // from this client.
            if (p == null || p != Player.m_localPlayer) return false;
            List<CorreoRules.Carta> cartas = Cartas(p);
            // The Id is not set here; Anadir assigns it after any old letter has been removed. A
            // and B are cleaned so they cannot break the stored format.
            var carta = new CorreoRules.Carta { Tipo = tipo, Dia = Hoy, Oro = oro,
                A = CorreoRules.Limpio(a), B = CorreoRules.Limpio(b) };
            // Fails only when the mailbox is full of letters that are unread or still hold gold.
            if (!CorreoRules.Anadir(cartas, carta)) return false;
            Guardar(p, cartas);
            p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("gremio_correo_llega"));
            return true;
        }

        /// <summary>Cobra el oro pendiente de una carta si cabe en el inventario.</summary>
        public static bool Reclamar(Player p, int id, out string mensaje)
        {
            // Every path sets mensaje, so the caller can show it whatever the result.
            mensaje = null;
            List<CorreoRules.Carta> cartas = Cartas(p);
            CorreoRules.Carta c = cartas.Find(x => x.Id == id);
            // Also covers a letter deleted meanwhile or one whose gold was already taken.
            if (c == null || !c.OroPendiente)
            {
                mensaje = I18n.Tr.Get("gremio_correo_ya_cobrada");
                return false;
            }
            // The whole amount must fit. If there is no room, the letter keeps its pending gold
            // and nothing changes.
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (coins == null || !p.GetInventory().CanAddItem(coins, c.Oro))
            {
                mensaje = I18n.Tr.Get("gremio_inventory_full");
                return false;
            }
            // The letter is marked claimed and saved before the coins are added, so the same gold
            // cannot be claimed twice from this list.
            int oro = CorreoRules.Reclamar(c);
            Guardar(p, cartas);
            p.GetInventory().AddItem(coins, oro);
            mensaje = I18n.Tr.Get("gremio_correo_cobrada", oro);
            return true;
        }

        /// <summary>
        /// Only the matching letter is removed; a letter with unclaimed gold cannot be deleted and
        /// returns false.
        /// </summary>
        public static bool Borrar(Player p, int id)
        {
            List<CorreoRules.Carta> cartas = Cartas(p);
            int i = cartas.FindIndex(x => x.Id == id);
            if (i < 0 || cartas[i].OroPendiente) return false;
            cartas.RemoveAt(i);
            Guardar(p, cartas);
            return true;
        }

        /// <summary>
        /// Stores the current rank as already announced, so a later RevisarRango sends letters only
        /// for ranks gained after this call.
        /// </summary>
        public static void ReiniciarRango(Player p)
        {
            if (p != null) p.m_customData[ClaveRango + Mundo] =
                ((int)PRIRONOR.Gremio.Quests.GuildQuestManager.GetPlayerRank(p)).ToString();
        }

        /// <summary>
        /// Only moves Nueva to Leida. Letters already read or claimed are left as they are, and
        /// nothing is saved.
        /// </summary>
        public static void MarcarLeida(Player p, int id)
        {
            List<CorreoRules.Carta> cartas = Cartas(p);
            CorreoRules.Carta c = cartas.Find(x => x.Id == id);
            if (c == null || c.Estado != CorreoRules.Estado.Nueva) return;
            c.Estado = CorreoRules.Estado.Leida;
            Guardar(p, cartas);
        }

        /// <summary>
        /// Cache for Texto: the last letter object built, its text and the language it was built
        /// in. The match is by reference, and Cartas returns new objects on every read, so a
        /// reloaded letter is always rebuilt.
        /// </summary>
        private static CorreoRules.Carta _textoDe;
        private static string _texto;
        private static string _textoIdioma;

        /// <summary>
        /// Sends one letter for each rank gained since the stored rank. Example: stored 1, current
        /// 3 gives letters for ranks 2 and 3 with 100 and 200 gold.
        /// </summary>
        public static void RevisarRango(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            int rango = (int)PRIRONOR.Gremio.Quests.GuildQuestManager.GetPlayerRank(p);
            string clave = ClaveRango + Mundo;
            // With no stored value, or one that is not a number, the current rank is recorded as
            // the starting point and no letters are sent.
            if (!p.m_customData.TryGetValue(clave, out string guardado)
                || !int.TryParse(guardado, out int ultimo))
            {
                p.m_customData[clave] = rango.ToString();
                return;
            }
            for (int r = ultimo + 1; r <= rango; r++)
                Enviar(p, CorreoRules.Tipo.RangoGremio, CorreoRules.Premio(r),
                    Core.Npc.FuerzaRules.RangosAventurero[r]);
            // The stored rank only goes up; a lower current rank leaves it unchanged.
            if (rango > ultimo) p.m_customData[clave] = rango.ToString();
        }

        /// <summary>
        /// Sent only while the world has no letters entry at all. Once Enviar saves the list, the
        /// entry exists and the welcome is not sent again.
        /// </summary>
        public static void Bienvenida(Player p)
        {
            // An existing but empty entry also counts as already welcomed.
            if (p == null || p.m_customData.ContainsKey(Clave + Mundo)) return;
            Enviar(p, CorreoRules.Tipo.Bienvenida);
        }

        /// <summary>
        /// The type value is clamped into the key table. The title gets the resolved A and the raw
        /// B field.
        /// </summary>
        public static string Titulo(CorreoRules.Carta c) => I18n.Tr.Get(Titulos[
            Mathf.Clamp((int)c.Tipo, 0, Titulos.Length - 1)], A(c), c.B);

        /// <summary>Primer argumento del título y del cuerpo: nombre de la expedición, título del contrato o el
        /// texto guardado tal cual.</summary>
        private static string A(CorreoRules.Carta c)
        {
            // The && comparison binds first: types ExpedicionExito to ExpedicionFracaso, plus
            // ExpedicionSinDestino, store an expedition reference in A, and its display name is
            // looked up.
            if (c.Tipo >= CorreoRules.Tipo.ExpedicionExito && c.Tipo <= CorreoRules.Tipo.ExpedicionFracaso
                || c.Tipo == CorreoRules.Tipo.ExpedicionSinDestino)
                return Expediciones.Expediciones.Nombre(c.A);
            // En los contratos A es el id del contrato: se muestra su título.
            if (c.Tipo != CorreoRules.Tipo.ContratoCumplido) return c.A;
            // If the contract can no longer be found, the stored id is shown instead.
            PRIRONOR.Gremio.Quests.GuildQuestDef q = PRIRONOR.Gremio.Quests.GuildQuestManager.GetQuestById(c.A);
            return q == null ? c.A : I18n.Tr.Get(q.TitleKey);
        }

        /// <summary>En la renta, B es la clave de la demanda y se traduce.</summary>
        private static string B(CorreoRules.Carta c) =>
            c.Tipo == CorreoRules.Tipo.RentaCirculos ? I18n.Tr.Get("gremio_demanda_" + c.B) : c.B;

        /// <summary>Arma saludo, cuerpo, despedida y firma, y guarda la última carta armada mientras no cambie el
        /// idioma. Las variantes salen del id de la carta.</summary>
        public static string Texto(CorreoRules.Carta c)
        {
            // Reuses the cached text only for the same object in the same language.
            if (ReferenceEquals(c, _textoDe) && _textoIdioma == I18n.Tr.Current) return _texto;
            // tipo also picks the signature key, so every letter of one type has the same
            // signature.
            int tipo = Mathf.Clamp((int)c.Tipo, 0, Textos.Length - 1);
            // Example: Id 1 for the body gives (uint)(1·-1640531535 + 2·40503) = 2654516767,
            // shifted right 16 gives 40504, and 40504 % 3 = 1, so the body key gets "_1". Variant
            // 0 uses the bare key.
            int cuerpo = CorreoRules.Variante(c.Id, CorreoRules.Parte.Cuerpo);
            _texto = I18n.Tr.Get("gremio_carta_saludo_"
                    + CorreoRules.Variante(c.Id, CorreoRules.Parte.Saludo)) + "\n\n"
                + I18n.Tr.Get(Textos[tipo] + (cuerpo == 0 ? "" : "_" + cuerpo), A(c), B(c), c.Oro)
                + "\n\n"
                + I18n.Tr.Get("gremio_carta_despedida_"
                    + CorreoRules.Variante(c.Id, CorreoRules.Parte.Despedida)) + "\n"
                + I18n.Tr.Get("gremio_carta_firma_" + tipo);
            _textoDe = c;
            _textoIdioma = I18n.Tr.Current;
            return _texto;
        }
    }

    /// <summary>
    /// Rules with no dependence on scene objects: format, limits, ids and text choice.
    /// </summary>
    public static class CorreoRules
    {
        /// <summary>
        /// Mailbox limit checked by Anadir.
        /// </summary>
        public const int Maximo = 30;
        /// <summary>
        /// Number of text variants per part. Translation keys must exist for suffixes 0 to 2.
        /// </summary>
        public const int Variantes = 3;

        /// <summary>
        /// The rank is clamped into the table: -1 gives 0, and 9 gives 1000, the last entry.
        /// </summary>
        public static int Premio(int rango) =>
            PremioPorRango[System.Math.Max(0, System.Math.Min(PremioPorRango.Length - 1, rango))];

        /// <summary>Elige la variante de texto de cada parte de la carta a partir de su id (hash multiplicativo).</summary>
        public static int Variante(int id, Parte parte) =>
            (int)(unchecked((uint)(id * -1640531535 + (int)parte * 40503)) >> 16) % Variantes;

        /// <summary>Códigos explícitos: el orden del enum no es una API de nada.</summary>
        public enum Parte { Saludo = 1, Cuerpo = 2, Despedida = 3 }

        /// <summary>Oro de premio por cada rango del gremio.</summary>
        public static readonly int[] PremioPorRango = { 0, 50, 100, 200, 350, 600, 1000 };

        /// <summary>
        /// Format: letters separated by ';', each as "Id,Tipo,Estado,Dia,Oro,A,B" with
        /// invariant-culture numbers, for example "3,1,0,12,100,X,". An empty list gives an empty
        /// string.
        /// </summary>
        public static string Escribir(List<Carta> cartas)
        {
            var sb = new StringBuilder();
            foreach (Carta c in cartas)
            {
                if (sb.Length > 0) sb.Append(';');
                // Enum values are stored as integers, so reordering Tipo or Estado changes the
                // meaning of saved letters.
                sb.Append(c.Id.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append((int)c.Tipo).Append(',')
                    .Append((int)c.Estado).Append(',')
                    .Append(c.Dia.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(c.Oro.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Limpio(c.A)).Append(',')
                    .Append(Limpio(c.B));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses Escribir and quietly drops any piece it cannot read.
        /// </summary>
        public static List<Carta> Leer(string datos)
        {
            var cartas = new List<Carta>();
            if (string.IsNullOrEmpty(datos)) return cartas;
            foreach (string trozo in datos.Split(';'))
            {
                string[] campos = trozo.Split(',');
                // Pieces with fewer than 7 fields, unreadable numbers or undefined enum values are
                // skipped. Fields past the seventh are ignored. Duplicate ids are not checked.
                if (campos.Length < 7 || !Entero(campos[0], out int id) || !Entero(campos[1], out int tipo)
                    || !Entero(campos[2], out int estado) || !Entero(campos[3], out int dia)
                    || !Entero(campos[4], out int oro)
                    || !System.Enum.IsDefined(typeof(Tipo), tipo)
                    || !System.Enum.IsDefined(typeof(Estado), estado)) continue;
                // Negative gold is read as 0, so such a letter never has gold pending.
                cartas.Add(new Carta { Id = id, Tipo = (Tipo)tipo, Estado = (Estado)estado, Dia = dia,
                    Oro = System.Math.Max(0, oro), A = campos[5], B = campos[6] });
            }
            return cartas;
        }

        private static bool Entero(string s, out int valor) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out valor);

        /// <summary>Quita separadores, signos de marcado y caracteres de control, y recorta a 40.</summary>
        public static string Limpio(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Characters are removed, not replaced: "a,b" becomes "ab".
                if (ch == ',' || ch == ';' || ch == '<' || ch == '>' || char.IsControl(ch)) continue;
                sb.Append(ch);
            }
            // The 40-character cut is applied after filtering.
            return sb.Length <= 40 ? sb.ToString() : sb.ToString(0, 40);
        }

        /// <summary>
        /// One more than the largest id, or 1 for an empty list. Example: ids 3 and 7 give 8. If
        /// the letter with the largest id is deleted, that id can be given out again.
        /// </summary>
        public static int SiguienteId(List<Carta> cartas)
        {
            int max = 0;
            foreach (Carta c in cartas) if (c.Id > max) max = c.Id;
            return max + 1;
        }

        /// <summary>Con el buzón lleno descarta la carta leída y sin oro pendiente más antigua; si no hay
        /// ninguna, la nueva no entra.</summary>
        public static bool Anadir(List<Carta> cartas, Carta nueva)
        {
            // Letters are inserted at the front, so scanning from the end finds the oldest one
            // that can be removed first. The loop repeats until there is room, even if the list is
            // over the limit.
            while (cartas.Count >= Maximo)
            {
                int quitar = -1;
                for (int i = cartas.Count - 1; i >= 0; i--)
                {
                    // Letters still unread, or still holding gold, are never removed to make room.
                    if (cartas[i].Estado != Estado.Nueva && !cartas[i].OroPendiente)
                    {
                        quitar = i;
                        break;
                    }
                }
                if (quitar < 0) return false;
                cartas.RemoveAt(quitar);
            }
            // The id is set only after removal, so it cannot collide with a letter that is still
            // in the list.
            nueva.Id = SiguienteId(cartas);
            cartas.Insert(0, nueva);
            return true;
        }

        /// <summary>
        /// Returns the gold to pay out and marks the letter claimed. It returns 0 and changes
        /// nothing if no gold is pending.
        /// </summary>
        public static int Reclamar(Carta c)
        {
            if (c == null || !c.OroPendiente) return 0;
            c.Estado = Estado.Reclamada;
            return c.Oro;
        }

        public static int Nuevas(List<Carta> cartas)
        {
            int n = 0;
            // A letter that is both new and holding gold is counted once.
            foreach (Carta c in cartas) if (c.Estado == Estado.Nueva || c.OroPendiente) n++;
            return n;
        }

        /// <summary>
        /// Stored as 0, 1, 2; the order is part of the saved format.
        /// </summary>
        public enum Estado { Nueva, Leida, Reclamada }

        /// <summary>
        /// The integer values index Titulos and Textos and are saved to disk. A relies on
        /// ExpedicionExito to ExpedicionFracaso being consecutive.
        /// </summary>
        public enum Tipo
        {
            Bienvenida,
            RangoGremio,
            AventureroSube,
            AventureroLlega,
            ContratoCumplido,
            ExpedicionExito,
            ExpedicionParcial,
            ExpedicionFracaso,
            RentaCirculos,
            ExpedicionSinDestino
        }

        public sealed class Carta
        {
            public int Id;
            public int Dia;
            public int Oro;
            public string A = "";
            public string B = "";
            public Tipo Tipo;
            public Estado Estado;
            /// <summary>
            /// Gold stays pending through Nueva and Leida and ends only when the letter is
            /// Reclamada.
            /// </summary>
            public bool OroPendiente => Oro > 0 && Estado != Estado.Reclamada;
        }
    }
}
