using System;
using System.Collections.Generic;

namespace PRIRONOR.Core;

/// <summary>
/// Que falle una cosa de relleno (animación, sombra, id…) no debe tumbar lo que
/// sí funciona, y debe poder verse en el log. Este helper avisa UNA vez por origen.
/// </summary>
public static class AvisoUnaVez
{
    private static readonly HashSet<string> Avisados = new HashSet<string>();

    public static void Log(string donde, Exception e)
    {
        // HashSet.Add returns false for an origin already seen, so each "donde" logs at most once
        // while the process runs.
        if (!Avisados.Add(donde))
        {
            return;
        }
        MTCorePlugin.Log?.LogWarning($"Aviso ({donde}): {(e?.InnerException ?? e)?.Message} — se sigue sin eso; solo se avisa una vez.");
    }
}
