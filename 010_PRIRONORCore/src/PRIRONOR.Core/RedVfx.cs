/*
 * Replicates selected visual methods to nearby peers. `Visual` registers a method under a stable
 * hash of its signature and patches it with a Harmony prefix and finalizer. On a local call, the
 * prefix packs the method id, the local player's position, an optional context package and each
 * supported argument, then sends them as one routed RPC. `Recibir` unpacks them in the same
 * parameter order and drops its own echoes, senders farther than `Radio`, and calls whose target
 * no longer resolves. It then invokes the method with a null instance while `Replicando` is set.
 * The RPC handler is registered by the `ZNet.Awake` patch at the end.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Replica un método visual cerca de cada jugador, con el mismo estado y argumentos.
    ///
    /// Registrarlo con `Visual` guarda el método real y sus parámetros, y lo parchea con un
    /// prefijo que envía la llamada. Al recibir se restauran el contexto y los valores del
    /// emisor; si falta un argumento, no se llama al método porque se aplicaría sobre una
    /// pieza distinta.
    /// </summary>
    public static class RedVfx
    {
        /// <summary>
        /// The same name is used to send and to register the handler, so both must stay identical.
        /// </summary>
        private const string Rpc = "MT_RedVfx";
        /// <summary>
        /// Distance in world units; `Recibir` compares squared distances, so 100 becomes 10000.
        /// </summary>
        private const float Radio = 100f;
        /// <summary>
        /// Per one-second window; calls beyond 40 in a window are dropped, not queued.
        /// </summary>
        private const int MaxPorSegundo = 40;

        /// <summary>
        /// Serializers keyed by exact type; lookup does not walk base types, so a parameter
        /// declared as `Humanoid` has no entry and makes the method unsupported.
        /// </summary>
        private static readonly Dictionary<Type, Tipo> _tipos = new Dictionary<Type, Tipo>();
        /// <summary>
        /// Keyed by the patched method, which is what Harmony passes to `Prefijo` as
        /// `__originalMethod`.
        /// </summary>
        private static readonly Dictionary<System.Reflection.MethodBase, int> _ids =
            new Dictionary<System.Reflection.MethodBase, int>();
        /// <summary>
        /// Keyed by signature hash; the receiver can only resolve ids of methods it registered
        /// itself with the same signature.
        /// </summary>
        private static readonly Dictionary<int, Metodo> _metodos = new Dictionary<int, Metodo>();
        /// <summary>
        /// How many patched calls are currently running: each prefix adds one and each finalizer
        /// removes one. A patched method calling another patched method therefore sends only the
        /// outer call.
        /// </summary>
        private static int _profundidad;
        /// <summary>
        /// Sends counted in the current one-second window.
        /// </summary>
        private static int _enviados;
        /// <summary>
        /// Counts prefix calls that reached `Enviar`, including ones `Enviar` later discards.
        /// </summary>
        internal static int Intentos;

        /// <summary>Diagnóstico: cuenta cuántos métodos quedarían registrados, sin crear parches.</summary>
        public static bool SoloComprobar;
        /// <summary>
        /// Unscaled time at which the current rate window ends.
        /// </summary>
        private static float _segundo;
        public static int Registrados => _metodos.Count;

        /// <summary>Contexto opcional que viaja con cada llamada replicada.</summary>
        public static Action<ZPackage> EscribirContexto;
        public static Action<ZPackage> LeerContexto;
        public static Action RestaurarContexto;
        /// <summary>
        /// True only while a received call is being invoked, so the prefix it triggers does not
        /// send it back out.
        /// </summary>
        public static bool Replicando { get; private set; }
        /// <summary>
        /// Created on the first method that is actually patched.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Built-in serializers. A null string is written as "", so the receiver gets "" rather
        /// than null. `Color` travels as four floats.
        /// </summary>
        static RedVfx()
        {
            Registrar<float>((z, v) => z.Write(v), z => z.ReadSingle());
            Registrar<int>((z, v) => z.Write(v), z => z.ReadInt());
            Registrar<bool>((z, v) => z.Write(v), z => z.ReadBool());
            Registrar<string>((z, v) => z.Write(v ?? ""), z => z.ReadString());
            Registrar<Vector3>((z, v) => z.Write(v), z => z.ReadVector3());
            Registrar<Quaternion>((z, v) => z.Write(v), z => z.ReadQuaternion());
            Registrar<Color>((z, v) => { z.Write(v.r); z.Write(v.g); z.Write(v.b); z.Write(v.a); },
                z => new Color(z.ReadSingle(), z.ReadSingle(), z.ReadSingle(), z.ReadSingle()));

            // Characters travel as their ZDOID and are looked up again in the receiver's scene.
            _tipos[typeof(Character)] = new Tipo
            {
                Escribir = (z, o) => z.Write(Zdo(o as Character)),
                Leer = z => Buscar(z.ReadZDOID(), c => (object)c)
            };
            // If the ZDOID resolves to a non-player `Character`, the conversion yields null, which
            // becomes `NoEncontrado` and drops the call.
            _tipos[typeof(Player)] = new Tipo
            {
                Escribir = (z, o) => z.Write(Zdo(o as Player)),
                Leer = z => Buscar(z.ReadZDOID(), c => c as Player)
            };
            // A transform is sent as the ZDOID of the `Character` above it. The receiver gets that
            // character's own transform, not the child transform that was passed. A transform with
            // no `Character` parent arrives as null.
            _tipos[typeof(Transform)] = new Tipo
            {
                Escribir = (z, o) => z.Write(Zdo((o as Transform) != null ? ((Transform)o).GetComponentInParent<Character>() : null)),
                Leer = z => Buscar(z.ReadZDOID(), c => c.transform)
            };
        }

        /// <summary>
        /// `ZDOID.None` marks a genuinely null argument, as distinct from a target that exists but
        /// cannot be found.
        /// </summary>
        private static ZDOID Zdo(Character c)
        {
            return c != null ? c.GetZDOID() : ZDOID.None;
        }

        /// <summary>Resuelve el objetivo real; si ya no existe, es distinto de un objetivo nulo.</summary>
        private static object Buscar(ZDOID id, Func<Character, object> convertir)
        {
            // A null argument on the sender stays null and does not block the call.
            if (id == ZDOID.None) return null;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            object r = c != null ? convertir(c) : null;
            // A failed scene lookup or conversion both become the sentinel, which `Desempaquetar`
            // reports as `falta`.
            return r ?? NoEncontrado;
        }

        /// <summary>Centinela para un objetivo que no se encontró o no es del tipo esperado.</summary>
        private static readonly object NoEncontrado = new object();

        /// <summary>Enseña a empaquetar un tipo propio, leyéndolo y escribiéndolo campo a campo.</summary>
        public static void Registrar<T>(Action<ZPackage, T> escribir, Func<ZPackage, T> leer)
        {
            // Registering the same type again replaces its serializer; the closures cast between
            // `object` and `T`.
            _tipos[typeof(T)] = new Tipo
            {
                Escribir = (z, o) => escribir(z, (T)o),
                Leer = z => (object)leer(z)
            };
        }

        /// <summary>Empaqueta un struct o clase de campos sueltos (tipos base) sin escribir <c>Escribir</c>/<c>Leer</c>.</summary>
        public static void RegistrarPlano(Type t)
        {
            // Only public, non-readonly instance fields are sent; properties and private fields
            // keep their defaults on the receiver. Fields of unregistered types are skipped on
            // both sides, so the stream stays aligned.
            System.Reflection.FieldInfo[] campos = Array.FindAll(
                t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance),
                f => !f.IsInitOnly);
            // Orden estable: GetFields no garantiza el orden, se ordena por nombre (ordinal).
            Array.Sort(campos, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            _tipos[t] = new Tipo
            {
                Escribir = (z, o) =>
                {
                    // A presence flag comes first, so a null instance costs one bool.
                    z.Write(o != null);
                    if (o == null) return;
                    foreach (System.Reflection.FieldInfo c in campos)
                        EscribirValor(z, c.FieldType, c.GetValue(o));
                },
                Leer = z =>
                {
                    if (!z.ReadBool()) return null;
                    // Needs a struct or a parameterless constructor; the fields are then set on
                    // that instance.
                    object inst = Activator.CreateInstance(t);
                    foreach (System.Reflection.FieldInfo c in campos)
                        c.SetValue(inst, LeerValor(z, c.FieldType));
                    return inst;
                }
            };
        }

        /// <summary>
        /// `Nullable&lt;T&gt;` counts as supported when `T` is. Every enum is supported without
        /// registration.
        /// </summary>
        private static bool Soportado(Type t)
        {
            Type envuelto = Nullable.GetUnderlyingType(t) ?? t;
            return envuelto.IsEnum || _tipos.ContainsKey(envuelto);
        }

        private static void EscribirValor(ZPackage z, Type t, object v)
        {
            // Nullable values carry an extra presence bool before the value.
            Type envuelto = Nullable.GetUnderlyingType(t);
            if (envuelto != null)
            {
                z.Write(v != null);
                if (v == null) return;
                t = envuelto;
            }
            // Enums travel as their Int32 value.
            if (t.IsEnum) { z.Write(Convert.ToInt32(v)); return; }
            Tipo conv;
            // No serializer means nothing is written, and `LeerValor` mirrors this by reading
            // nothing.
            if (_tipos.TryGetValue(t, out conv)) conv.Escribir(z, v);
        }

        /// <summary>
        /// Must read exactly what `EscribirValor` wrote, in the same order, or every later argument
        /// is misread.
        /// </summary>
        private static object LeerValor(ZPackage z, Type t)
        {
            Type envuelto = Nullable.GetUnderlyingType(t);
            if (envuelto != null)
            {
                if (!z.ReadBool()) return null;
                t = envuelto;
            }
            if (t.IsEnum) return Enum.ToObject(t, z.ReadInt());
            Tipo conv;
            return _tipos.TryGetValue(t, out conv) ? conv.Leer(z) : null;
        }

        /// <summary>
        /// Replica <paramref name="m"/>. <paramref name="enviarSi"/> decide por llamada si se envía;
        /// los parámetros de tipos en <paramref name="ignorar"/> no se envían.
        /// </summary>
        public static void Visual(System.Reflection.MethodInfo m, Func<object[], bool> enviarSi = null,
            params Type[] ignorar)
        {
            if (m == null)
            {
                MTCorePlugin.Log.LogWarning("RedVfx: método nulo");
                return;
            }
            System.Reflection.ParameterInfo[] ps = m.GetParameters();
            // Every parameter must be supported or listed in `ignorar`. Ignored parameters are not
            // written and arrive as null.
            foreach (System.Reflection.ParameterInfo p in ps)
                if (!Soportado(p.ParameterType) && Array.IndexOf(ignorar, p.ParameterType) < 0)
                {
                    MTCorePlugin.Log.LogWarning("RedVfx: " + m.DeclaringType?.Name + "." + m.Name +
                                                " tiene un parámetro no enviable (" +
                                                p.ParameterType.Name + "); no se replica.");
                    return;
                }

            // For example, "Ns.Efecto.Chispa(UnityEngine.Vector3,System.Single)".
            // `GetStableHashCode` gives every process the same id for the same text, so sender and
            // receiver agree.
            string id = (m.DeclaringType != null ? m.DeclaringType.FullName : "") + "." + m.Name +
                     "(" + string.Join(",", Array.ConvertAll(ps, p => p.ParameterType.FullName)) + ")";
            int mid = id.GetStableHashCode();
            // A signature that is already registered is neither patched nor recorded twice.
            if (_metodos.ContainsKey(mid)) return; // ya puesto
            _ids[m] = mid;
            _metodos[mid] = new Metodo { Info = m, Params = ps, EnviarSi = enviarSi };

            // In check-only mode the method counts in `Registrados` but is never patched, so it
            // never sends.
            if (SoloComprobar) return;
            if (_harmony == null) _harmony = new Harmony("mushokutensei.redvfx");
            // A finalizer rather than a postfix, so the depth is decremented even when the
            // original method throws.
            _harmony.Patch(m,
                prefix: new HarmonyMethod(typeof(RedVfx), "Prefijo"),
                postfix: null,
                finalizer: new HarmonyMethod(typeof(RedVfx), "Final"));
        }

        /// <summary>Registra un método por nombre. No aborta el registro completo si falta el método.</summary>
        public static void Visual(Type tipo, string nombre, Func<object[], bool> enviarSi = null,
            params Type[] ignorar)
        {
            // If the name is not found, `AccessTools.Method` yields null and the overload above
            // logs it. Exceptions from lookup or patching are logged without stopping other
            // registrations.
            try { Visual(AccessTools.Method(tipo, nombre), enviarSi, ignorar); }
            catch (Exception e)
            {
                MTCorePlugin.Log.LogWarning("RedVfx: " + tipo.Name + "." + nombre + " no registrado: " + e.Message);
            }
        }

        /// <summary>
        /// Returns void, so the original method always runs locally whether or not it was sent.
        /// </summary>
        private static void Prefijo(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try
            {
                // Solo la llamada de entrada: las llamadas anidadas no se reenvían.
                if (_profundidad == 0 && !Replicando)
                {
                    Intentos++;
                    Enviar(__originalMethod, __args);
                }
            }
            catch (Exception e)
            {
                MTCorePlugin.Log.LogWarning("RedVfx (enviar): " + e.Message);
            }
            // Incremented outside the try, so it stays balanced with `Final` even when sending
            // throws.
            _profundidad++;
        }

        private static void Final()
        {
            // Guards against going below zero.
            if (_profundidad > 0) _profundidad--;
        }

        private static void Enviar(System.Reflection.MethodBase m, object[] args)
        {
            // Nothing is sent without the RPC system, the network, a local player or at least one
            // peer.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || Player.m_localPlayer == null) return;
            if (ZNet.instance.GetPeers().Count == 0) return;
            int id;
            Metodo met;
            if (!_ids.TryGetValue(m, out id) || !_metodos.TryGetValue(id, out met)) return;
            // `EnviarSi` sees the raw argument array and can veto single calls.
            if (met.EnviarSi != null && !met.EnviarSi(args)) return;

            // Example: the first call at t=10.3 opens a window ending at 11.3 with the counter
            // reset; calls up to 11.3 are counted, and the 41st is dropped.
            if (Time.unscaledTime >= _segundo) { _segundo = Time.unscaledTime + 1f; _enviados = 0; }
            if (++_enviados > MaxPorSegundo) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, Empaquetar(id, met, args, Player.m_localPlayer.transform.position));
        }

        /// <summary>
        /// Layout: int id, sender position, nested context package (empty when no writer is set),
        /// then the supported arguments in parameter order.
        /// </summary>
        internal static ZPackage Empaquetar(int id, Metodo met, object[] args, Vector3 desde)
        {
            ZPackage z = new ZPackage();
            z.Write(id);
            z.Write(desde);
            ZPackage ctx = new ZPackage();
            EscribirContexto?.Invoke(ctx);
            z.Write(ctx);
            for (int i = 0; i < met.Params.Length; i++)
            {
                Type t = met.Params[i].ParameterType;
                // The reader skips the same unsupported parameters, so both sides need the same
                // serializer registrations.
                if (Soportado(t)) EscribirValor(z, t, args[i]);
            }
            return z;
        }

        internal static object[] Desempaquetar(ZPackage z, out Metodo met, out Vector3 desde,
            out ZPackage ctx, out bool falta)
        {
            met = null;
            ctx = null;
            falta = false;
            // The id and position are read before the lookup; an unknown id returns null without
            // reading further.
            int mid = z.ReadInt();
            desde = z.ReadVector3();
            if (!_metodos.TryGetValue(mid, out met)) return null;
            ctx = z.ReadPackage();
            object[] args = new object[met.Params.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Type t = met.Params[i].ParameterType;
                args[i] = Soportado(t) ? LeerValor(z, t) : null;
                // Stops at the first missing target and flags it, so the method is never called on
                // a different object.
                if (args[i] == NoEncontrado) { falta = true; return args; }
            }
            return args;
        }

        internal static Metodo Registrado(System.Reflection.MethodBase m)
        {
            int id;
            return _ids.TryGetValue(m, out id) ? _metodos[id] : null;
        }

        /// <summary>
        /// Returns 0 for an unregistered method.
        /// </summary>
        internal static int IdDe(System.Reflection.MethodBase m)
        {
            int id;
            return _ids.TryGetValue(m, out id) ? id : 0;
        }

        private static void Recibir(long remitente, ZPackage z)
        {
            // Drops the sender's own echo of its broadcast.
            if (ZRoutedRpc.instance == null || remitente == ZDOMan.GetSessionID()) return;
            Player yo = Player.m_localPlayer;
            if (yo == null) return;
            try
            {
                object[] args = Desempaquetar(z, out Metodo met, out Vector3 desde, out ZPackage ctx, out bool falta);
                if (args == null || falta) return;
                // Compares the sender's position at send time with the receiver's current
                // position.
                if ((desde - yo.transform.position).sqrMagnitude > Radio * Radio) return;

                // Set before the context is applied. The finally block clears it and restores the
                // context even if the invoke throws.
                Replicando = true;
                try
                {
                    LeerContexto?.Invoke(ctx);
                    met.Info.Invoke(null, args);
                }
                finally
                {
                    Replicando = false;
                    RestaurarContexto?.Invoke();
                }
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the target, so the inner message is the
                // useful one.
                MTCorePlugin.Log.LogWarning("RedVfx (recibir): " + (e.InnerException ?? e).Message);
            }
        }

        internal static void RegistrarRpc()
        {
            // Does nothing until the routed RPC system exists.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, Recibir);
        }

        private sealed class Tipo
        {
            public Action<ZPackage, object> Escribir;
            public Func<ZPackage, object> Leer;
        }

        internal sealed class Metodo
        {
            public System.Reflection.MethodInfo Info;
            public System.Reflection.ParameterInfo[] Params;
            public Func<object[], bool> EnviarSi;
        }
    }

    /// <summary>
    /// Registers the handler after each `ZNet` wakes.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class RedVfxRegistroPatch
    {
        private static void Postfix()
        {
            RedVfx.RegistrarRpc();
        }
    }
}
