/*
 * Runs a job board on top of the shared world registry. A client validates locally, takes any gold
 * deposit from its own inventory and sends a pipe-separated request; the server handlers
 * registered under the same "anuncio.*" names then re-check it and rewrite the stored listings,
 * balances and reputation. The server never puts gold straight into an inventory. It credits a
 * per-player balance; the client asks to withdraw it, the server turns the request into a receipt,
 * and the client picks the receipt up and confirms it. A client MonoBehaviour drives this loop,
 * collecting receipts for the local player and, on the server, requesting the periodic tick that
 * pays out expired jobs and purges old closed ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Registro;
using UnityEngine;

namespace PRIRONOR.Gremio.Bolsa
{
    // Tablón de anuncios: búsqueda de trabajo por oficio o contrato con un precio por día; se
    // publica, se acepta, quien paga puede quejarse y el depósito se reparte cuando se cumplen
    // los días.
    internal static class Anuncios
    {
        /// <summary>
        /// Registry keys for the listings, the per-player balances, the encoded reputation and the
        /// pending receipts; server handlers and client queries read the same keys.
        /// </summary>
        const string KAnuncios = "anuncios";
        const string KSaldos = "saldos";
        const string KRep = "rep";
        const string KCobros = "cobros";
        /// <summary>
        /// Key in the character's custom data that holds the comma-separated receipt tokens already
        /// collected on this character.
        /// </summary>
        const string ClaveRecibos = "mt_bolsa_recibos";
        /// <summary>
        /// Closed listings stay for this many days after closing; one day is 1800 seconds of game
        /// time, so three days is 5400 seconds.
        /// </summary>
        const double DiasGuardaCerrados = 3;

        /// <summary>
        /// Parsed listings and the raw text they came from; Lista re-parses only when the registry
        /// text differs from _leido, so repeated calls from the view return the same list objects.
        /// </summary>
        static List<AnunciosRules.Anuncio> _lista = new List<AnunciosRules.Anuncio>();
        static string _leido;

        /// <summary>
        /// Game time in seconds from the network layer, or 0 when there is no network instance, so
        /// deadlines computed without one start from zero.
        /// </summary>
        static double Ahora { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; } }

        // ---- arranque ----

        public static void Registrar()
        {
            // Binds each operation name to its server handler below; the client methods send
            // requests under these same names through Pedir, so a name must match in both places.
            RegistroMundo.RegistrarOperacion("anuncio.publicar", Publicar);
            RegistroMundo.RegistrarOperacion("anuncio.aceptar", Aceptar);
            RegistroMundo.RegistrarOperacion("anuncio.cancelar", Cancelar);
            RegistroMundo.RegistrarOperacion("anuncio.queja", Queja);
            RegistroMundo.RegistrarOperacion("anuncio.terminar", Terminar);
            RegistroMundo.RegistrarOperacion("anuncio.valorar", Valorar);
            RegistroMundo.RegistrarOperacion("anuncio.cobrar", Cobrar);
            RegistroMundo.RegistrarOperacion("anuncio.confirmar", Confirmar);
            RegistroMundo.RegistrarOperacion("anuncio.tick", Tick);
        }

        // ---- consultas para la vista ----

        public static List<AnunciosRules.Anuncio> Lista()
        {
            string raw = RegistroMundo.Leer(KAnuncios);
            if (raw != _leido) { _lista = AnunciosRules.Leer(raw); _leido = raw; }
            return _lista;
        }

        /// <summary>
        /// Returns the packed reputation value, which AnunciosRules.Trabajos and Cumplidos decode
        /// into rated and fulfilled jobs; a player with no entry reads as 0.
        /// </summary>
        public static int Reputacion(long jugador)
        {
            int v;
            return AnunciosRules.LeerNumeros(RegistroMundo.Leer(KRep)).TryGetValue(jugador, out v) ? v : 0;
        }

        /// <summary>
        /// Reads the registry on every call, with no cache; the value is gold credited by the
        /// server but not yet withdrawn, and 0 for unknown players.
        /// </summary>
        public static int Saldo(long jugador)
        {
            int v;
            return AnunciosRules.LeerNumeros(RegistroMundo.Leer(KSaldos)).TryGetValue(jugador, out v) ? v : 0;
        }

        // ---- acciones desde la cara de quien actúa ----

        public static bool Publicar(Player p, AnunciosRules.Tipo tipo, int oficio, int precioDia,
                                    int dias, out string mensaje, int rol = -1)
        {
            mensaje = null;
            // Invalid values return false and leave the message null, so callers must cope with a
            // null message.
            if (!AnunciosRules.Valido(tipo, oficio, precioDia, dias)) return false;
            var todos = Lista();
            // Counts only the author's open or running listings in the local copy; the server
            // repeats the check against its own copy.
            if (AnunciosRules.DelJugador(todos, p.GetPlayerID()) >= AnunciosRules.MaxPorJugador)
            {
                mensaje = Tr.Get("gremio_anuncio_max", AnunciosRules.MaxPorJugador);
                return false;
            }
            // Un contrato cobra de inmediato el total: el deposito viaja con la peticion.
            int deposito = tipo == AnunciosRules.Tipo.Contrato ? precioDia * dias : 0;
            // Gold leaves the inventory before the request is sent, e.g. 50 a day for 3 days takes
            // 150. If the server rejects a consistent request because a cap is full, it credits
            // the deposit to the author's balance, not back to the inventory.
            if (deposito > 0 && !Monedas.Retirar(p.GetInventory(), deposito))
            {
                mensaje = Tr.Get("gremio_adv_no_gold", deposito);
                return false;
            }
            // Payload after the player ID is type|trade|price per day|days|cleaned
            // name|deposit|role, eight fields in all. The role is -1 unless the trade is the
            // company one and the role is in range.
            Pedir(p, "anuncio.publicar", ((int)tipo) + "|" + oficio + "|" + precioDia + "|" + dias + "|"
                  + AnunciosRules.Limpio(p.GetPlayerName()) + "|" + deposito
                  + "|" + AnunciosRules.RolValido(oficio, rol));
            mensaje = Tr.Get("gremio_anuncio_publicado");
            return true;
        }

        // Aceptar una busqueda es contratar: quien acepta deposita el total. Aceptar un contrato
        // no cuesta nada, el autor ya lo deposito al publicarlo.
        public static bool Aceptar(Player p, AnunciosRules.Anuncio a, out string mensaje)
        {
            mensaje = null;
            // Mirrors the server's expected deposit: the listing's full total for a job search, 0
            // for a contract.
            int deposito = a.Tipo == AnunciosRules.Tipo.BuscoTrabajo ? a.Total : 0;
            if (deposito > 0 && !Monedas.Retirar(p.GetInventory(), deposito))
            {
                mensaje = Tr.Get("gremio_adv_no_gold", deposito);
                return false;
            }
            // Sends id|name|deposit; the listing passed in comes from the local copy and may be
            // stale, so the server decides whether it is still open.
            Pedir(p, "anuncio.aceptar", a.Id + "|" + AnunciosRules.Limpio(p.GetPlayerName()) + "|" + deposito);
            mensaje = Tr.Get("gremio_anuncio_aceptado");
            return true;
        }

        /// <summary>
        /// Sends one of the simple operations (cancel, complaint, finish, rate) with the listing id
        /// and an optional extra field, such as the rating verdict, where "1" counts as fulfilled.
        /// </summary>
        public static void Accion(Player p, string operacion, AnunciosRules.Anuncio a, string extra = null)
        {
            Pedir(p, operacion, a.Id + (extra != null ? "|" + extra : ""));
        }

        /// <summary>
        /// Prefixes every payload with the sender's player ID in invariant culture; the server's
        /// Campos reads it back as the first field and rejects 0.
        /// </summary>
        static void Pedir(Player p, string operacion, string datos)
        {
            RegistroMundo.Pedir(operacion,
                p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "|" + datos);
        }

        // En local el que tiene oro encima cobra lo que el registro le ha abonado. El recibo lleva
        // una letra unica; el personaje recuerda las ultimas y el cobro se repite cada pocos segundos
        // por si llego justo cuando el inventario esta lleno. El confirmar solo se manda cuando el
        // oro ya esta en la mochila, asi que un fallo entre medias nunca pierde nada: el idempotente
        // es el del servidor y el cobro se reintenta.
        public static void CobrarPendiente(Player p)
        {
            // Does nothing for a missing player or before the registry is ready.
            if (p == null || !RegistroMundo.Listo) return;
            long id = p.GetPlayerID();
            // Pays each receipt for this player whose token is not yet recorded on the character;
            // a receipt that does not fit in the inventory is left as it is and retried on the
            // next call, which Motor makes every three seconds.
            foreach (Recibo r in Recibos(RegistroMundo.Leer(KCobros)))
            {
                if (r.Jugador != id || YaCobrado(p, r.Token)) continue;
                GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (coins == null || !p.GetInventory().CanAddItem(coins, r.Oro)) continue;
                p.GetInventory().AddItem(coins, r.Oro);
                // The token is recorded before the confirm is sent, so if the confirm is lost the
                // receipt stays in the registry but YaCobrado skips it and this character is not
                // paid twice.
                ApuntarCobrado(p, r.Token);
                p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_anuncio_cobro", r.Oro), 0, null, false);
                Pedir(p, "anuncio.confirmar", r.Token);
            }

            // Asks for the whole remaining balance at most once every ten seconds of local time;
            // the random six-digit number becomes the token of the receipt the server creates.
            int pendiente = Saldo(id);
            if (pendiente > 0 && Time.time >= _siguienteCobro)
            {
                _siguienteCobro = Time.time + 10f;
                Pedir(p, "anuncio.cobrar", pendiente + "|"
                      + UnityEngine.Random.Range(100000, 999999).ToString(CultureInfo.InvariantCulture));
            }
        }

        static float _siguienteCobro;

        /// <summary>
        /// Matches whole tokens by wrapping both the stored list and the token in commas: with
        /// "123456,654321" stored, "12345" does not match while "654321" does.
        /// </summary>
        static bool YaCobrado(Player p, string token)
        {
            string cobrados;
            return p.m_customData.TryGetValue(ClaveRecibos, out cobrados)
                   && ("," + cobrados + ",").Contains("," + token + ",");
        }

        // Solo las ultimas cuarenta letras: un recibo viejo no se repite y asi el personaje no
        // acumula datos sin fin.
        static void ApuntarCobrado(Player p, string token)
        {
            string actuales;
            p.m_customData.TryGetValue(ClaveRecibos, out actuales);
            var partes = new List<string>(
                string.IsNullOrEmpty(actuales) ? new string[0] : actuales.Split(','));
            partes.Add(token);
            // Drops the oldest tokens first; with 41 stored, one is removed and 40 remain.
            if (partes.Count > 40) partes.RemoveRange(0, partes.Count - 40);
            p.m_customData[ClaveRecibos] = string.Join(",", partes.ToArray());
        }

        /// <summary>
        /// One parsed receipt: the player to pay, the token from the withdrawal request and the
        /// amount of gold.
        /// </summary>
        struct Recibo { public long Jugador; public string Token; public int Oro; }

        // Los recibos van como jugador:letra:oro separados por punto y coma. Una entrada mala se
        // salta y el resto sigue valiendo.
        static List<Recibo> Recibos(string s)
        {
            var lista = new List<Recibo>();
            if (string.IsNullOrEmpty(s)) return lista;
            foreach (string r in s.Split(';'))
            {
                string[] t = r.Split(':');
                long jugador; int oro;
                // Needs exactly three parts and a positive amount; "42:123456:150" gives player 42
                // a receipt for 150 gold.
                if (t.Length != 3
                    || !long.TryParse(t[0], out jugador)
                    || !int.TryParse(t[2], out oro) || oro <= 0) continue;
                lista.Add(new Recibo { Jugador = jugador, Token = t[1], Oro = oro });
            }
            return lista;
        }

        // ---- la cara de quien mira y el tick del tiempo van por un MonoBehaviour de cliente ----

        internal sealed class Motor : MonoBehaviour
        {
            /// <summary>
            /// Local-time deadlines: _siguiente limits the whole Update to once every three
            /// seconds, and _siguienteTick limits server ticks to once every fifteen.
            /// </summary>
            float _siguiente;
            float _siguienteTick;

            void Update()
            {
                if (Time.time < _siguiente) return;
                _siguiente = Time.time + 3f;

                // Solo el servidor pide el tick que vence los contratos.
                if (ZNet.instance != null && ZNet.instance.IsServer() && Time.time >= _siguienteTick)
                {
                    _siguienteTick = Time.time + 15f;
                    RegistroMundo.Pedir("anuncio.tick", "");
                }

                // Collection runs for a living local player on any peer, the host included.
                Player p = Player.m_localPlayer;
                if (p != null && !p.IsDead())
                {
                    Anuncios.CobrarPendiente(p);
                }
            }
        }

        // ---- operaciones del servidor ----

        static void Publicar(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            // Accepts the request with the role field (eight fields) or without it (seven); t[0]
            // is the player ID, t[5] the name and t[6] the deposit.
            string[] t = Campos(datos, 8, out jugador) ?? Campos(datos, 7, out jugador);
            int tipo, oficio, precio, dias, deposito;
            if (t == null || !int.TryParse(t[1], out tipo) || !int.TryParse(t[2], out oficio)
                || !int.TryParse(t[3], out precio) || !int.TryParse(t[4], out dias)
                || !int.TryParse(t[6], out deposito) || deposito < 0) return;

            var todos = AnunciosRules.Leer(r.Leer(KAnuncios));
            // cuadra requires valid values and a deposit of exactly price times days for a
            // contract and 0 for a job search; ok adds the MaxTotal and per-author caps.
            bool cuadra = AnunciosRules.Valido((AnunciosRules.Tipo)tipo, oficio, precio, dias)
                      && deposito == ((AnunciosRules.Tipo)tipo == AnunciosRules.Tipo.Contrato
                          ? precio * dias : 0);
            bool ok = cuadra
                      && todos.Count < AnunciosRules.MaxTotal
                      && AnunciosRules.DelJugador(todos, jugador) < AnunciosRules.MaxPorJugador;
            // Only a consistent request that hit a cap gets its deposit credited to the author's
            // balance, because the client already took the gold from the inventory.
            if (!ok) { if (cuadra) Abonar(r, jugador, deposito); return; }

            int rol;
            todos.Add(new AnunciosRules.Anuncio
            {
                Id = AnunciosRules.SiguienteId(todos),
                Tipo = (AnunciosRules.Tipo)tipo,
                Oficio = oficio,
                Rol = t.Length == 8 && int.TryParse(t[7], out rol)
                      ? AnunciosRules.RolValido(oficio, rol) : -1,
                PrecioDia = precio,
                Dias = dias,
                Autor = jugador,
                NombreAutor = AnunciosRules.Limpio(t[5]),
                Deposito = deposito
            });
            r.Escribir(KAnuncios, AnunciosRules.Escribir(todos));
            // Also posts a news item carrying the cleaned author name and the trade number.
            Noticias.Agregar(r, "anuncio", AnunciosRules.Limpio(t[5]),
                             oficio.ToString(CultureInfo.InvariantCulture));
        }

        static void Aceptar(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            // Expects player|id|name|deposit.
            string[] t = Campos(datos, 4, out jugador);
            int deposito;
            if (t == null || !int.TryParse(t[3], out deposito) || deposito < 0) return;

            var todos = AnunciosRules.Leer(r.Leer(KAnuncios));
            AnunciosRules.Anuncio a = Buscar(todos, t[1]);
            // Rejects unknown, non-open or own listings and any deposit other than the expected
            // one; when the rejected request's deposit did match the expected one, it is credited
            // back to the sender's balance.
            int esperado = a != null && a.Tipo == AnunciosRules.Tipo.BuscoTrabajo ? a.Total : 0;
            if (a == null || a.Estado != AnunciosRules.Estado.Abierto || a.Autor == jugador
                || deposito != esperado) { if (deposito == esperado) Abonar(r, jugador, deposito); return; }

            a.Otro = jugador;
            a.NombreOtro = AnunciosRules.Limpio(t[2]);
            a.Estado = AnunciosRules.Estado.EnCurso;
            // For a contract this adds 0 to the author's deposit; for a job search it raises the
            // deposit from 0 to the total.
            a.Deposito += deposito;
            // The clock starts at acceptance, at 1800 seconds of game time per day, so a 3-day job
            // ends 5400 seconds later.
            a.Fin = Ahora + a.Dias * 1800f;
            r.Escribir(KAnuncios, AnunciosRules.Escribir(todos));
        }

        static void Cancelar(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            string[] t = Campos(datos, 2, out jugador);
            if (t == null) return;
            var todos = AnunciosRules.Leer(r.Leer(KAnuncios));
            AnunciosRules.Anuncio a = Buscar(todos, t[1]);
            // Only the author can cancel, and only before anyone accepts; the deposit (the
            // contract total, or 0 for a job search) goes to the author's balance and the listing
            // is removed.
            if (a == null || a.Autor != jugador || a.Estado != AnunciosRules.Estado.Abierto) return;
            Abonar(r, a.Autor, a.Deposito);
            todos.Remove(a);
            r.Escribir(KAnuncios, AnunciosRules.Escribir(todos));
        }

        static void Queja(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            string[] t = Campos(datos, 2, out jugador);
            if (t == null) return;
            var todos = AnunciosRules.Leer(r.Leer(KAnuncios));
            AnunciosRules.Anuncio a = Buscar(todos, t[1]);
            // Only the payer of a running listing can complain; the flag halves the worker's share
            // when the deposit is released.
            if (a == null || a.Estado != AnunciosRules.Estado.EnCurso || a.Paga != jugador) return;
            a.Queja = true;
            r.Escribir(KAnuncios, AnunciosRules.Escribir(todos));
        }

        // El que paga cierra el anuncio a la mano (fin de trabajo, recogida): libera igual que el tick.
        static void Terminar(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            string[] t = Campos(datos, 2, out jugador);
            if (t == null) return;
            var todos = AnunciosRules.Leer(r.Leer(KAnuncios));
            AnunciosRules.Anuncio a = Buscar(todos, t[1]);
            // Same guard as Queja: the listing must be running and the sender must be its payer.
            if (a == null || a.Estado != AnunciosRules.Estado.EnCurso || a.Paga != jugador) return;
            Liberar(r, a);
            r.Escribir(KAnuncios, AnunciosRules.Escribir(todos));
        }

        /// <summary>
        /// Splits the deposit between worker and payer with AnunciosRules, zeroes it and stamps Fin
        /// with the closing time, which Tick later uses to purge the listing; callers write the
        /// list back themselves.
        /// </summary>
        static void Liberar(RegistroMundo.Escritor r, AnunciosRules.Anuncio a)
        {
            Abonar(r, a.Trabaja, AnunciosRules.AlTrabajador(a));
            Abonar(r, a.Paga, AnunciosRules.AlQuePaga(a));
            a.Deposito = 0;
            a.Estado = AnunciosRules.Estado.Cerrado;
            a.Fin = Ahora;
        }

        static void Valorar(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            string[] t = Campos(datos, 3, out jugador);
            if (t == null) return;
            var todos = AnunciosRules.Leer(r.Leer(KAnuncios));
            AnunciosRules.Anuncio a = Buscar(todos, t[1]);
            // Only closed listings can be rated, and each side only once: the author rates Otro
            // and Otro rates the author.
            if (a == null || a.Estado != AnunciosRules.Estado.Cerrado) return;
            long otro;
            if (jugador == a.Autor && !a.ValoroAutor) { a.ValoroAutor = true; otro = a.Otro; }
            else if (jugador == a.Otro && !a.ValoroOtro) { a.ValoroOtro = true; otro = a.Autor; }
            else return;

            var reps = AnunciosRules.LeerNumeros(r.Leer(KRep));
            int actual;
            reps.TryGetValue(otro, out actual);
            // The rated player's job count rises by one and the fulfilled count only on verdict
            // "1"; e.g. 4003 with verdict "1" becomes Rep(5, 4) = 5004.
            reps[otro] = AnunciosRules.Rep(AnunciosRules.Trabajos(actual) + 1,
                                           AnunciosRules.Cumplidos(actual) + (t[2] == "1" ? 1 : 0));
            r.Escribir(KRep, AnunciosRules.EscribirNumeros(reps));

            // Once both sides have rated, the listing is dropped at once instead of waiting for
            // Tick.
            if (a.ValoroAutor && a.ValoroOtro) todos.Remove(a);
            r.Escribir(KAnuncios, AnunciosRules.Escribir(todos));
        }

        // El jugador pide lo que tiene de saldo; el servidor lo descuenta y deja un recibo que el
        // cliente cobra y luego confirma.
        static void Cobrar(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            string[] t = Campos(datos, 3, out jugador);
            int importe;
            // Expects player|amount|token; the amount must be positive and the token no longer
            // than eight characters.
            if (t == null || !int.TryParse(t[1], out importe) || importe <= 0 || t[2].Length > 8) return;
            var saldos = AnunciosRules.LeerNumeros(r.Leer(KSaldos));
            int actual;
            // A request larger than the balance does nothing; otherwise the amount comes off the
            // balance before the receipt is written.
            if (!saldos.TryGetValue(jugador, out actual) || actual < importe) return;
            saldos[jugador] = actual - importe;
            r.Escribir(KSaldos, AnunciosRules.EscribirNumeros(saldos));

            string raw = r.Leer(KCobros);
            var recibos = new List<string>(string.IsNullOrEmpty(raw)
                ? new string[0] : raw.Split(';'));
            recibos.Add(jugador.ToString(CultureInfo.InvariantCulture) + ":" + t[2] + ":"
                        + importe.ToString(CultureInfo.InvariantCulture));
            // Keeps only the newest 60 receipts across all players, dropping the oldest first.
            if (recibos.Count > 60) recibos.RemoveRange(0, recibos.Count - 60);
            r.Escribir(KCobros, string.Join(";", recibos.ToArray()));
        }

        // El cliente confirma con su letra los que ya guardó; el resto vuelven a salir en el próximo cobrar.
        static void Confirmar(long remitente, string datos, RegistroMundo.Escritor r)
        {
            long jugador;
            string[] t = Campos(datos, 2, out jugador);
            if (t == null) return;
            string raw = r.Leer(KCobros);
            var recibos = new List<string>(string.IsNullOrEmpty(raw) ? new string[0] : raw.Split(';'));
            recibos.RemoveAll(delegate(string x)
            {
                // Removes every receipt that starts with "player:token:", so both the player and
                // the token must match.
                return x.StartsWith(jugador.ToString(CultureInfo.InvariantCulture) + ":" + t[1] + ":");
            });
            r.Escribir(KCobros, string.Join(";", recibos.ToArray()));
        }

        static void Tick(long remitente, string datos, RegistroMundo.Escritor r)
        {
            var todos = AnunciosRules.Leer(r.Leer(KAnuncios));
            double ahora = Ahora;
            bool cambiado = false;
            // Walks backwards so RemoveAt does not skip the next element. Running listings past
            // Fin are paid out. Closed ones more than three days (5400 s) past closing are
            // removed.
            for (int i = todos.Count - 1; i >= 0; i--)
            {
                AnunciosRules.Anuncio a = todos[i];
                if (a.Estado == AnunciosRules.Estado.EnCurso && ahora >= a.Fin)
                {
                    Liberar(r, a);
                    cambiado = true;
                }
                else if (a.Estado == AnunciosRules.Estado.Cerrado
                         && ahora >= a.Fin + DiasGuardaCerrados * 1800)
                {
                    todos.RemoveAt(i);
                    cambiado = true;
                }
            }
            // Writes the list only when something changed.
            if (cambiado) r.Escribir(KAnuncios, AnunciosRules.Escribir(todos));
        }

        /// <summary>
        /// Splits on '|' and returns null unless there are exactly n fields and the first is a
        /// nonzero player ID; jugador is left at 0 when parsing fails.
        /// </summary>
        static string[] Campos(string datos, int n, out long jugador)
        {
            string[] t = datos.Split('|');
            jugador = 0;
            if (t.Length != n || !long.TryParse(t[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out jugador)
                || jugador == 0) return null;
            return t;
        }

        /// <summary>
        /// Credits gold to a player's balance; zero or negative amounts and player 0 are ignored,
        /// which covers releasing a zero deposit or paying an unset Otro.
        /// </summary>
        static void Abonar(RegistroMundo.Escritor r, long jugador, int oro)
        {
            if (oro <= 0 || jugador == 0) return;
            var saldos = AnunciosRules.LeerNumeros(r.Leer(KSaldos));
            int actual;
            saldos.TryGetValue(jugador, out actual);
            saldos[jugador] = actual + oro;
            r.Escribir(KSaldos, AnunciosRules.EscribirNumeros(saldos));
        }

        /// <summary>
        /// Finds a listing by its id given as text; a non-numeric id or no match gives null.
        /// </summary>
        static AnunciosRules.Anuncio Buscar(List<AnunciosRules.Anuncio> l, string id)
        {
            int n;
            if (!int.TryParse(id, out n)) return null;
            foreach (var a in l) if (a.Id == n) return a;
            return null;
        }
    }
}
