using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// La progresión del aventurero — toda por RPC.
    ///
    /// La experiencia vive en el ZDO; el cálculo lo hace el dueño. Y la
    /// subida de rango se avisa a todos por <see cref="RPC_Subio"/>.
    /// </summary>
    public class EvolucionAventurero : MonoBehaviour
    {
        private const string RpcExperiencia = "mt_av_exp";
        private const string RpcSubio = "mt_av_subio";
        /// <summary>
        /// A stable hash gives the same ZDO key on every client.
        /// </summary>
        private static readonly int ZdoExperiencia = "mt_aventurero_exp".GetStableHashCode();

        /// <summary>El tope de puntos de una sola vez.</summary>
        private const int MaxPorVez = 20;

        /// <summary>A cuánto queda un aventurero para ser testigo.</summary>
        public const float RadioTestigo = 50f;

        /// <summary>La experiencia del aventurero guardada en su ZDO; 0 si
        /// no hay ZDO válido.</summary>
        public static int Experiencia(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return 0;
            return nv.GetZDO().GetInt(ZdoExperiencia, 0);
        }

        private ZNetView _nview;
        private AventureroGremio _aventurero;

        private void Awake()
        {
            _nview = GetComponent(typeof(ZNetView)) as ZNetView;
            _aventurero = GetComponent(typeof(AventureroGremio)) as AventureroGremio;
            // Without a ZDO the RPCs are not registered, so this instance ignores experience and
            // rank-up calls.
            if (_nview == null || _nview.GetZDO() == null) return;
            _nview.Register<int>(RpcExperiencia, RPC_Experiencia);
            _nview.Register<int>(RpcSubio, RPC_Subio);
        }

        /// <summary>Da puntos de experiencia al aventurero.</summary>
        public static void Dar(AventureroGremio a, int puntos)
        {
            var nv = a == null ? null : a.GetComponent<ZNetView>();
            if (puntos <= 0 || nv == null || !nv.IsValid()) return;
            // The grant is only sent here. It is applied in RPC_Experiencia, and only by the
            // owner.
            nv.InvokeRPC(RpcExperiencia, puntos);
        }

        /// <summary>Avisa a todos de la subida de rango.</summary>
        private void RPC_Subio(long remitente, int rango)
        {
            int maximo = PRIRONOR.Core.Npc.FuerzaRules.RangosAventurero.Length;
            // The rank arrives over the network, so it is bounds-checked before indexing the rank
            // names.
            if (rango < 0 || rango >= maximo
                || _aventurero == null) return;
            string nuevo = PRIRONOR.Core.Npc.FuerzaRules.RangosAventurero[rango];
            Character ch = _aventurero.Character;
            if (ch == null) return;

            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.2f, 25f, 5f,
                ch.GetHoverName(), Tr.Get("gremio_adv_rankup_say", nuevo), false);
            // Every client runs this handler. Only the client whose local player is the leader
            // shows the message and sends the mail, so the leader gets each once.
            Player local = Player.m_localPlayer;
            // La notificación y el correo van al líder del ascendido.
            if (local != null && _aventurero.Companero != null
                && _aventurero.Companero.LiderId == local.GetPlayerID())
            {
                ((Character)local).Message(MessageHud.MessageType.Center,
                    Tr.Get("gremio_adv_rankup", ch.GetHoverName(), nuevo), 0, null);
                PRIRONOR.Gremio.Correo.Buzon.Enviar(local,
                    PRIRONOR.Gremio.Correo.CorreoRules.Tipo.AventureroSube, 0, ch.GetHoverName(), nuevo);
            }
        }

        private void RPC_Experiencia(long remitente, int puntos)
        {
            // Only the owner writes the ZDO, so separate grants do not overwrite each other. A
            // single grant is capped at 20 points.
            if (!_nview.IsOwner() || _aventurero == null || puntos <= 0) return;
            puntos = Mathf.Min(puntos, MaxPorVez);
            ZDO zdo = _nview.GetZDO();

            int rango = _aventurero.Rango;
            EvolucionRules.Sumar(rango, zdo.GetInt(ZdoExperiencia, 0), puntos,
                out int nuevoRango, out int nuevaExp);
            // The leftover experience is stored even when the rank does not change.
            zdo.Set(ZdoExperiencia, nuevaExp);
            if (nuevoRango == rango) return;

            AventureroGremio.FijarRango(_nview, nuevoRango);
            // The broadcast goes out only when the rank actually changed, and it reaches this
            // client too.
            _nview.InvokeRPC(ZNetView.Everybody, RpcSubio, nuevoRango);
        }

        // --------------------------------------------------------------
        //  Quién se entera
        // --------------------------------------------------------------

        /// <summary>Los aventureros vivos y contratados que son testigos; con
        /// líder dado, solo los suyos.</summary>
        public static void Testigos(Player lider, Vector3 donde, List<AventureroGremio> lista)
        {
            lista.Clear();
            const float r2 = RadioTestigo * RadioTestigo;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Dead characters and anything beyond 50 m (2500 squared) are skipped.
                if (c == null || c.IsDead() || (c.transform.position - donde).sqrMagnitude > r2) continue;
                AventureroGremio av = c.GetComponent<AventureroGremio>();
                // LiderId 0 means not hired, so free adventurers never count as witnesses.
                if (av == null || av.Companero == null || av.Companero.LiderId == 0) continue;
                if (lider != null && av.Companero.LiderId != lider.GetPlayerID()) continue;
                lista.Add(av);
            }
        }
    }

    /// <summary>
    /// Cuando muere un jefe, los aventureros contratados cercanos ganan
    /// experiencia.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class EvolucionJefePatch
    {
        /// <summary>
        /// One shared list is reused for every boss death. Testigos clears it each time.
        /// </summary>
        private static readonly List<AventureroGremio> Lista = new List<AventureroGremio>(8);

        private static void Postfix(Character __instance)
        {
            if (__instance == null || !__instance.IsBoss()) return;
            EvolucionAventurero.Testigos(null, __instance.transform.position, Lista);
            // Each hired witness within range of any leader gets 3 points.
            for (int i = 0; i < Lista.Count; i++) EvolucionAventurero.Dar(Lista[i], EvolucionRules.PorJefe);
        }
    }
}
