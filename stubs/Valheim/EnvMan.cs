// Stand-in for Valheim's EnvMan (assembly_valheim): time of day from the network time, and the weather.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;

    public List<EnvSetup> m_environments = new List<EnvSetup>();

    private string m_forceEnv = "";

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
            foreach (string n in new[] { "Clear", "Misty", "Rain", "ThunderStorm", "Snow", "Twilight_Clear" })
                m_environments.Add(new EnvSetup
                {
                    m_name = n, m_isWet = n == "Rain" || n == "ThunderStorm", m_isFreezing = n == "Snow",
                    m_windMin = n == "ThunderStorm" ? 0.8f : 0.1f, m_windMax = n == "ThunderStorm" ? 1f : 0.6f,
                });
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private double Ahora() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => GetDay(Ahora());

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public float GetDayFraction() => (float)(Ahora() % m_dayLengthSec / m_dayLengthSec);

    // Night from dusk (0.75 of the day) to dawn (0.25).
    public static bool IsNight()
    {
        if (instance == null)
            return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    // The wind of the current weather, halfway between its calmest and its strongest (0-1).
    public float GetWindIntensity()
    {
        EnvSetup env = GetCurrentEnvironment();
        return Mathf.Lerp(env.m_windMin, env.m_windMax, 0.5f);
    }

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    // Without a forced weather the sky stays clear.
    public EnvSetup GetCurrentEnvironment()
    {
        string nombre = string.IsNullOrEmpty(m_forceEnv) ? "Clear" : m_forceEnv;
        EnvSetup env = m_environments.Find(e => e.m_name == nombre);
        return env ?? new EnvSetup { m_name = nombre };
    }

    // The stand-in has no blend between environments: a forced one is already the current one.
    public void ForceInstantEnvironmentSwitch() { }

    // After a night's sleep the clock jumps to the next morning (a quarter into the day).
    public void SkipToMorning()
    {
        if (ZNet.instance == null) return;
        double ahora = ZNet.instance.GetTimeSeconds();
        double manana = (GetDay(ahora - m_dayLengthSec * 0.25) + 1) * (double)m_dayLengthSec + m_dayLengthSec * 0.25;
        if (manana > ahora) ZNet.instance.SetNetTime(manana);
    }
}
