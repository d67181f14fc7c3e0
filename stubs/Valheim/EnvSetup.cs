// Stand-in for Valheim's EnvSetup (assembly_valheim): one kind of weather.
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isFreezing;
    public float m_windMin = 0.1f;
    public float m_windMax = 0.6f;
}
