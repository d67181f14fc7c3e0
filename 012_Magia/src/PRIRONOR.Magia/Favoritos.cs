using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia;

public static class Favoritos
{
    private const int Grupos = 3;
    private const string KeyBase = "PRIRONOR.Magia.Favoritos";
    private const string KeyGrupo = "PRIRONOR.Magia.GrupoFavoritos";

    /// Una sola vez por jugador: si había el formato antiguo, lo tira (el que quiera lo re-hace).
    public static void Migrar(Player p)
    {
        // Without the old key there is nothing to migrate, so later calls leave the data
        // untouched.
        if (p == null || !p.m_customData.ContainsKey(KeyBase))
            return;
        p.m_customData.Remove(KeyBase);
        // Removes the ".2" and ".3" keys. The first group used the bare KeyBase.
        for (int g = 1; g < Grupos; g++)
            p.m_customData.Remove(KeyBase + "." + (g + 1));
        p.m_customData.Remove(KeyGrupo);
    }
}
