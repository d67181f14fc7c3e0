/*
 * Cheat console command that gives the local player test gear or changes their state, chosen by
 * the first argument. Gear is cloned from ZNetScene prefabs at full durability and added to the
 * inventory; Poner also equips it. The kit and armour options first raise the Earth school to rank
 * 3 when it is lower. With no player, no argument or an unknown option, it prints the help text.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// <c>mt_test kit|mk1|mk2|mage|straps|break|eject|mana</c> — te da las armaduras, el escudo, el cañón y la ropa
    /// para probarlos.
    ///
    /// <para>
    /// <c>break</c> deja el pecho a durabilidad 1, así que el siguiente golpe lo rompe; <c>eject</c> activa la
    /// expulsión automática.
    /// </para>
    /// </summary>
    public class PruebaCommand : ConsoleCommand
    {
        /// <summary>
        /// Options offered for completion. Run also accepts outfit as an alias of mage, which is
        /// not listed.
        /// </summary>
        private static readonly string[] Opciones = { "kit", "mk1", "mk2", "mage", "straps", "break", "eject", "mana" };

        public override string Name => "mt_test";
        public override string Help => "[cheat] mt_test <kit|mk1|mk2|mage|straps|break|eject|mana> — test the new armors, shield, cannon and clothes (mage: robe, legs, cape; straps: coat, legs)";
        public override bool IsCheat => true;

        public override List<string> CommandOptionList() => Opciones.ToList();

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null || args.Length == 0)
            {
                Console.instance.Print(Help);
                return;
            }
            // Only the first argument matters, compared case-insensitively; any extra arguments
            // are ignored.
            switch (args[0].ToLowerInvariant())
            {
                case "kit":
                    Tierra(p);
                    // Kit only adds items and equips nothing. Dar reports a missing prefab, but an
                    // item the inventory refuses is dropped with no message.
                    foreach (var prefab in new[] { "MT_ArmaduraMk1", "MT_ArmaduraMk2", "MT_EscudoMk1", "MT_CanonMk1", Ropa.Correas.Pecho, Ropa.Correas.Piernas, Ropa.Mago.Pecho, Ropa.Mago.Piernas, Ropa.Mago.Capa })
                    {
                        Dar(p, prefab);
                    }
                    p.AddEitr(9999f);
                    Console.instance.Print("mt_test: kit in your inventory (Mk-I, Mk-II, Mk-I Shield, Mk-I Cannon, outfit). Earth = Saint, mana full.");
                    return;
                case "mk1":
                    Tierra(p);
                    Poner(p, "MT_ArmaduraMk1");
                    return;
                case "mk2":
                    Tierra(p);
                    Poner(p, "MT_ArmaduraMk2");
                    return;
                case "outfit": case "mage":
                    Poner(p, Ropa.Mago.Pecho);
                    Poner(p, Ropa.Mago.Piernas);
                    Poner(p, Ropa.Mago.Capa);
                    return;
                case "straps":
                    Poner(p, Ropa.Correas.Pecho);
                    Poner(p, Ropa.Correas.Piernas);
                    return;
                case "break":
                    // Reads the equipped chest through Campos.Pecho. It goes on only when a chest
                    // is worn and MkPuente.Puesta reports the Mk armour on.
                    var pecho = PRIRONOR.Core.Campos.Pecho.Invoke(p);
                    if (pecho == null || !MkPuente.Puesta.Invoke(p))
                    {
                        Console.instance.Print("mt_test break: put on the Mk-I or Mk-II first");
                        return;
                    }
                    // Setting durability straight to 1 makes the next hit break the chest piece.
                    pecho.m_durability = 1f;
                    Console.instance.Print("mt_test: armor at 1 durability (it breaks now; with ejection on you fly)");
                    return;
                case "eject":
                    // Ejection is switched on by storing the string 1 under MT_ExpulsionMk in the
                    // player's custom data. No option here switches it off.
                    p.m_customData["MT_ExpulsionMk"] = "1";
                    Console.instance.Print("mt_test: automatic ejection ON");
                    return;
                case "mana":
                    p.AddEitr(9999f);
                    Console.instance.Print("mt_test: mana full");
                    return;
                default:
                    Console.instance.Print(Help);
                    return;
            }
        }

        private static void Tierra(Player p)
        {
            // Only raises the rank, never lowers it: rank 1 becomes 3, and rank 4 stays 4.
            if (Escuelas.Rank(p, Escuela.Tierra) < 3)
            {
                Escuelas.SetRank(p, Escuela.Tierra, 3);
            }
        }

        private static ItemDrop.ItemData Dar(Player p, string prefab)
        {
            // Lookup fails softly: a missing ZNetScene, prefab or ItemDrop all lead to a message
            // and a null return.
            var gp = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var drop = gp != null ? gp.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Console.instance.Print($"mt_test: item not found {prefab}");
                return null;
            }
            // Clones the prefab's item data, then sets its drop prefab and fills its durability to
            // the maximum.
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = gp;
            it.m_durability = it.GetMaxDurability();
            // Returns null with no message when the inventory rejects the item, so Poner then
            // equips nothing.
            return p.GetInventory().AddItem(it) ? it : null;
        }

        private static void Poner(Player p, string prefab)
        {
            var it = Dar(p, prefab);
            if (it != null)
            {
                // Equips only items that were actually added.
                p.EquipItem(it);
                Console.instance.Print($"mt_test: wearing {prefab}");
            }
        }
    }
}
