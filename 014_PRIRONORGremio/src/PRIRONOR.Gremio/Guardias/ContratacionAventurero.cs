using System.Collections.Generic;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// El TABLÓN: la <b>bolsa diaria</b> de aventureros libres que se
    /// pueden alquilar, con <b>rotación diaria</b>.
    /// </summary>
    public static class ContratacionAventurero
    {
        /// <summary>Radio DEL TABLÓN en metros.</summary>
        public const float RadioTablon = 60f;

        /// <summary>¿Está libre para que lo alquilen?</summary>
        public static bool Libre(AventureroGremio a)
        {
            // A missing companion or character, a dead one or a hostile one is never hireable.
            if (a == null || a.Companero == null || a.Character == null || a.Character.IsDead() || a.Hostil)
                return false;
            // LiderId 0 means nobody is leading it. Adventurers in a mission group are excluded
            // even when leaderless.
            return a.Companero.LiderId == 0
                && !PRIRONOR.Gremio.Encuentros.GrupoMision.EsDeMision(a.gameObject);
        }

        /// <summary>¿Está en la bolsa DE HOY?</summary>
        public static bool DisponibleHoy(AventureroGremio a)
        {
            // Without a valid ZDO there is no seed, so the adventurer is treated as absent from
            // today's pool.
            var nv = a == null ? null : a.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            return BolsaRules.DisponibleHoy(SemillaNpc.De(nv.GetZDO()), PRIRONOR.Gremio.Quests.Contratos.Hoy);
        }

        /// <summary>Alquila por el contrato íntegro: el aventurero pasa a
        /// seguir al jugador y se le cobra.</summary>
        public static bool Contratar(Player p, AventureroGremio a, out string mensaje)
        {
            // Every check runs before anything changes, so a refusal leaves both the player and
            // the adventurer untouched.
            if (p == null || !Libre(a)) { mensaje = Tr.Get("gremio_adv_board_taken"); return false; }
            if (!PRIRONOR.Gremio.Quests.Afiliacion.Miembro(p)) { mensaje = Tr.Get("gremio_no_miembro"); return false; }
            if (!DisponibleHoy(a)) { mensaje = Tr.Get("gremio_bolsa_ocupado"); return false; } // otro día otra cara

            int precio = a.Contrato();
            Inventory inv = p.GetInventory();
            if (!Monedas.Tiene(inv, precio))
            {
                mensaje = Tr.Get("gremio_adv_no_gold", precio);
                return false;
            }
            // Following is attempted before payment, so a failed follow costs nothing.
            if (!a.Companero.Seguir(p, out string error))
            {
                mensaje = error;
                return false;
            }
            Monedas.Retirar(inv, precio);
            mensaje = Tr.Get("gremio_adv_hired");
            a.Decir(mensaje);
            return true;
        }

        /// <summary>Los aventureros de la bolsa de hoy que hay al alcance del
        /// tablón, de más cerca a más lejos.</summary>
        public static void Candidatos(Vector3 desde, List<AventureroGremio> lista)
        {
            lista.Clear();
            // Squared distances avoid a square root. The limit is 60 × 60 = 3600.
            const float r2 = RadioTablon * RadioTablon;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || (c.transform.position - desde).sqrMagnitude > r2) continue;
                AventureroGremio a = c.GetComponent<AventureroGremio>();
                if (!Libre(a) || !DisponibleHoy(a)) continue;

                float d = (c.transform.position - desde).sqrMagnitude;
                int i = 0;
                while (i < lista.Count && (lista[i].transform.position - desde).sqrMagnitude <= d) i++;
                lista.Insert(i, a);
            }
        }

    }

}
