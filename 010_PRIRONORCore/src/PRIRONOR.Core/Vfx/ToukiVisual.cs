using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Utils;
using PRIRONOR.Core.Touki;

namespace PRIRONOR.Core.Vfx
{
    /// <summary>
    /// Lectura común del tōki para los visuales (aura, llamas, manos). El jugador local lo
    /// calcula y lo publica en su ZDO; para cualquier otro personaje se lee de ese ZDO, así
    /// que todos los clientes lo ven con la misma medida sin RPC propio.
    /// </summary>
    public static class ToukiVisual
    {
        /// <summary>
        /// The keys are stable string hashes, so every client resolves the same ZDO slot. Renaming
        /// a string makes peers running the other name read 0.
        /// </summary>
        private static readonly int KeyFactor = StringExtensionMethods.GetStableHashCode("mt_toki_f");
        private static readonly int KeyActivo = StringExtensionMethods.GetStableHashCode("mt_toki_a");
        private static readonly int KeyNivel  = StringExtensionMethods.GetStableHashCode("mt_toki_n");

        /// <summary>
        /// El factor del tōki del personaje (el jugador local si <paramref name="para"/> es null).
        /// Además dice si el tōki está activo, su nivel y la aparición en curso (1 fuera del
        /// rugido). Para el jugador local publica factor × aparición; para los demás se lee
        /// lo publicado.
        /// </summary>
        public static float Leer(Character para, out Character p, out bool activo, out int nivel, out float aparicion)
        {
            activo = false; nivel = 0; aparicion = 1f;
            if (para == null)                       // mirando a MI local
            {
                var jugador = Player.m_localPlayer;
                p = jugador;
                if (jugador == null || jugador.IsDead()) return 0f;
                float f = Manto.Factor(jugador);
                activo = Manto.Active;
                nivel = ToukiRules.Level(jugador);
                aparicion = RugidoToki.Aparicion;
                // The published value is factor × aparicion, but the bare factor is returned.
                // Remote readers therefore get the rug-scaled value with aparicion left at 1, so
                // they never apply the scaling twice.
                Publicar(jugador, f * aparicion, activo, nivel);
                return f;
            }
            p = para;
            if (para.IsDead()) return 0f;
            var zv = para.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid()) return 0f;          // sin red: nadie más lo ve
            var z = zv.GetZDO();
            activo = z.GetBool(KeyActivo, false);
            nivel = z.GetInt(KeyNivel, 0);
            return z.GetFloat(KeyFactor, 0f);
        }

        /// <summary>
        /// Lo cuelga del ZDO del personaje para que lo lean los demás, pero solo desde el dueño
        /// y solo si cambia, para no ensuciar el ZDO en cada fotograma.
        /// </summary>
        public static void Publicar(Character c, float factor, bool activo, int nivel)
        {
            var zv = c != null ? c.GetComponent<ZNetView>() : null;
            if (zv == null || !zv.IsValid() || !zv.IsOwner()) return;
            var z = zv.GetZDO();
            // The factor is only rewritten when it moves by more than 0.05. A change from 0.50 to
            // 0.54 stays unpublished, so remote clients can lag by up to that amount.
            if (Mathf.Abs(z.GetFloat(KeyFactor, 0f) - factor) > 0.05f) z.Set(KeyFactor, factor);
            if (z.GetBool(KeyActivo, false) != activo) z.Set(KeyActivo, activo);
            if (z.GetInt(KeyNivel, 0) != nivel) z.Set(KeyNivel, nivel, false);
        }

        /// <summary>
        /// ¿Tiene este personaje un factor de tōki publicado mayor que cero?
        /// </summary>
        internal static bool TieneToki(Character c)
        {
            var zv = c != null ? c.GetComponent<ZNetView>() : null;
            return zv != null && zv.IsValid() && zv.GetZDO().GetFloat(KeyFactor, 0f) > 0f;
        }
    }

    /// <summary>
    /// Pone los visuales del tōki (aura, cuerpo, manos y puños) a un personaje ajeno en cuanto
    /// tiene factor publicado. Se revisa una vez por segundo; al jugador local no se le pone nada.
    /// </summary>
    public class ToukiRemoto : MonoBehaviour
    {
        private Character _c;
        private bool _puesto;
        private float _siguiente;

        private void Awake() => _c = GetComponent<Character>();

        private void Update()
        {
            // Una vez puestos los visuales, no se vuelve a mirar.
            if (_puesto || Time.time < _siguiente) return;
            _siguiente = Time.time + 1f;
            // This check repeats every second until it succeeds. A character whose factor is still
            // 0 is retried, never dropped.
            if (_c == null || _c == Player.m_localPlayer || !ToukiVisual.TieneToki(_c)) return;
            // The flag is set before the components are added, so a character never gets two sets
            // of visuals.
            _puesto = true;
            gameObject.AddComponent<ToukiAura>().Para = _c;
            gameObject.AddComponent<ToukiCuerpo>().Para = _c;
            gameObject.AddComponent<ToukiManos>().Para = _c;
            gameObject.AddComponent<ToukiPunos>().Para = _c;
        }
    }

    /// <summary>
    /// Cuelga <see cref="ToukiRemoto"/> de cada humanoide al despertar.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    public static class ToukiRemotoPatch
    {
        private static void Postfix(Character __instance)
        {
            // The GetComponent check keeps a second Awake on the same object from stacking another
            // checker.
            if (__instance is Humanoid && __instance.GetComponent<ToukiRemoto>() == null)
                __instance.gameObject.AddComponent<ToukiRemoto>();
        }
    }
}
