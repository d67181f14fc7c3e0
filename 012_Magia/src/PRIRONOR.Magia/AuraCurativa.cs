using PRIRONOR.Core;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // "Healing aura": heals 1 health every half second. The number of ticks grows with Healing.
    public class AuraCurativa : MonoBehaviour
    {
        private const float Tick = 0.5f;
        private Character _target;
        private float _left;
        private float _timer;

        /// <summary>
        /// Ticks, not seconds. With no caster it is 5 ticks. Healing level 10 gives 5 + 0.2 × 10 =
        /// 7 ticks, which is 3.5 seconds.
        /// </summary>
        public static float Total(Player caster) => caster == null ? 5 : 5 + 0.2f * Escuelas.Level(caster, Escuela.Sanacion);

        public static void Start(Character target, Player caster)
        {
            if (target == null || target.IsDead()) return;
            // A second cast reuses the existing component and resets the count, so two auras never
            // stack on one target.
            var aura = target.GetComponent<AuraCurativa>() ?? target.gameObject.AddComponent<AuraCurativa>();
            aura._target = target;
            aura._left = Total(caster);
            aura._timer = 0;
            aura.RestartVfx();
        }

        private GameObject _vfx;

        private void RestartVfx()
        {
            if (_vfx != null) Destroy(_vfx); // Each cast starts the VFX over, so extending the duration with a second cast doesn't leave an already expiring VFX in the target.
            Vfx.Heal(_target, Vfx.Verde, false, _left * Tick, true); // Lasts as long as the aura.
            for (int i = _target.transform.childCount - 1; i >= 0; i--)
            {
                var child = _target.transform.GetChild(i);
                if (child.name != "MT_HealVFX") continue;
                _vfx = child.gameObject;
                return;
            }
        }

        private void Update()
        {
            // A fractional count such as 7.2 still heals on the tick that starts at 0.2, because
            // only values of zero or below end the aura.
            if (_target == null || _target.IsDead() || _left <= 0)
            {
                if (_vfx != null) Destroy(_vfx);
                Destroy(this);
                return;
            }
            _timer += Time.deltaTime;
            if (_timer < Tick) return;
            _timer -= Tick;
            _left--;
            // Every client counts ticks down, but only the owner applies the heal, so it lands
            // once.
            if (_target.IsOwner() && _target.GetHealth() < _target.GetMaxHealth()) _target.Heal(1, true);
        }
    }
}
