/*
 * Adds the mt_unstuck console command. It calls MediadorFocoUI.CerrarTodas and
 * Desplazamiento.TerminarTodos, then AtaqueSeguro.Liberar for the local player, which returns at
 * once if no player exists.
 */
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.UI;
using Jotunn.Entities;

namespace PRIRONOR.Core;

public class DesatascarCommand : ConsoleCommand
{
    public override string Name => "mt_unstuck";
    public override string Help => "If you can't attack or cast: clears every attack lock of the PRIRONOR mods";

    public override void Run(string[] args)
    {
        MediadorFocoUI.CerrarTodas();
        Desplazamiento.TerminarTodos();
        AtaqueSeguro.Liberar(Player.m_localPlayer, "mt_unstuck");
        Console.instance.Print("OK");
    }
}
