/*
 * Console cheat that runs the nightly consolidation at once for the local player, without a bed,
 * the 5-second wait or the 0.4-day gate, then prints the resulting trained values.
 */
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// <summary>Test/verification: consolidate the day right now as if you had slept.</summary>
    public class SleepTrainCommand : ConsoleCommand
    {
        public override string Name => "mt_sleep_train";
        public override string Help => "[cheat] Consolidate today's effort now, as if you slept in a bed";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Console.instance.Print("No player."); return; }
            // Read before consolidating, because Consolidar resets the day's effort, so reading it
            // afterwards would print the reset value.
            float e = Esfuerzo.Hoy(p);
            DescansoNocturno.Consolidar(p, 1f, subeToki: true);
            Console.instance.Print($"Consolidated effort {e:0}. Trained stamina {Entrenamiento.StaminaEntrenada(p):0.0}/{CoreConfig.StaminaEntrenadaMax.Value:0}, endurance stamina {Entrenamiento.StaminaAguante(p):0.0}, Toki level {ToukiRules.Level(p)}.");
        }
    }
}
