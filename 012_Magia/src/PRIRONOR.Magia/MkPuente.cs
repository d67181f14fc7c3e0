using System;
using System.IO;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>
/// Puente saliente (no-op sin MT.Mk): las piezas Mk, cuando MT.Mk corre, le piden la
/// Puesta/Canon/Expulsión a MT.Magia. Sin MT.Mk los delegados se quedan en sus valores
/// por defecto = apagado.
/// </summary>
public static class MkPuente
{
    /// <summary>Ruta de un modelo: primero en Models/ bajo Dir si existe (o su .gz);
    /// si no, en la carpeta de modelos del plugin.</summary>
    public static string Dir;
    public static string Modelo(string archivo)
    {
        if (Dir != null)
        {
            var p = Path.Combine(Path.Combine(Dir, "Models"), archivo);
            if (File.Exists(p) || File.Exists(p + ".gz")) return p;
        }
        return Path.Combine(MTMagiaPlugin.ModelDir, archivo);
    }

    public static Func<Player, bool> Puesta = _ => false;
    public static Func<Player, bool> Canon = _ => false;
    public static Func<Player, bool> Expulsion = _ => false;
    public static Func<float> CanonCalor = () => 0f;
    public static Func<bool> CanonRecalentado = () => false;
}

/// <summary>Efecto de estado de la Expulsión Mk.</summary>
public class SE_ExpulsionMk : MagicSE
{
}

/// <summary>Pieza Mk sin MT.Mk que la cargue: estado 'reserva', sin efecto de combate.</summary>
public static class MkReserva
{
    public const string GuidMk = "mushokutensei.mk";
    public static bool MkInstalado => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(GuidMk);

    public static void Registrar()
    {
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Registrar;
        if (MkInstalado) return; // MT.Mk lleva las piezas buenas: sin reservas
        var piezas = new System.Collections.Generic.Dictionary<string, string>
        {
            ["MT_ArmaduraMk1"] = "armadura_mk1", ["MT_ArmaduraMk2"] = "armadura_mk2",
            ["MT_EscudoMk1"] = "escudo_mk1", ["MT_CanonMk1"] = "canon_mk1",
            ["MT_CascoMk1"] = "armadura_mk1", ["MT_GrebasMk1"] = "armadura_mk1",
            ["MT_CorazaMk1"] = "armadura_mk1"
        };
        foreach (var kv in piezas)
        {
            try
            {
                if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(kv.Key)) continue;
                var item = new Jotunn.Entities.CustomItem(kv.Key, "Wood", new Jotunn.Configs.ItemConfig
                {
                    Name = Tr.Token("magia_mk_reserva"),
                    Description = Tr.Token("magia_mk_reserva_d"),
                    Icon = MTMagiaPlugin.Icon(kv.Value) ?? MTMagiaPlugin.Icon("armadura_mk1"),
                    Enabled = false
                });
                var sh = item.ItemDrop.m_itemData.m_shared;
                sh.m_maxStackSize = 1; sh.m_maxQuality = 4; sh.m_teleportable = true; sh.m_weight = 1f;
                Jotunn.Managers.ItemManager.Instance.AddItem(item);
            }
            catch (Exception e) { MTMagiaPlugin.Log?.LogWarning($"MT Magia: reserva {kv.Key}: {e.Message}"); }
        }
        MTMagiaPlugin.Log?.LogInfo("MT Mk no está instalado: las piezas Mk se guardan como reserva (no se pierden).");
    }
}
