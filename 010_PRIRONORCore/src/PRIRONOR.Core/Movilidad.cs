using UnityEngine;
using PRIRONOR.Core.Touki;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core;

/// Parar lo que el cuerpo ya está haciendo: lo comparten los mods MT, para que
/// cada uno no tenga que comprobarlo por su cuenta.
public static class Movilidad
{
    /// <summary>
    /// The name is hashed once. HaveStatusEffect compares by this hash, so the name must match the
    /// status effect's.
    /// </summary>
    private static readonly int Paralisis = "MT_Paralisis".GetStableHashCode();

    /// Último momento en el que el cuerpo se ha movido por su cuenta (caminar,
    /// correr, nadar…).
    public static float UltimoPaso { get; private set; } = -9999f;

    /// Hay que llamarlo TODOS los fotogramas que el cuerpo se esté moviendo por su
    /// cuenta.
    public static void MarcarPaso() => UltimoPaso = Time.time;

    /// ¿El cuerpo no responde? Dos maneras: el Sobrecogimiento del Toki y estar
    /// PARALIZADO a propósito.
    public static bool Bloqueada(Player p)
    {
        // A null player or one without SEMan counts as not blocked.
        var se = p?.GetSEMan();
        return se != null && (se.HaveStatusEffect(SE_Sobrecogido.Hash) || se.HaveStatusEffect(Paralisis));
    }

    /// Si está bloqueada, lo dice por pantalla y devuelve true — así al que quiere
    /// empezar algo le queda claro por qué no pasa nada.
    public static bool AvisarSiBloqueada(Player p)
    {
        if (!Bloqueada(p)) return false;
        p.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("core_movement_blocked"), 0, null);
        return true;
    }
}
