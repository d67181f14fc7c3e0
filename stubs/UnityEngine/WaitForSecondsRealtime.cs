// Stand-in for Unity's WaitForSecondsRealtime: a coroutine waits this many unscaled seconds.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_hasta = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_hasta < 0f) m_hasta = Time.realtimeSinceStartup + waitTime;
                bool sigue = Time.realtimeSinceStartup < m_hasta;
                if (!sigue) m_hasta = -1f;
                return sigue;
            }
        }
    }
}
