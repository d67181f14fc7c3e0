/*
 * Registers a non-removable clone of piece_table that carries the guild market model and a
 * PuestoPergaminos component, which sells the guild transport scroll through a ComercianteNpc.
 * Register builds the prefab once; Awake on each placed instance attaches the merchant using a
 * shared profile. Interact and the hover text first check that the scroll item exists in ObjectDB,
 * and show a warning instead of opening the shop when it does not.
 */
using PRIRONOR.Comercio;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Planos;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Gremio.Viajes {
    /// <summary>El Gremio vende sus pergaminos de transporte en un puesto: mostrador
    /// que no se puede quitar (la mesa) + comerciante de <c>PRIRONOR.Comercio</c> con stock fijo
    /// de diez pergaminos.</summary>
    public class PuestoPergaminos : MonoBehaviour, Interactable, Hoverable {
        public 
        const string PrefabName = "MT_PuestoPergaminos";
        const int Existencias = 10;

        static PerfilComercio _perfil;
        /// <summary>
        /// Built lazily on first access. The single profile object is then shared by every stall
        /// instance.
        /// </summary>
        static PerfilComercio Perfil {
            get {
                if (_perfil == null) {
                    _perfil = new PerfilComercio {
                        Id = "gremio_pergaminos", NombreKey = "gremio_pergaminos_nombre",
                        NoCompra = (PRIRONOR.Core.Economia.Categoria[]) System.Enum.GetValues(typeof(PRIRONOR.Core.Economia.Categoria)),
                        OroMaximo = 0
                    };
                    // The stock of ten is the Existencias constant, offered for the
                    // MT_PergaminoGremio item.
                    _perfil.Ofertas.Add(new OfertaComercio("MT_PergaminoGremio",
                        Existencias, "", false));
                }
                return _perfil;
            }
        }

        ComercianteNpc _comerciante;

        void Awake() {
            _comerciante = ComercianteNpc.Agregar(gameObject, Perfil);
        }

        static bool HayPergamino {
            get { return ObjectDB.instance != null
                    && ObjectDB.instance.GetItemPrefab("MT_PergaminoGremio") != null; }
        }

        // --- Hoverable / Interactable: lo comercial en MtComercio ---

        public bool Interact(Humanoid user, bool hold, bool alt) {
            Player p = user as Player;
            // Hold interactions and non-player users do nothing.
            if (hold || p == null) return false;
            if (!HayPergamino) {
                p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_pergaminos_sin"));
                return false;
            }
            // Returns false if Awake failed to attach a merchant.
            return _comerciante != null && _comerciante.Abrir(p);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText() {
            string n = Tr.Get("gremio_pergaminos_nombre");
            // Without the scroll item, the hover shows the warning in orange instead of the buy
            // prompt.
            if (!HayPergamino) return n + "\n<color=#FF9900>" + Tr.Get("gremio_pergaminos_sin") + "</color>";
            return n + "\n[<color=yellow><b>" + TeclasHover.Usar + "</b></color>] " + Tr.Get("gremio_pergaminos_comprar");
        }

        public string GetHoverName() { return Tr.Get("gremio_pergaminos_nombre"); }
        public float GetHoverOffset() { return 1.5f; }

        // ------------------------------------------------------------ registro

        public static void Register() {
            GameObject baseGo = PrefabManager.Instance.GetPrefab("piece_table");
            if (baseGo == null) return;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseGo);
            if (go == null) return;
            Piece piece = go.GetComponent<Piece>();
            if (piece != null) {
                piece.m_name = Tr.Token("gremio_pergaminos_nombre");
                // Players cannot deconstruct the counter.
                piece.m_canBeRemoved = false;
            }
            // Puts the puesto_mercado model on the cloned table before the component and prefab
            // are added.
            ModeloGremio.PonerEnPieza(go, "puesto_mercado", 1f, false);
            go.AddComponent<PuestoPergaminos>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, true));
        }
    }
}
