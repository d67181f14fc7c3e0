using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Global caps on the character stats (health, stamina and mana), kept in one place for every mod
    /// that uses them. The cap is higher for the Dragon God, the highest talent.
    /// </summary>
    public static class Topes
    {
        private const string Key = "PRIRONOR.Core.DiosDragon";

        /// <summary>Provider for the Dragon God test, owned by another mod; core does not depend on the mods that consume it, so it connects here at startup and stays null, and therefore inert, without that mod.</summary>
        public static Func<Player, bool> DiosDragonCheck;

        /// <summary>Provider for the Mk 1 key. See DiosDragonCheck for why a nullable provider: core does not depend on the mod that consumes it, it connects at startup when present.</summary>
        public static Func<Player, bool> Mk1Encendida;

        /// <summary>Whether the Mk 1 bonus may apply to this player.</summary>
        public static bool Mk1(Player p) => p != null && (Mk1Encendida != null && Mk1Encendida(p));

        public static bool IsDiosDragon(Player p)
        {
            if (p == null) return false;
            return p.m_customData.ContainsKey(Key) || (DiosDragonCheck != null && DiosDragonCheck(p));
        }

        public static float Cap(Player p) => IsDiosDragon(p) ? CoreConfig.TopeDiosDragon.Value : CoreConfig.TopeGeneral.Value;

        /// <summary>Stamina cap for this player: the Dragon God cap or the stamina cap.</summary>
        public static float CapStamina(Player p) => IsDiosDragon(p) ? CoreConfig.TopeDiosDragon.Value : CoreConfig.TopeStamina.Value;

        /// <summary>Mana cap for this player: the higher of the mana (or Dragon God) cap and, with the Laplace talent, the Laplace cap.</summary>
        public static float CapMana(Player p)
        {
            float baja = IsDiosDragon(p) ? CoreConfig.TopeDiosDragon.Value : CoreConfig.TopeMana.Value;
            return Mathf.Max(baja, Mana.Talento.IsLaplace(p) ? CoreConfig.TopeManaLaplace.Value : 0f);
        }

        /// <summary>Console/debug: forces the Dragon God caps on or off for testing.</summary>
        public static void SetForced(Player p, bool on)
        {
            if (on) p.m_customData[Key] = "1";
            else p.m_customData.Remove(Key);
        }
    }

    /// <summary>Debug command: mt_dragon_god [on|off]. Shows and, with an argument, forces the Dragon God caps.</summary>
    public class DiosDragonCommand : ConsoleCommand
    {
        public override string Name => "mt_dragon_god";
        public override string Help => "[cheat] mt_dragon_god <on|off> — force the Dragon God caps (1000 health, stamina and mana) for testing";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (args.Length > 0) Topes.SetForced(p, args[0].ToLowerInvariant() != "off");
            string si = Topes.IsDiosDragon(p) ? PRIRONOR.Core.I18n.Tr.Get("core_yes") : PRIRONOR.Core.I18n.Tr.Get("core_no");
            Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("core_dragon_god_caps_health_stamina", si, Topes.Cap(p), Topes.CapStamina(p), Topes.CapMana(p)));
        }
    }
}
