using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Core;

namespace PRIRONOR.Espada
{
    /// <summary>Maestría y durabilidad del filo.
    ///   1. <b>Ahorro al atacar</b>: cada golpe cuesta menos desgaste. Prefix captura la
    ///      durabilidad antes del desgaste del juego; Postfix, cuánto perdió; devuelve la parte
    ///      ahorrada y lo no ahorrado va a un banco que paga reparación.
    ///   2. <b>Reparación al entrenar</b> (espada/agua/norte): cada golpe repara el arma con lo
    ///      que haya en el banco.</summary>
    [HarmonyPatch]
    public static class DurabilidadPatch
    {
        private static ItemDrop.ItemData _armaCuidada;
        private static float _credito;

        /// <summary>
        /// The same Prefix and Postfix wrap both Attack.Start and OnAttackTrigger.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "Start");
            yield return AccessTools.Method(typeof(Attack), "OnAttackTrigger");
        }

        static void Prefix(Attack __instance, object[] __args, out float __state)
        {
            // -1 means "not tracked", and Postfix returns at once.
            __state = -1f;
            // Start recibe el dueño y el arma como argumentos: el ataque (una copia nueva) aún no los tiene.
            bool inicio = __args.Length > 5;
            var w = inicio ? __args[5] as ItemDrop.ItemData : Weapon(__instance);
            if ((inicio ? __args[0] as Humanoid : Owner(__instance)) != Player.m_localPlayer) return; // solo el jugador
            // The bank belongs to one weapon. Switching weapons, or reaching full durability,
            // empties it.
            if (w != _armaCuidada) { _armaCuidada = w; _credito = 0f; }
            if (w != null && w.m_durability >= w.GetMaxDurability()) _credito = 0f;
            if (w != null) __state = w.m_durability;
        }

        static void Postfix(Attack __instance, float __state)
        {
            if (__state < 0f) return;
            var w = Weapon(__instance);
            var p = Player.m_localPlayer;
            if (w == null || p == null) return;
            if (w.m_durability >= __state) return; // sin daño a la durabilidad (golpea al vacío…)

            // Worked example: a loss of 2 with a saving of 0.3 returns 0.6 to the weapon and
            // passes the remaining 1.4 to the credit rules.
            float loss = __state - w.m_durability;
            float save = loss * Ahorro(p, w);
            // The refund never pushes durability above the maximum.
            w.m_durability = UnityEngine.Mathf.Min(w.GetMaxDurability(), w.m_durability + save);
            _credito += DesgasteArmaRules.Credito(loss - save);
        }

        /// <summary>Qué fracción del desgaste se ahorra: habilidad con esta arma + la maestría más
        /// alta entre espada/agua/norte, con el tope de la configuración.</summary>
        public static float Ahorro(Player p, ItemDrop.ItemData w)
        {
            float skill = p.GetSkillLevel(w.m_shared.m_skillType) / 100f;
            int m = UnityEngine.Mathf.Max(Estilos.Rank(p, Estilo.Espada),
                UnityEngine.Mathf.Max(Estilos.Rank(p, Estilo.Agua), Estilos.Rank(p, Estilo.Norte)));
            // Worked example: skill 50 gives 0.25, and the highest rank 3 gives 3/6 × 0.45 =
            // 0.225. The rules receive 0.475 together with the configured cap.
            return DesgasteArmaRules.Ahorro(skill * 0.5f + m / 6f * 0.45f,
                MTEspadaPlugin.DurabilidadMaxAhorro.Value);
        }

        /// <summary>Entrenamiento: si hay banco y el filo está dañado, lo repara.</summary>
        public static void RepararAlGolpear(Player p)
        {
            var w = p?.GetCurrentWeapon();
            if (w == null || !w.m_shared.m_useDurability || w.m_durability >= w.GetMaxDurability()) return;
            // Only the weapon whose bank this is can be repaired.
            if (w != _armaCuidada || w.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                || w.m_shared.m_skillType == Skills.SkillType.BloodMagic) return; // magia: sin la durabilidad del filo
            int m = UnityEngine.Mathf.Max(Estilos.Rank(p, Estilo.Espada),
                UnityEngine.Mathf.Max(Estilos.Rank(p, Estilo.Agua), Estilos.Rank(p, Estilo.Norte)));
            if (m <= 0) return;
            // Worked example: max durability 200, rank 2 and multiplier 1 ask for 1.0 per hit.
            // DesgasteArmaRules.Reparacion then limits that against the bank.
            float reparo = DesgasteArmaRules.Reparacion(
                w.GetMaxDurability() * 0.0025f * m * MTEspadaPlugin.DurabilidadReparar.Value,
                _credito);
            // Whatever is repaired is taken out of the bank.
            _credito -= reparo;
            w.m_durability = UnityEngine.Mathf.Min(w.GetMaxDurability(), w.m_durability + reparo);
        }

        // Accesos a los campos del ataque, preparados una vez en Campos.
        static ItemDrop.ItemData Weapon(Attack a)
            => PRIRONOR.Core.Campos.AtaqueArma(a);
        static Humanoid Owner(Attack a)
            => PRIRONOR.Core.Campos.AtaquePersonaje(a);
    }
}
