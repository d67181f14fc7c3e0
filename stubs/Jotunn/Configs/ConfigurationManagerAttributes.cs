// Stand-in for the ConfigurationManagerAttributes class that Jotunn.dll ships (global namespace): tags of a config setting.
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? Browsable;
}
