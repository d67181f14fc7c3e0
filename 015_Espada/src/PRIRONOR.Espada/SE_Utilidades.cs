/*
 * Registers four utility status effects with Jotunn's ItemManager. Each is a fresh
 * ScriptableObject instance of its own StatusEffect subclass, with a translated name and tooltip
 * token, a duration in seconds and an icon. The internal name given here must equal the name that
 * effect class hashes, such as MT_UtilRespiracion for SE_Respiracion, because abilities apply the
 * effect by that hash.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada;

public static class SE_Utilidades
{
    /// <summary>Registra los Status Effects de utilidad de Espada.</summary>
    public static void Registrar()
    {
        Reg<SE_Respiracion>("MT_UtilRespiracion", "util_breath", "util_se_breath", 6f, "breath");
        Reg<SE_UltimoSuspiro>("MT_UtilUltimoSuspiro", "util_last_breath", "util_se_last_breath",
            4f, "last_breath");
        Reg<SE_Berserker>("MT_UtilBerserker", "util_berserk", "util_se_berserk", 10f, "berserk");
        Reg<SE_SegundoAliento>("MT_UtilSegundoAliento", "util_second_wind", "util_se_second_wind",
            12f, "second_wind");
    }

    private static void Reg<T>(string name, string nombre, string tooltip, float ttl, string icono) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = Tr.Token(nombre);
        se.m_tooltip = Tr.Token(tooltip);
        se.m_ttl = ttl;
        // The icon key is prefixed, so "breath" requests "util_breath".
        se.m_icon = MTEspadaPlugin.Icon("util_" + icono);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
    }
}
