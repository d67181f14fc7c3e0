/*
 * Console command that reports, for the local player's position, whether the camp rules give that
 * cell a camp, the first valid site, and whether the cell's global key marks it as built. It does
 * nothing without a local player or a ZNet instance.
 */
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Gremio.Mundo
{
    /// <summary>
    /// <c>gremio_campamentos</c>: is there a guild camp in your cell, and where is it?
    /// </summary>
    public class CampamentosCommand : ConsoleCommand
    {
        public override string Name { get { return "gremio_campamentos"; } }
        public override string Help { get { return "Guild camps: whether your 512 m cell has one and where it should be"; } }

        public override void Run(string[] args)
        {
            Player j = Player.m_localPlayer;
            if (j == null || ZNet.instance == null) return;
            long mundo = ZNet.instance.GetWorldUID();
            // The position is first turned into a 64 m zone index, with zone 0 centred on the
            // origin (x = 100 gives (100+32)/64 = 2.06, so zone 2). CampamentoRules.Celda then
            // maps that zone to a cell.
            int cx = CampamentoRules.Celda(Mathf.FloorToInt((j.transform.position.x + 32f) / 64f));
            int cy = CampamentoRules.Celda(Mathf.FloorToInt((j.transform.position.z + 32f) / 64f));
            bool tiene = CampamentoRules.TieneCampamento(mundo, cx, cy);

            // Sites are only computed when the cell has a camp. The empty array keeps the later
            // sitios[0] read behind both the tiene check and the Length check.
            Vector3[] sitios = tiene ? SitiosCampamento.Validos(mundo, cx, cy) : new Vector3[0];
            // Built state is the per-cell global key, which only reads true when ZoneSystem
            // exists.
            bool hecho = ZoneSystem.instance != null &&
                         ZoneSystem.instance.GetGlobalKey(CampamentoRules.ClaveCelda(cx, cy));
            string estado = !tiene
                ? "no camp (try a neighbouring cell)"
                : sitios.Length == 0
                    ? "no camp: the whole cell is water or too steep"
                    : "has a camp near " + sitios[0].x.ToString("0") + ", " + sitios[0].z.ToString("0") +
                      (hecho ? " (built)" : " (not built yet: get close)");
            Console.instance.Print("Cell " + cx + "," + cy + ": " + estado +
                ". Also new unexplored zones can spawn camps. Admin: mt_plano_colocar campamento_gremio");
        }
    }
}
