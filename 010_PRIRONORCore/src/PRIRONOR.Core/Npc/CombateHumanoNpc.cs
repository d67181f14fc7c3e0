namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Combate humano de un NPC: desactiva en su MonsterAI el rodeo periódico
    /// al objetivo y el circular mientras carga.
    /// </summary>
    public static class CombateHumanoNpc
    {
        public static void Aplicar(MonsterAI ai)
        {
            if (ai == null) return;
            // An interval of 0 turns off periodic circling. Clearing both circulate flags keeps
            // charges straight.
            ai.m_circleTargetInterval = 0f;
            ai.m_circulateWhileCharging = false;
            ai.m_circulateWhileChargingFlying = false;
        }
    }
}
