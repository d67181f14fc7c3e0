/*
 * Keeps up to ten packs of arts for each player and bar provider, all stored as strings in
 * Player.m_customData under keys built from the provider's Clave. The active pack always lives in
 * the base key and in the universal-arts key of its scope. Every other pack lives in numbered
 * copies of those keys: Cambiar swaps the copies in and out, and Llenar and Asignar reach inactive
 * packs by swapping them into the base keys for a moment and restoring them in a finally block.
 * Slots 0–3 are the bar's basic slots, slots 4–7 are wheel-only extras, and Colocar moves an art
 * between any two slots of any packs, rolling back all custom data if the move fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Interfaz;
using PRIRONOR.Core.Rueda;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Core.Barra
{
    /// <summary>
    /// Pack(s) de artes según el grupo de habilidades usado. Hasta 10 packs.
    /// </summary>
    public static class PacksArtes
    {
        /// <summary>
        /// Upper bound for the pack count; Cantidad clamps to it and Agregar refuses to go past it.
        /// </summary>
        public const int Num = 10;
        public const int Libre = -2;
        /// <summary>
        /// Two null options count as the same and a single null does not; options carrying a
        /// Habilidad compare by Codigo, anything else by object.Equals on Dato.
        /// </summary>
        internal static bool Misma(RuedaOpcion a, RuedaOpcion b)
        {
            if (a == null || b == null)
                return a == b;
            Habilidad ha = a.Dato as Habilidad, hb = b.Dato as Habilidad;
            if (ha == null || hb == null)
                return object.Equals(a.Dato, b.Dato);
            return ha.Codigo == hb.Codigo;
        }

        /// <summary>
        /// Slot ids encode pack*100 + slot, so 205 is pack 2, slot 5 (wheel extra 1); desde below
        /// zero means the power comes from outside any slot.
        /// </summary>
        internal static bool Colocar(Player p, BarraProveedor b, int desde, int destino, RuedaOpcion poder)
        {
            if (!Tiene(p, b) || poder == null || destino < 0)
                return false;
            // Eight slots per pack: four basic ones followed by four wheel-only extras.
            int grupos = Cantidad(p, b), bot = 8;
            if (destino / 100 >= grupos || destino % 100 >= bot
                || (desde >= 0 && (desde / 100 >= grupos || desde % 100 >= bot)))
                return false;
            // Snapshot of all custom data, copied back in finally whenever the transfer is not
            // confirmed, so a half-done move leaves nothing behind.
            Dictionary<string, string> s = new Dictionary<string, string>(p.m_customData);
            RuedaOpcion[] buf = new RuedaOpcion[bot];
            // Refills the shared buffer with the whole pack on every read, so each check sees the
            // state left by the previous Asignar call.
            Func<int, RuedaOpcion> leer = delegate(int id) { Llenar(p, b, id / 100, buf); return buf[id % 100]; };
            bool ok = false;
            try
            {
                // With no origin, a copy of the power already sitting in the target pack is
                // treated as the origin, so the drop moves it instead of duplicating it.
                if (desde < 0)
                {
                    Llenar(p, b, destino / 100, buf);
                    for (int i = 0; i < buf.Length; i++)
                        if (Misma(buf[i], poder)) { desde = destino / 100 * 100 + i; break; }
                }
                // The toggle callback routes through Asignar; ids of 4 and above become wheel-only
                // extras there.
                ok = TransferenciaCasillas.Ejecutar(desde, destino, poder, leer,
                    (id, o) => Asignar(p, b, id / 100, id % 100, o), Misma);
            }
            catch (Exception e)
            {
                MTCorePlugin.Log.LogWarning("Grupos: transferencia cancelada: " + e.Message);
            }
            finally
            {
                // Clear-and-copy restores the snapshot in place, also removing keys that the
                // failed transfer added.
                if (!ok)
                {
                    p.m_customData.Clear();
                    foreach (KeyValuePair<string, string> kv in s)
                        p.m_customData[kv.Key] = kv.Value;
                }
            }
            if (!ok)
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_bar_cant_assign", poder.Nombre));
            return ok;
        }

        // Grupo libre: marca por jugador, ocultable en el cambio rápido.
        private const string KeyLibre = "PRIRONOR.Core.GrupoLibre";
        private const string KeyLibreOculto = "PRIRONOR.Core.GrupoLibreOculto";

        public static bool EsLibre(Player p)
        {
            return p != null && p.m_customData.TryGetValue(KeyLibre, out string v) && v == "1";
        }

        /// <summary>
        /// Bumps Hud.Cambios on both set and clear, so a reader of that counter sees the change.
        /// </summary>
        public static void PonerLibre(Player p, bool libre)
        {
            if (p == null) return;
            if (libre) p.m_customData[KeyLibre] = "1";
            else p.m_customData.Remove(KeyLibre);
            Interfaz.Hud.Cambios++;
        }

        /// <summary>¿Grupo libre visible en el cambio rápido? Ocultable, como cualquier pack.</summary>
        public static bool LibreVisible(Player p) { return p != null && !p.m_customData.ContainsKey(KeyLibreOculto); }

        /// <summary>Alterna su visibilidad en el cambio rápido; al ocultar el activo, pasa a usar.</summary>
        public static void AlternarLibreVisible(Player p)
        {
            if (p == null) return;
            // Hiding the free group also turns it off, so a hidden group is never the one in use.
            if (LibreVisible(p)) { p.m_customData[KeyLibreOculto] = "1"; PonerLibre(p, false); }
            else p.m_customData.Remove(KeyLibreOculto);
        }

        private static string KeyActivo(string clave) { return clave + ".Pack"; }
        private static string KeyCantidad(string clave) { return clave + ".Grupos"; }

        // Preset de ratón del grupo: solo la casilla fija de cada botón del ratón.
        private static int _krGrupo = -1;
        /// <summary>
        /// Single-entry cache for KeyRaton: the key string is rebuilt only when clave or grupo
        /// differ from the last call.
        /// </summary>
        private static string _krClave, _krKey, _ratonV;
        private static readonly int[] RatonPorDefecto = { 0, 1 };

        private static string KeyRaton(string clave, int grupo)
        {
            if (clave != _krClave || grupo != _krGrupo)
            {
                _krClave = clave; _krGrupo = grupo;
                _krKey = clave + ".Raton." + grupo.ToString(CultureInfo.InvariantCulture);
            }
            return _krKey;
        }

        /// <summary>
        /// Shared result buffer, reused for every parsed preset; _ratonV holds the text it was
        /// parsed from.
        /// </summary>
        private static readonly int[] RatonLeido = new int[2];

        /// <summary>
        /// Preset de ratón completo del grupo activo: {botón izquierdo, botón derecho}, -1 = sin casilla.
        /// </summary>
        public static int[] Raton(Player p, BarraProveedor b)
        {
            string clave = b != null ? b.Clave?.Invoke(p) : null;
            if (p == null || string.IsNullOrEmpty(clave)) return RatonPorDefecto;
            return Raton(p, clave, Activo(p, b));
        }

        public static int[] Raton(Player p, string clave, int grupo)
        {
            // Callers get shared static arrays in every path and must not write into them.
            if (!p.m_customData.TryGetValue(KeyRaton(clave, grupo), out string v))
                return RatonPorDefecto;   // compartido por todos los sin preset; no se toca
            // Same stored text as the last parse means RatonLeido already holds its values, so no
            // split or parse is done.
            if (v == _ratonV)
                return RatonLeido;        // mismo texto: mismo preset
            _ratonV = v;
            string[] part = v.Split(',');
            // Each entry must parse and lie in -1..7, otherwise that button falls back to its
            // default; "5" alone gives {5, 1}.
            for (int i = 0; i < 2; i++)
                RatonLeido[i] = i < part.Length && int.TryParse(part[i], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int n) && n >= -1 && n < 8
                    ? n : RatonPorDefecto[i];
            return RatonLeido;
        }

        /// <summary>Fija (o quita, al repetir) la casilla `casilla` en un botón del ratón del grupo.</summary>
        public static void PonerRaton(Player p, string clave, int grupo, int boton, int casilla)
        {
            if (p == null || string.IsNullOrEmpty(clave) || boton < 0 || boton > 1) return;
            int[] r = Raton(p, clave, grupo);
            int i = r[0], d = r[1];
            // Repeating the slot already on that button clears it: with preset {0,1}, button 0 and
            // slot 1 give nuevo 1.
            int nuevo = (boton == 0 ? i : d) == casilla ? -1 : casilla;
            // A slot can sit on only one button: continuing the example, d equals 1, so it becomes
            // -1 and "1,-1" is stored.
            if (boton == 0) { i = nuevo; if (d == nuevo) d = -1; } else { d = nuevo; if (i == nuevo) i = -1; }
            p.m_customData[KeyRaton(clave, grupo)] = i.ToString(CultureInfo.InvariantCulture) + ","
                + d.ToString(CultureInfo.InvariantCulture);
            Interfaz.Hud.Cambios++;
        }

        private static string KeyPack(string clave, int pack)
        {
            return clave + ".P" + pack.ToString(CultureInfo.InvariantCulture);
        }

        // Packs ocultos (mira rápido): bit por pack; el activo siempre se ve.
        private static string KeyOcultos(string clave) { return clave + ".Ocultos"; }

        /// <summary>
        /// Casillas del pack activo, con hasta 4 extra tras las 4 básicas: artes asignados solo a la rueda.
        /// </summary>
        private static readonly RuedaOpcion[] _extra = new RuedaOpcion[8];
        /// <summary>
        /// Extra's cache stamps: _extra is refilled at most once per frame and provider id.
        /// </summary>
        private static int _extraFrame = -1;
        /// <summary>
        /// Forces the next OpcionesDisponibles call to rebuild its list instead of waiting for the
        /// half-second expiry.
        /// </summary>
        internal static void InvalidarDisponibles() { _dispHasta = -1f; }
        private static string _extraKit;

        /// <summary>Las `i`-ésimas casillas extra en uso (para el atajo).</summary>
        public static RuedaOpcion Extra(Player p, BarraProveedor b, int i)
        {
            if (p == null || b == null || i < 0 || i >= 4 || !Tiene(p, b)) return null;
            // The cache is keyed by frame and provider id only, so a second player in the same
            // frame would read the first one's slots.
            if (_extraFrame != Time.frameCount || _extraKit != b.Id) { _extraFrame = Time.frameCount; _extraKit = b.Id; Llenar(p, b, Activo(p, b), _extra); }
            return _extra[4 + i];
        }

        /// <summary>
        /// casilla here is the extra index 0–3 (Asignar has already subtracted 4); only options
        /// with a Habilidad code are stored.
        /// </summary>
        private static void AsignarSoloRueda(Player p, BarraProveedor b, int pack, int casilla, RuedaOpcion opcion)
        {
            int n = 4;
            if (casilla < 0 || casilla >= n || !(opcion.Dato is Habilidad)) return;
            string codigo = Codigo(opcion); if (string.IsNullOrEmpty(codigo)) return;
            // Stored as comma-separated codes; a missing key gives one empty entry, and the copy
            // below pads to four with nulls, which Join writes as empty fields.
            string[] cur = Leer(p, KeySoloRueda(b.Clave(p), pack)).Split(',');
            string[] nueva = new string[n];
            for (int i = 0; i < nueva.Length && i < cur.Length; i++) nueva[i] = cur[i];
            RuedaOpcion[] buf = new RuedaOpcion[8];
            Llenar(p, b, pack, buf);
            // A code already on one of the pack's basic slots is not also added as a wheel-only
            // extra.
            for (int i = 0; i < 4; i++) if (Codigo(buf[i]) == codigo) return;
            // Also refuses a code held by another extra slot, so each code appears at most once
            // among the extras.
            for (int i = 0; i < nueva.Length; i++) if (i != casilla && nueva[i] == codigo) return;
            // Assigning the code a slot already holds clears it, which is the toggle
            // TransferenciaCasillas relies on.
            nueva[casilla] = nueva[casilla] == codigo ? null : codigo;
            p.m_customData[KeySoloRueda(b.Clave(p), pack)] = string.Join(",", nueva);
        }
        private static string KeySoloRueda(string clave, int grupo) { return clave + ".Rueda" + grupo.ToString(CultureInfo.InvariantCulture); }

        private static readonly List<RuedaOpcion> _disponibles = new List<RuedaOpcion>(48);
        private static float _dispHasta = -1f;

        /// <summary>
        /// Options the provider's wheel offers plus known universal arts, used to turn stored extra
        /// codes back into options.
        /// </summary>
        private static List<RuedaOpcion> OpcionesDisponibles(Player p, BarraProveedor b)
        {
            // Reused for half a second of unscaled time while the provider id and player match the
            // last build.
            if (_dispKit == b.Id && _dispJugador == p && Time.unscaledTime < _dispHasta) return _disponibles;
            _dispKit = b.Id; _dispJugador = p; _dispHasta = Time.unscaledTime + 0.5f;
            _disponibles.Clear();
            try { Ruedas.PorId(b.Id)?.Llenar(p, _disponibles); }
            catch (Exception e) { MTCorePlugin.Log.LogWarning("Packs «" + b.Id + "»: " + e.Message); }
            // Runs after the wheel fill even when it threw, so universal arts stay resolvable.
            ArtesUniversales.AnadirConocidas(p, _disponibles);
            return _disponibles;
        }

        private static string _dispKit;
        private static Player _dispJugador;

        /// <summary>
        /// Disposición completa de las casillas de un pack (lo que verás en él al cambiar): sus
        /// artes ligadas; arte universal donde lo haya; soloRueda (códigos).
        /// </summary>
        public static void Llenar(Player p, BarraProveedor b, int pack, RuedaOpcion[] casillas)
        {
            // The target array is cleared first, so slots without a match stay null.
            Array.Clear(casillas, 0, casillas.Length);
            if (p == null || b == null) return;
            // Providers without a pack key only have their current bar, whatever pack is asked
            // for.
            if (!Tiene(p, b)) { LlenarActual(p, b, casillas); return; }

            RuedaOpcion[] basicas = new RuedaOpcion[Math.Min(4, casillas.Length)];
            int activo = Activo(p, b);
            // The active pack's data is already in the base keys and is read directly.
            if (pack == activo)
            {
                LlenarActual(p, b, basicas);
            }
            else
            {
                // Inactive pack: its stored copies are placed in the base and universal keys for
                // the duration of the fill.
                string clave = b.Clave.Invoke(p), amb = ArtesUniversales.Key(BarraArtes.Ambito(p, b));
                Dictionary<string, string> custom = p.m_customData;
                bool tC = custom.TryGetValue(clave, out string sC);
                bool tA = custom.TryGetValue(amb, out string sA);
                try
                {
                    custom[clave] = Leer(p, KeyPack(clave, pack));
                    custom[amb] = Leer(p, KeyPack(amb, pack));
                    LlenarActual(p, b, basicas);
                }
                finally
                {
                    // Restores the previous values, or removes keys that did not exist, so the
                    // fill leaves custom data unchanged.
                    if (tC) custom[clave] = sC; else custom.Remove(clave);
                    if (tA) custom[amb] = sA; else custom.Remove(amb);
                }
            }
            for (int i = 0; i < basicas.Length; i++) casillas[i] = basicas[i];
            if (casillas.Length <= 4) return;
            List<RuedaOpcion> disp = OpcionesDisponibles(p, b);
            // Extras resolve only against currently available options; a stored code with no match
            // leaves its slot empty.
            string[] cod = Leer(p, KeySoloRueda(b.Clave(p), pack)).Split(',');
            int n = Math.Min(casillas.Length - 4, cod.Length);
            for (int i = 0; i < n; i++)
                foreach (RuedaOpcion o in disp)
                    if (Codigo(o) == cod[i]) { casillas[4 + i] = o; break; }
        }

        private static string Codigo(RuedaOpcion o) { return (o?.Dato as Habilidad)?.Codigo; }

        /// <summary>True si ese pack se ve en el mira rápido.</summary>
        public static bool Visible(Player p, BarraProveedor b, int grupo)
        {
            if (!Tiene(p, b) || grupo < 0 || grupo >= Cantidad(p, b)) return false;
            // Bit n of the hidden mask hides pack n; no stored mask means all packs are visible.
            return (LeerEntero(p, KeyOcultos(b.Clave(p)), 0) & (1 << grupo)) == 0;
        }

        /// <summary>Alterna si ese pack aparece en el mira rápido; al menos uno queda visible.</summary>
        public static void AlternarVisible(Player p, BarraProveedor b, int grupo)
        {
            if (!Tiene(p, b) || grupo < 0 || grupo >= Cantidad(p, b)) return;
            string key = KeyOcultos(b.Clave(p));
            int mask = LeerEntero(p, key, 0);
            // Only the hiding direction is limited; showing a pack is always allowed.
            if ((mask & (1 << grupo)) == 0)
            {
                int vis = 0;
                for (int i = 0; i < Cantidad(p, b); i++) if ((mask & (1 << i)) == 0) vis++;
                if (vis <= 1) return;   // siempre queda uno visible
            }
            // XOR flips just this pack's bit.
            mask ^= 1 << grupo;
            p.m_customData[key] = mask.ToString(CultureInfo.InvariantCulture);
            // If the active pack just became hidden, the first visible pack becomes active.
            if (!Visible(p, b, Activo(p, b)))
                for (int i = 0; i < Cantidad(p, b); i++)
                    if (Visible(p, b, i)) { Cambiar(p, b, i); break; }
        }

        /// <summary>Los packs visibles en orden (al menos uno: el activo).</summary>
        public static int[] Visibles(Player p, BarraProveedor b)
        {
            List<int> r = new List<int>();
            for (int i = 0; i < Cantidad(p, b); i++) if (Visible(p, b, i)) r.Add(i);
            // Guard for a state with no visible pack, so callers always get at least one entry.
            if (r.Count == 0) r.Add(Activo(p, b));
            return r.ToArray();
        }

        private static int LeerEntero(Player p, string key, int defecto)
        {
            return p.m_customData.TryGetValue(key, out string v)
                && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                ? n : defecto;
        }

        /// <summary>True si tiene barra propia (packs). El pack 0 enlaza la casilla base (clave existente).</summary>
        public static bool Tiene(Player p, BarraProveedor b)
        {
            // The Clave delegate is called once per check; a null or empty result means the
            // provider has no packs.
            return p != null && b != null && b.Clave != null && !string.IsNullOrEmpty(b.Clave.Invoke(p));
        }

        public static int Activo(Player p, BarraProveedor b)
        {
            if (!Tiene(p, b)) return 0;
            // A missing, unparsable or out-of-range stored index falls back to pack 0.
            return p.m_customData.TryGetValue(KeyActivo(b.Clave(p)), out string v)
                && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                && i >= 0 && i < Cantidad(p, b) ? i : 0;
        }

        public static int Cantidad(Player p, BarraProveedor b)
        {
            if (!Tiene(p, b)) return 1;
            string clave = b.Clave.Invoke(p);
            // A stored count is clamped to 1..Num.
            if (p.m_customData.TryGetValue(KeyCantidad(clave), out string v)
                && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                return Math.Max(1, Math.Min(Num, n));
            // Sin registro: hasta el último pack con acciones; mínimo, el activo.
            int c = 1;
            // With no stored count, the count covers at least the stored active index: active 3
            // gives 4.
            if (p.m_customData.TryGetValue(KeyActivo(clave), out string a)
                && int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int act))
                c = Math.Max(c, act + 1);
            // It also extends to the last pack whose bar or universal copy is non-empty; pack 0 is
            // skipped because it is always counted.
            for (int i = 1; i < Num; i++)
                if (!string.IsNullOrEmpty(Leer(p, KeyPack(clave, i)))
                    || !string.IsNullOrEmpty(Leer(p, KeyPack(ArtesUniversales.Key(BarraArtes.Ambito(p, b)), i))))
                    c = i + 1;
            c = Math.Min(Num, c);
            // The derived count is written back, so reading the count can itself change custom
            // data.
            p.m_customData[KeyCantidad(clave)] = c.ToString(CultureInfo.InvariantCulture);
            return c;
        }

        public static bool Agregar(Player p, BarraProveedor b)
        {
            int c = Cantidad(p, b);
            // New packs start with no stored keys, so they read as empty until something is
            // assigned.
            if (c >= Num) return false;
            p.m_customData[KeyCantidad(b.Clave(p))] = (c + 1).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>Elimina el pack `grupo`: lo que estaba a su derecha pasa a la izquierda. Siempre queda al menos uno.</summary>
        public static bool Eliminar(Player p, BarraProveedor b, int grupo)
        {
            int c = Cantidad(p, b);
            if (!Tiene(p, b) || c <= 1 || grupo < 0 || grupo >= c) return false;
            string clave = b.Clave.Invoke(p), amb = ArtesUniversales.Key(BarraArtes.Ambito(p, b));
            var d = p.m_customData;
            // El activo vive además en la casilla base: se guarda su pack antes de renumerar.
            int act0 = Activo(p, b); d[KeyPack(clave, act0)] = Leer(p, clave); d[KeyPack(amb, act0)] = Leer(p, amb);
            // Shifts every per-pack key one place left from the deleted pack: bar, universal arts,
            // wheel extras and mouse preset.
            for (int i = grupo; i < c - 1; i++)
            {
                d[KeyPack(clave, i)] = Leer(p, KeyPack(clave, i + 1));
                d[KeyPack(amb, i)] = Leer(p, KeyPack(amb, i + 1));
                d[KeySoloRueda(clave, i)] = Leer(p, KeySoloRueda(clave, i + 1));
                if (d.TryGetValue(KeyRaton(clave, i + 1), out string rat)) d[KeyRaton(clave, i)] = rat;
                else d.Remove(KeyRaton(clave, i));
            }
            // After the shift the last index is a duplicate and is dropped.
            d.Remove(KeyPack(clave, c - 1)); d.Remove(KeyPack(amb, c - 1)); d.Remove(KeySoloRueda(clave, c - 1));
            d.Remove(KeyRaton(clave, c - 1));
            // Máscara de ocultos: se quita el bit del eliminado y se corren los siguientes, como los datos.
            int ocu = LeerEntero(p, KeyOcultos(clave), 0);
            // Example with mask 1011, grupo 1, c 4: low is 0001, high is 1010 shifted right two
            // then left one, giving 0100; combined and masked to three bits, 0101.
            int low = ocu & ((1 << grupo) - 1), high = (ocu >> (grupo + 1)) << grupo;
            int nuevo = (low | high) & ((1 << (c - 1)) - 1);
            if (nuevo == (1 << (c - 1)) - 1) nuevo = 0;   // nunca todos ocultos
            d[KeyOcultos(clave)] = nuevo.ToString(CultureInfo.InvariantCulture);
            int act = act0;
            // Deleting the active pack keeps its index, which now holds its right neighbour, or
            // the new last pack when it was last; an active pack to the right moves down by one.
            int nAct = act == grupo ? Math.Min(grupo, c - 2) : (act > grupo ? act - 1 : act);
            // The base keys are reloaded from the renumbered copy, since the old base content may
            // belong to the deleted pack.
            d[clave] = Leer(p, KeyPack(clave, nAct));
            d[amb] = Leer(p, KeyPack(amb, nAct));
            d[KeyActivo(clave)] = nAct.ToString(CultureInfo.InvariantCulture);
            d[KeyCantidad(clave)] = (c - 1).ToString(CultureInfo.InvariantCulture);
            Interfaz.Hud.Cambios++;
            return true;
        }

        public static bool Cambiar(Player p, BarraProveedor b, int pack)
        {
            // Every call, even to the pack already active, turns the free group off.
            if (!Tiene(p, b) || pack < 0 || pack >= Cantidad(p, b)) return false;
            PonerLibre(p, false);   // volver al pack desactiva el grupo libre
            int activo = Activo(p, b);
            if (pack == activo) return true;
            string clave = b.Clave.Invoke(p), amb = ArtesUniversales.Key(BarraArtes.Ambito(p, b));
            var d = p.m_customData;
            // The active pack's current base content is saved to its numbered copy before the
            // target is loaded, or its edits would be lost.
            d[KeyPack(clave, activo)] = Leer(p, clave); d[KeyPack(amb, activo)] = Leer(p, amb);
            d[clave] = Leer(p, KeyPack(clave, pack)); d[amb] = Leer(p, KeyPack(amb, pack));
            d[KeyActivo(clave)] = pack.ToString(CultureInfo.InvariantCulture);
            Interfaz.Hud.Cambios++;
            return true;
        }

        /// <summary>
        /// Asigna a la casilla en curso, enlazando en la clave base el pack indicado
        /// (el resto de packs sigue intacto), con sus artes exactos para ese pack.
        /// </summary>
        public static void Asignar(Player p, BarraProveedor b, int pack, int casilla, RuedaOpcion opcion)
        {
            if (!Tiene(p, b) || pack < 0 || pack >= Cantidad(p, b) || opcion == null) return;
            // Slots 4 and up go to the wheel-only extras with their index rebased to 0–3; negative
            // slots are ignored.
            if (casilla >= 4) { AsignarSoloRueda(p, b, pack, casilla - 4, opcion); return; }
            if (casilla < 0) return;

            int activo = Activo(p, b);
            // Assigning to the active pack writes straight to the base keys through BarraArtes.
            if (pack == activo)
            {
                BarraArtes.Asignar(p, b.Id, casilla, opcion);
                return;
            }
            string clave = b.Clave.Invoke(p);
            string amb = ArtesUniversales.Key(BarraArtes.Ambito(p, b));
            Dictionary<string, string> custom = p.m_customData;
            bool tieneC = custom.TryGetValue(clave, out string sC);
            bool tieneA = custom.TryGetValue(amb, out string sA);
            // For an inactive pack, its copies are swapped in, assigned, and then the result is
            // copied back to the pack's own keys.
            try
            {
                custom[clave] = Leer(p, KeyPack(clave, pack));
                custom[amb] = Leer(p, KeyPack(amb, pack));
                BarraArtes.Asignar(p, b.Id, casilla, opcion);
                // If BarraArtes.Asignar throws, these copies are skipped and the pack keeps its
                // previous content, while finally still restores the base keys.
                custom[KeyPack(clave, pack)] = Leer(p, clave);
                custom[KeyPack(amb, pack)] = Leer(p, amb);
            }
            finally
            {
                if (tieneC) custom[clave] = sC; else custom.Remove(clave);
                if (tieneA) custom[amb] = sA; else custom.Remove(amb);
            }
        }

        private static void LlenarActual(Player p, BarraProveedor b, RuedaOpcion[] casillas)
        {
            // A provider that throws yields an empty bar rather than partial slots.
            try { b.Llenar(p, casillas); }
            catch (Exception e)
            {
                MTCorePlugin.Log.LogWarning("Barra «" + b.Id + "»: " + e.Message);
                Array.Clear(casillas, 0, casillas.Length);
            }
            // Las artes universales del ámbito ocupan sus casillas.
            string amb = BarraArtes.Ambito(p, b);
            // Universal arts of the scope override whatever the provider placed at the same index.
            for (int i = 0; i < casillas.Length; i++)
            {
                Habilidad h = ArtesUniversales.En(p, amb, i);
                if (h != null) casillas[i] = h.Opcion(p);
            }
        }

        public static bool Vacio(RuedaOpcion[] casillas)
        {
            foreach (RuedaOpcion o in casillas) if (o != null) return false;
            return true;
        }

        private static string Leer(Player p, string key)
        {
            // Missing keys and null values both read as an empty string, so callers can Split or
            // compare without null checks.
            return p.m_customData.TryGetValue(key, out string v) ? v ?? "" : "";
        }
    }

    // Transferencia entre casillas: el poder sale de su origen, el expulsado del destino ocupa
    // el origen y el poder ocupa el destino.
    internal static class TransferenciaCasillas
    {
        /// <summary>
        /// alternar is expected to toggle: assigning the value a slot already holds empties it, and
        /// each step is checked by reading back.
        /// </summary>
        internal static bool Ejecutar<T>(int origen, int destino, T poder, Func<int, T> leer, Action<int, T> alternar,
            Func<T, T, bool> iguales) where T : class
        {
            if (poder == null || destino < 0) return false;
            // A move onto its own slot succeeds without any change.
            if (origen == destino) return true;
            T exp = leer(destino);
            // The destination already holds the power, so nothing needs moving.
            if (iguales(exp, poder)) return true;
            if (origen >= 0)
            {
                // The origin must really hold the power, otherwise the move is refused before
                // anything is written.
                if (!iguales(leer(origen), poder)) return false;
                alternar(origen, poder);
                // Toggling the power off the origin must leave it empty before the destination is
                // touched.
                if (leer(origen) != null) return false;
            }
            // The displaced value is cleared from the destination first, so the power goes into an
            // empty slot.
            if (exp != null) { alternar(destino, exp); if (leer(destino) != null) return false; }
            alternar(destino, poder);
            if (!iguales(leer(destino), poder)) return false;
            // Swap completion: the displaced value fills the now empty origin; with no origin it
            // is simply dropped.
            if (origen >= 0 && exp != null)
            {
                alternar(origen, exp);
                if (!iguales(leer(origen), exp)) return false;
            }
            // Final read-back of both slots; any false result makes Colocar restore its snapshot.
            return iguales(leer(destino), poder) && (origen < 0 || iguales(leer(origen), exp));
        }
    }
}
