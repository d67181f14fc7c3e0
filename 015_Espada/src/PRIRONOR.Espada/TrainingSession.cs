using System;

namespace PRIRONOR.Espada
{
    // Estado de una sesión de entrenamiento: golpes, combo y fatiga.
    public sealed class TrainingSession
    {
        public int Swing { get; private set; }
        public int Combo { get; private set; }
        public int EffortSwings { get; private set; }

        private int _combatSwing = -1;
        private int _reward;
        private float _lastSwing = -999f;
        private float _lastCombat = -999f;
        private float _restUntil;
        private bool _fatiguePaid;

        public bool Begin(float now)
        {
            // Swings less than 0.25 s apart are rejected and count for nothing.
            if (now - _lastSwing < 0.25f)
                return false;
            // After more than 20 s without a swing, the effort streak starts over.
            if (now - _lastSwing > 20f)
                EffortSwings = 0;
            _lastSwing = now;
            Swing++;
            EffortSwings++;
            _reward = 0;
            return true;
        }

        // Por golpe solo se premia lo que supera lo ya premiado; bajar el total no
        // quita lo ganado.
        public int Upgrade(float now, int total)
        {
            // Example: within one swing, totals 3, 5, 4 return 3, 2, 0.
            if (Swing == 0 || now - _lastSwing > 2f)
                return 0;
            int more = Math.Max(0, total - _reward);
            _reward = Math.Max(_reward, total);
            return more;
        }

        public int CombatHit(float now, float lastDamage)
        {
            // At most one combat hit is counted per swing, and only within 2 s of it.
            if (Swing == 0 || now - _lastSwing > 2f || _combatSwing == Swing)
                return 0;
            _combatSwing = Swing;
            // The combo grows only within 3 s of the previous counted hit, and only if lastDamage
            // is earlier than that hit. Otherwise it restarts at 1.
            Combo = now - _lastCombat <= 3f && lastDamage < _lastCombat ? Combo + 1 : 1;
            _lastCombat = now;
            return Combo;
        }

        // Tras cinco golpes seguidos con poca estamina la fatiga se cobra una vez, hasta
        // recuperar el 60%.
        public bool Fatigue(float now, float staminaFraction)
        {
            // Fatigue resets once stamina is back at 60% or more, clearing the effort streak.
            if (staminaFraction >= 0.6f && _fatiguePaid && now >= _restUntil)
            {
                _fatiguePaid = false;
                EffortSwings = 0;
            }
            // Fatigue needs stamina at or below 15%, at least 5 effort swings, and a swing within
            // the last 2 s.
            if (_fatiguePaid || now < _restUntil || staminaFraction > 0.15f
                || EffortSwings < 5 || now - _lastSwing > 2f)
                return false;
            _fatiguePaid = true;
            _restUntil = now;
            return true;
        }
    }
}
