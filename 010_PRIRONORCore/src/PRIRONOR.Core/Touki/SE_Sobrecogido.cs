/*
 * Freezes its carrier: the status effect zeroes movement speed and jump, and the Harmony prefix on
 * Humanoid.StartAttack refuses attacks while the effect is present. Register builds the effect
 * with a 2.5 s default and adds it through Jotunn. SetLevel can replace the duration, and Setup
 * shortens it for players.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    public class SE_Sobrecogido : StatusEffect
    {
        public const string Name = "MT_Sobrecogido";
        /// <summary>
        /// Stable hash of the name, used by the attack patch and by lookups in the status manager.
        /// </summary>
        public static readonly int Hash = Name.GetStableHashCode();

        public static void Register()
        {
            SE_Sobrecogido se = ScriptableObject.CreateInstance<SE_Sobrecogido>();
            se.name = Name;
            se.m_name = PRIRONOR.Core.I18n.Tr.Token("core_se_sobrecogido");
            se.m_tooltip = PRIRONOR.Core.I18n.Tr.Token("core_se_sobrecogido_tt");
            se.m_ttl = 2.5f;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

         public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A positive skillLevel is taken directly as the duration in seconds; zero or less
            // keeps the current one.
            if (skillLevel > 0f) m_ttl = skillLevel;
        }

        /// <summary>
        /// For players the duration becomes the smaller of the current ttl and 1.5, and a ttl of
        /// zero or less is read as 1.5: 2.5 gives 1.5, 1.0 stays 1.0.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            // el jugador no se queda clavado tanto tiempo
            if (character is Player) m_ttl = Mathf.Min(m_ttl > 0f ? m_ttl : 1.5f, 1.5f);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        { speed = 0f; }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) { jump = Vector3.zero; }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class AtaqueSobrecogidoPatch
    {
        /// <summary>
        /// Returning false skips the original method, and __result false reports that no attack
        /// started; a null status manager lets the attack go ahead.
        /// </summary>
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            SEMan m = __instance.GetSEMan();
            if (m == null || !m.HaveStatusEffect(SE_Sobrecogido.Hash)) return true;
            __result = false;
            return false;
        }
    }
}
