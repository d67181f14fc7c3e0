// Stand-in for Valheim's EnvSetup (assembly_valheim): one kind of weather.
public class EnvSetup
{
    public string m_name = "";
}
