namespace PRIRONOR.Core.I18n;

/// <summary>
/// Fuente de idioma: el nombre del idioma actual del juego.
/// </summary>
public interface ILanguageSource
{
    /// <summary>El idioma actual del juego, como lo dice él (<c>Localization.GetSelectedLanguage</c>).</summary>
    string Current { get; }
}

/// <summary>Lee el idioma del Localization del juego por reflexión, como mucho una vez por frame.</summary>
public sealed class GameLanguageSource : ILanguageSource
{
    private System.Reflection.MethodInfo _get;
    private System.Reflection.FieldInfo _instance;
    private int _frame = -1;
    private string _cache;

    public string Current
    {
        get
        {
            int frame = UnityEngine.Time.frameCount;
            // A null result forces a new read even within the same frame.
            if (frame == _frame && _cache != null) return _cache;
            _frame = frame;
            return _cache = Read();
        }
    }

    private string Read()
    {
        try
        {
            // The reflection lookup is retried until the method is found. With no Localization
            // instance yet, or on any exception, the language falls back to "English".
            if (_get == null)
            {
                System.Type t = HarmonyLib.AccessTools.TypeByName("Localization");
                _get = HarmonyLib.AccessTools.Method(t, "GetSelectedLanguage");
                _instance = HarmonyLib.AccessTools.Field(t, "m_instance");
            }
            object inst = _instance?.GetValue(null);
            return inst != null ? (string)_get.Invoke(inst, null) : "English";
        }
        catch { return "English"; }
    }
}
