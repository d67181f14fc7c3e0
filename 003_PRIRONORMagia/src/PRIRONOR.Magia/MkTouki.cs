using HarmonyLib;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Touki de la armadura: encendida, da a quien tiene un nivel menor la protección del
    // nivel NivelArmadura.
    public static class MkTouki
    {
        public const int NivelArmadura = 4;

        public static int NivelReal(Player p) => PRIRONOR.Core.Touki.ToukiRules.Level(p);

        // Multiplicador de daño que, sobre lo que ya quita el nivel real, deja lo del nivel de la armadura.
        public static float Extra(int real, float porNivel)
        {
            if (real >= NivelArmadura) return 1f;
            float uNuestro = Mathf.Clamp01(1f - ToukiRules.Fuerza(NivelArmadura) * porNivel);
            float uDeEl = Mathf.Clamp01(1f - ToukiRules.Fuerza(real) * porNivel);
            return uDeEl > 0f ? Mathf.Clamp01(uNuestro / uDeEl) : 1f;
        }
    }

    // ── Defensa ──────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class MkToukiDefensaPatch
    {
        // Prefix: el daño se reduce antes de que lo procese el original.
        static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || hit == null || __instance != Player.m_localPlayer) return;
            if (!ArmaduraMk1.Powered) return;
            if (hit.m_hitType == HitData.HitType.Fall) return;   // las caídas no se reducen

            int real = MkTouki.NivelReal((Player)(object)__instance);
            float duro = MkTouki.Extra(real, PRIRONOR.Core.CoreConfig.DurezaPorNivel.Value);
            float magico = MkTouki.Extra(real, PRIRONOR.Core.CoreConfig.ResistenciaMagicaPorNivel.Value);
            hit.m_damage.m_blunt *= duro;
            hit.m_damage.m_slash *= duro;
            hit.m_damage.m_pierce *= duro;
            hit.m_damage.m_fire *= magico;
            hit.m_damage.m_frost *= magico;
            hit.m_damage.m_lightning *= magico;
            hit.m_damage.m_poison *= magico;
            hit.m_damage.m_spirit *= magico;
        }
    }

    // ── La regeneración de la Mk-II ──────────────────────────────────
    // Con la Mk-II encendida, el jugador regenera lo que al pasivo de su nivel le falta para
    // ser el del nivel de la armadura. Se acumula y se cura al llegar a un punto entero.
    public class MkToukiRegen : MonoBehaviour
    {
        float _pendiente;

        void Update()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !ArmaduraMk1.Powered || ArmaduraMk1.Actual(p) != VarianteMk.Mk2) { _pendiente = 0f; return; }
            float max = p.GetMaxHealth();
            if (p.GetHealth() >= max) { _pendiente = 0f; return; }

            int real = MkTouki.NivelReal(p);
            if (real >= MkTouki.NivelArmadura) return;
            float tasa = SE_ToukiPasivo.VidaRegenAhora(MkTouki.NivelArmadura) - (real > 0 ? SE_ToukiPasivo.VidaRegenAhora(real) : 0f);
            if (tasa <= 0f) return;

            _pendiente += max * tasa * Time.deltaTime;
            if (_pendiente >= 1f)
            {
                p.Heal(_pendiente, false);
                _pendiente = 0f;
            }
        }
    }
}
