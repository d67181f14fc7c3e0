/*
 * Buildable guild mailbox piece. Interacting with it opens VentanaCorreo anchored on the piece's
 * transform. Hovering shows the name, the unread count from Buzon.Nuevas and the use key. Register
 * builds the hammer piece from an existing base prefab and attaches this component to it.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.Modelos;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Gremio.Correo
{
    // Buzón del gremio: en casa, para leer el correo y pedir aventureros nuevos por carta
    public class PiezaBuzon : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabName = "MT_BuzonGremio";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions and non-player users are refused, so only a direct press by a
            // player opens the window.
            if (hold || !(user is Player))
            {
                return false;
            }

            VentanaCorreo.Abrir(transform);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText()
        {
            int nuevas = Buzon.Nuevas(Player.m_localPlayer);
            return Tr.Get("gremio_buzon_name") + (nuevas > 0 ? " <color=#FFB347>(" + Tr.Get("gremio_correo_nuevas", nuevas) + ")</color>" : "") + "\n[<color=yellow><b>" + TeclasHover.Usar + "</b></color>] " + Tr.Get("gremio_buzon_abrir");
        }

        public string GetHoverName() { return Tr.Get("gremio_buzon_name"); }
        public float GetHoverOffset() { return 1.2f; }

        public static void Register()
        {
            // Clones the sign prefab, or piece_table when there is no sign; without either, the
            // piece is not registered and nothing is reported.
            GameObject baseP = PrefabManager.Instance.GetPrefab("sign") ?? PrefabManager.Instance.GetPrefab("piece_table");
            if (baseP == null)
            {
                return;
            }

            var cfg = new PieceConfig
            {
                Name = Tr.Token("gremio_buzon_name"),
                Description = Tr.Token("gremio_buzon_desc"),
                Icon = Iconos.Get("buzon_gremio") ?? Iconos.Get("tablon_gremio"),
                PieceTable = "_HammerPieceTable",
                Category = "Gremio"
            };
            // Costs 8 Wood and 1 Bronze, both recovered when the piece is removed.
            cfg.AddRequirement(new RequirementConfig("Wood", 8, 0, true));
            cfg.AddRequirement(new RequirementConfig("Bronze", 1, 0, true));

            var cp = new CustomPiece(PrefabName, baseP.name, cfg);
            if (cp.PiecePrefab == null)
            {
                return;
            }

            // The model, this component and InteraccionPropia are all applied to the prefab before
            // PieceManager.AddPiece registers it.
            ModeloGremio.PonerEnPieza(cp.PiecePrefab, "buzon_gremio", 1f, true);
            cp.PiecePrefab.AddComponent<PiezaBuzon>();
            InteraccionPropia.Dejar<PiezaBuzon>(cp.PiecePrefab);
            PieceManager.Instance.AddPiece(cp);
        }
    }
}
