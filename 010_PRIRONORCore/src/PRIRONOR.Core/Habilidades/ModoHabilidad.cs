using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Core.Habilidades
{
    /// <summary>
    /// Kit de habilidades: aporta su catálogo (nombre, icono), se registra en la barra de casillas y en la rueda M como atajo.
    /// Las casillas del kit se guardan en los datos del jugador, bajo su `Clave(p)`.
    /// </summary>
    public abstract class KitHabilidades
    {
        /// <summary>
        /// The Id is both the provider id for the bar and the wheel and the suffix of the default
        /// storage key.
        /// </summary>
        public readonly string Id;
        public readonly int Prioridad;

        protected KitHabilidades(string id, int prioridad)
        {
            Id = id;
            Prioridad = prioridad;
        }

        /// <summary>
        /// The bar also requires the player to be alive; the wheel uses this check alone.
        /// </summary>
        public abstract bool Activo(Player p);

        /// <summary>Dónde guarda el jugador las casillas del kit; por defecto, con el Id del kit como sufijo</summary>
        public virtual string Clave(Player p) => "MT.Kit." + Id;

        public abstract string Nombre(Player p);
        public abstract IEnumerable<Habilidad> Habilidades(Player p);

        /// <summary>
        /// TODAS las habilidades del kit, estén o no aprendidas: el catálogo las necesita antes de aprenderlas
        /// </summary>
        public virtual IEnumerable<Habilidad> Todas => System.Array.Empty<Habilidad>(); // por defecto, ninguna; todo kit declara la suya

        /// <summary>
        /// One cache per kit instance, keyed only on the identity of the stored string.
        /// </summary>
        private string _leidoV;
        private string[] _leido;

        public void Registrar()
        {
            // The catalogue gets every skill, including unlearned ones, before the bar and the
            // wheel are hooked up.
            Catalogo.Registrar(Todas);
            PRIRONOR.Core.Barra.BarraArtes.Registrar(new PRIRONOR.Core.Barra.BarraProveedor
            {
                Id = Id, Prioridad = Prioridad, Activo = p => !p.IsDead() && Activo(p),
                Llenar = Llenar, Usar = Usar, Asignar = Asignar,
                Clave = Clave, Nombre = Nombre, SoloEquipado = SoloEquipado
            });
            // atajo M: las mismas habilidades, elegidas a través del kit
            PRIRONOR.Core.Rueda.Ruedas.Registrar(new PRIRONOR.Core.Rueda.RuedaProveedor
            {
                Id = Id, Prioridad = Prioridad,
                Activo = Activo,
                Llenar = LlenarRueda,
                Elegir = (p, o) => { if (o.Dato is Habilidad h) ElegirEnRueda(p, h); },
                VaciaKey = VaciaKey
            });
        }

        /// <summary>
        /// Qué hace elegir una habilidad en la rueda. Por defecto, usarla
        /// </summary>
        protected virtual void ElegirEnRueda(Player p, Habilidad h) => h.Usar(p);

        /// <summary>
        /// Las casillas del kit tal como están guardadas en el jugador
        /// </summary>
        private string[] Casillas(Player p)
        {
            string v = null;
            // A missing key leaves v null, which Leer turns into 4 slots.
            if (p != null) p.m_customData.TryGetValue(Clave(p), out v);
            return PRIRONOR.Core.Barra.BarraRules.Leer(v, 4);
        }

        /// <summary>
        /// La misma lectura, pero guardada mientras el texto guardado sea el mismo (por referencia): se pide cada frame y así no se vuelve a parsear.
        /// El que la pide no debe conservar ni modificar el resultado
        /// </summary>
        private string[] CasillasLectura(Player p)
        {
            string v = null;
            if (p != null) p.m_customData.TryGetValue(Clave(p), out v);
            // A reference check, not a content check. Asignar stores a new string, which forces a
            // re-parse. The _leido null test covers the first call, when both v and _leidoV may be
            // null.
            if (_leido != null && ReferenceEquals(v, _leidoV)) return _leido;
            _leidoV = v;
            return _leido = PRIRONOR.Core.Barra.BarraRules.Leer(v, 4);
        }
        private Habilidad En(Player p, string id) => string.IsNullOrEmpty(id) ? null : DeId(p, id);

        private void Llenar(Player p, PRIRONOR.Core.Rueda.RuedaOpcion[] casillas)
        {
            // Only this per-frame path uses the cached array. Usar and Asignar read fresh, because
            // BarraRules.Asignar writes into the array it receives and would corrupt the cache.
            var o = CasillasLectura(p);
            for (int i = 0; i < casillas.Length && i < o.Length; i++)
                casillas[i] = En(p, o[i])?.Opcion(p);
        }

        private void LlenarRueda(Player p, List<PRIRONOR.Core.Rueda.RuedaOpcion> lista)
        {
            foreach (var h in Habilidades(p)) lista.Add(h.Opcion(p));
        }

        private bool Usar(Player p, int casilla)
        {
            var h = En(p, Casillas(p)[casilla]);
            if (h == null) return false;
            // True even when the use fails: the slot held a skill, so the press is consumed. False
            // only means the slot was empty or unknown.
            if (!h.Usar(p)) PRIRONOR.Core.Barra.BarraArtes.Fallo(casilla); // no se pudo usar: la barra lo marca como fallo
            return true;
        }

        private int Asignar(Player p, int casilla, object dato)
        {
            var h = dato as Habilidad; // solo vale lo que sea de este kit
            var id = h != null ? IdDe(h) : null;
            // Rejects anything that is not the player's own instance from this kit, compared by
            // reference. Skills from other kits and unlearned skills fail this check.
            if (string.IsNullOrEmpty(id) || DeId(p, id) != h) return -1;
            var o = Casillas(p);
            int puesta = PRIRONOR.Core.Barra.BarraRules.Asignar(o, casilla, id);
            // Nothing is written when the placement is refused (-1).
            if (puesta != -1) p.m_customData[Clave(p)] = PRIRONOR.Core.Barra.BarraRules.Escribir(o);
            return puesta;
        }

        /// <summary>El id con el que una habilidad se guarda en una casilla</summary>
        protected virtual string IdDe(Habilidad h) => h?.Clave; // por defecto, la clave de cada habilidad

        /// <summary>La habilidad del kit que tiene ese id, o `null`</summary>
        protected virtual Habilidad DeId(Player p, string id)
        {
            // The first match wins, so ids must be unique within a kit.
            foreach (var h in Habilidades(p)) if (IdDe(h) == id) return h;
            return null;
        }

        /// <summary>
        /// La etiqueta de una casilla vacía de este kit en la rueda
        /// </summary>
        protected virtual string VaciaKey => "core_wheel_nothing";

        /// <summary>
        /// Si las habilidades del kit solo se ofrecen con su equipo puesto
        /// </summary>
        public virtual bool SoloEquipado => false;
    }

    /// <summary>Los iconos del modo de lanzar de un hechizo</summary>
    public static class MarcasModo
    {
        /// <summary>El nombre del icono de lo que un hechizo VA A HACER ahora</summary>
        public static string NombreModo(Activacion saleAhora, ModoLanzar modo, Disparo disparo)
        {
            // Mantener manda sobre cómo sale
            if (modo == ModoLanzar.Mantener) return "modo_mantener";
            switch (saleAhora)
            {
                case Activacion.Elegida:   return "modo_clic";
                case Activacion.Postura:   return "modo_postura";
                // Disparos other than Flecha use the strike icon.
                case Activacion.Preparada: return disparo == Disparo.Flecha ? "modo_flecha" : "modo_golpe";
                default:                   return "modo_instante";
            }
        }

        /// <summary>El icono de cómo lanza ahora el hechizo, con su modo en vigor</summary>
        public static Sprite Modo(Habilidad h, Player p) => h == null ? null : PRIRONOR.Core.Diario.Arte.Icono(NombreModo(h.SaleAhora(p), h.Modo, h.Disparo));

        /// <summary>El icono de un modo de lanzar este hechizo; si es el suyo, el de cómo sale ahora</summary>
        public static Sprite DeModo(Habilidad h, ModoLanzar modo, Player p)
        {
            if (h == null) return null;
            // The spell's current mode shows the live icon for how it fires right now.
            if (modo == h.Modo) return Modo(h, p);
            switch (modo)
            {
                // El icono del modo en sí
                case ModoLanzar.AlInstante: return PRIRONOR.Core.Diario.Arte.Icono("modo_instante");
                case ModoLanzar.Mantener:   return PRIRONOR.Core.Diario.Arte.Icono("modo_mantener");
                case ModoLanzar.ConClic:    return PRIRONOR.Core.Diario.Arte.Icono("modo_clic");
                // Normal and any other mode show the icon for the spell's default activation, not
                // for SaleAhora.
                default:                    return PRIRONOR.Core.Diario.Arte.Icono(NombreModo(h.Activacion, ModoLanzar.Normal, h.Disparo));
            }
        }

        /// <summary>El icono de Toki para este hechizo, o `null` si no se puede lanzar con Toki</summary>
        public static Sprite Toki(Habilidad h)
        {
            if (h == null) return null;
            switch (h.ModoToki)
            {
                case ModoToki.Obligatorio: return PRIRONOR.Core.Diario.Arte.Icono("modo_toki");
                case ModoToki.OMana:       return PRIRONOR.Core.Diario.Arte.Icono("modo_toki_mana"); // con o sin maná
                default:                   return null; // siempre hay que pagar: sin insignia
            }
        }
    }

    /// <summary>
    /// Cómo se lanza cada hechizo. Lo elige el jugador en los Ajustes, y se guarda en su propio archivo (mushokutensei.modos.cfg).
    ///
    /// El archivo no guarda los de serie —son de fábrica, en el código—: solo los que el jugador haya cambiado
    /// </summary>
    public static class ModosLanzar
    {
        /// <summary>El modo de serie de cada hechizo, por su código</summary>
        public static readonly Dictionary<string, ModoLanzar> Fabrica = new Dictionary<string, ModoLanzar>();

        /// <summary>
        /// Holds only the modes that differ from Fabrica. Poner removes an entry as soon as it
        /// matches again.
        /// </summary>
        private static readonly Dictionary<string, ModoLanzar> DelJugador = new Dictionary<string, ModoLanzar>();
        private static bool _cargado;

        private static string Ruta => System.IO.Path.Combine(Paths.ConfigPath, "mushokutensei.modos.cfg");

        /// <summary>El modo en vigor: el del jugador si lo cambió, si no el de fábrica</summary>
        public static ModoLanzar De(Habilidad h)
        {
            if (h == null) return ModoLanzar.Normal;
            Cargar();
            // A saved mode the spell can no longer use falls back to Normal without rewriting the
            // file.
            if (DelJugador.TryGetValue(h.Codigo, out var d)) return Valido(h, d);
            if (Fabrica.TryGetValue(h.Codigo, out var f)) return Valido(h, f);
            return ModoLanzar.Normal;
        }
        private static ModoLanzar Valido(Habilidad h, ModoLanzar m)
        {
            // Solo un modo que el hechizo sepa lanzar sale tal cual; cualquier otro vuelve a Normal
            var posibles = h.ModosPosibles();
            return posibles != null && System.Array.IndexOf(posibles, m) >= 0 ? m : ModoLanzar.Normal;
        }

        /// <summary>Pasa al siguiente de los modos posibles, en orden, y lo guarda</summary>
        public static ModoLanzar Siguiente(Habilidad h)
        {
            var posibles = h?.ModosPosibles();
            if (posibles == null || posibles.Length == 0) return ModoLanzar.Normal;
            // If the current mode is not in the list, IndexOf gives -1 and the cycle starts at the
            // first entry. Example: for [Normal, Mantener, ConClic], Mantener goes to ConClic and
            // ConClic goes back to Normal.
            int i = System.Array.IndexOf(posibles, De(h));
            var s = posibles[(i + 1) % posibles.Length];
            Poner(h, s);
            return s;
        }

        /// <summary>Pone el modo y lo guarda; si es el de fábrica, se quita del archivo</summary>
        public static void Poner(Habilidad h, ModoLanzar m)
        {
            Cargar();
            // A spell with no factory entry counts as Normal, so choosing Normal deletes its line.
            var fabrica = Fabrica.TryGetValue(h.Codigo, out var f) ? f : ModoLanzar.Normal;
            if (m == fabrica) DelJugador.Remove(h.Codigo); else DelJugador[h.Codigo] = m;
            // The whole file is rewritten on every change: hand-written comments and lines that
            // failed to parse are lost.
            Guardar();
        }

        private static void Cargar()
        {
            if (_cargado) return;
            // Set before reading, so the file is read once per session and a failed read is not
            // retried. Later edits to the file are not picked up.
            _cargado = true;
            try
            {
                if (!System.IO.File.Exists(Ruta)) return;
                foreach (var raw in System.IO.File.ReadAllLines(Ruta))
                {
                    var linea = raw.Trim();
                    if (linea.Length == 0 || linea[0] == '#') continue;
                    int i = linea.IndexOf('=');
                    // Lines with no key before the '=' are skipped.
                    if (i <= 0) continue;
                    var clave = linea.Substring(0, i).Trim(); var valor = linea.Substring(i + 1).Trim();
                    // Matching is case-insensitive, and a repeated key overrides the earlier one.
                    // Enum.Parse also accepts numbers, and Valido filters those.
                    try { DelJugador[clave] = (ModoLanzar)System.Enum.Parse(typeof(ModoLanzar), valor, true); }
                    catch (System.Exception ex) { PRIRONOR.Core.AvisoUnaVez.Log("ModosLanzar:80", ex); } // un valor desconocido se ignora
                }
            }
            catch (System.Exception e) { MTCorePlugin.Log.LogWarning($"Modos de lanzamiento: {e.Message}"); }
        }

        private static void Guardar()
        {
            try
            {
                var lineas = new List<string>
                {
                    "# Modos de lanzamiento de MT (solo lo que cambiaste; se elige en la ventana de packs, tecla P).",
                    "# Normal · AlInstante · Mantener · ConClic. Borra una línea para volver al valor de fábrica."
                };
                foreach (var kv in DelJugador) lineas.Add($"{kv.Key} = {kv.Value}");
                System.IO.File.WriteAllLines(Ruta, lineas.ToArray());
            }
            catch (System.Exception e) { MTCorePlugin.Log.LogWarning($"Modos de lanzamiento: {e.Message}"); }
        }
    }
}
