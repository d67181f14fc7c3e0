/*
 * Re-links an existing guild shield to the structures around it. It finds pieces with creator 0
 * whose positions match a known plan and marks each with PiezaGremio.Marcar against a core point.
 * Recuperar fills the shared Cercanas list with pieces within 80 m. A guild-owned world circle
 * within 35 m makes the core the circle's position (RecuperarPuesto). Otherwise the guild plan,
 * then the port plan, is fitted from any matching MT_ piece (RecuperarLugar). All private helpers
 * read Cercanas, so they must run after Recuperar fills it; MarcarPlano uses its own list.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Mundo
{
    /// <summary>
    /// Recuperación de los escudos del gremio (y del plano del puesto) para mundos que
    /// ya vivían: una comprobación por puesto, sin tocar la posición de nada.
    /// </summary>
    public static class PiezasEscudoGremio
    {
        /// <summary>
        /// Shared buffer, cleared and refilled by every Recuperar call and read by the private
        /// helpers.
        /// </summary>
        private static readonly List<Piece> Cercanas = new List<Piece>();

        private static string Nombre(Piece pieza)
        {
            // Instantiated objects carry a "(Clone)" suffix, for example "MT_Banco(Clone)" becomes
            // "MT_Banco", so names can be compared with plan prefab names.
            return pieza.gameObject.name.Replace("(Clone)", "").Trim();
        }

        public static void Recuperar(EscudoGremio escudo)
        {
            Cercanas.Clear();
            Piece.GetAllPiecesInRadius(escudo.transform.position, 80f, Cercanas);
            PRIRONOR.Core.Viaje.ICirculoMundo circulo = PRIRONOR.Core.Viaje.Circulos.Cercano(escudo.transform.position, 35f);
            // The circle branch only applies when the circle is a world circle owned by the guild
            // and carries a Piece, whose yaw orients the plans.
            if (circulo != null && circulo.DelMundo && circulo.Dueno == PRIRONOR.Core.Viaje.DuenoCirculo.Gremio)
            {
                Piece propiedad = (circulo as Component)?.GetComponent<Piece>();
                if (propiedad != null)
                {
                    RecuperarPuesto(escudo, circulo, propiedad.transform.eulerAngles.y);
                    return;
                }
            }
            // The guild plan is tried first with its core at the plan origin. Only if no anchor
            // fits it is the port plan tried.
            if (!RecuperarLugar(escudo, GremiosEnMundo.Plano(true), Vector3.zero))
                // Los puertos tienen el núcleo en la plaza, no en el origen del plano.
                RecuperarLugar(escudo, PuertosEnMundo.Plano(), new Vector3(0f, 0f, PuertoRules.PlazaZ));
        }

        private static void RecuperarPuesto(EscudoGremio escudo,
            PRIRONOR.Core.Viaje.ICirculoMundo circulo, float giro)
        {
            Vector3 centro = circulo.Posicion;
            escudo.Vincular(centro);
            MarcarServicios(centro);
            PRIRONOR.Core.Planos.PiezaGremio.Marcar((circulo as Component)?.GetComponent<Piece>(), centro);
            // The five stage plans, each passed through Apartar with 6, are matched around the
            // circle's centre with the circle's yaw.
            for (int paso = 1; paso <= 5; paso++)
                MarcarPlano(PRIRONOR.Gremio.Viajes.CirculosRules.Apartar(
                    PRIRONOR.Gremio.Viajes.CirculosRules.Etapa(paso), 6f), centro, giro, centro);
            // Guard banners count only if they were created by the circle's seller, the seller is
            // non-zero, and they lie within 12 m (144 = 12²) of the centre.
            foreach (Piece cercana in Cercanas)
                if (cercana != null && cercana.GetCreator() == circulo.Vendedor && circulo.Vendedor != 0L &&
                    cercana.GetComponent<PRIRONOR.Gremio.Pieces.EstandarteGuardia>() != null &&
                    (cercana.transform.position - centro).sqrMagnitude < 144f)
                    PRIRONOR.Core.Planos.PiezaGremio.Marcar(cercana, centro);
            // Upgrade plans depend on the world UID, so without ZNet only the base stages are
            // marked.
            if (ZNet.instance == null) return;
            // At most min(10, MaxMejoras) upgrades are checked. Steps whose plan comes back null
            // are skipped.
            for (int paso = 0; paso < Mathf.Min(10, PRIRONOR.Gremio.Viajes.ConfigViajes.MaxMejoras.Value); paso++)
            {
                List<PiezaPlano> mejora = PRIRONOR.Gremio.Viajes.ConstruccionesPuesto.ParaMejora(
                    ZNet.instance.GetWorldUID(), centro.x, centro.z, paso);
                if (mejora == null) continue;
                float giroPaso = PRIRONOR.Gremio.Viajes.PuestoQueCrece.AnguloMejora(giro, paso);
                Vector3 centroPaso = PRIRONOR.Gremio.Viajes.PuestoQueCrece.CentroMejora(
                    centro, giro, PlanoRules.Radio(mejora), paso);
                // Each upgrade is matched at its own centre with its yaw plus 180°, but its pieces
                // are still marked against the circle's core.
                MarcarPlano(mejora, centroPaso, giroPaso + 180f, centro);
            }
        }

        /// <summary>El banco y el buzón, que no están en el plano pero se enganchan igual.</summary>
        private static void MarcarServicios(Vector3 nucleo)
        {
            foreach (Piece cercana in Cercanas)
            {
                // Bank and mailbox are marked only when they have creator 0 and lie within 30 m
                // (900 = 30²) of the core.
                if (cercana == null || cercana.GetCreator() != 0L) continue;
                if ((cercana.transform.position - nucleo).sqrMagnitude > 900f) continue;
                string nombre = Nombre(cercana);
                if (nombre == "MT_Banco" || nombre == "MT_BuzonGremio")
                    PiezaGremio.Marcar(cercana, nucleo);
            }
        }

        private static bool RecuperarLugar(EscudoGremio escudo, List<PiezaPlano> plano, Vector3 nucleoLocal)
        {
            foreach (Piece cercana in Cercanas)
            {
                if (cercana == null || cercana.GetCreator() != 0L) continue;
                // Only MT_ pieces serve as anchors for fitting the plan.
                if (!Nombre(cercana).StartsWith("MT_")) continue;
                foreach (PiezaPlano dato in plano)
                {
                    if (dato.Nombre != Nombre(cercana)) continue;
                    // The plan's rotation is the piece's world rotation undone by its plan
                    // rotation, and the plan centre is the world position minus the rotated
                    // offset. A piece with plan offset (0,0,2) and no rotation, found at (10,0,5),
                    // gives centre (10,0,3).
                    Quaternion giro = cercana.transform.rotation *
                        Quaternion.Inverse(new Quaternion(dato.Rx, dato.Ry, dato.Rz, dato.Rw));
                    Vector3 centro = cercana.transform.position - giro * new Vector3(dato.Px, dato.Py, dato.Pz);
                    Vector3 nucleo = centro + giro * nucleoLocal;
                    // The fitted core must be within 30 m of the shield.
                    if ((nucleo - escudo.transform.position).sqrMagnitude > 900f) continue;
                    int cuentan = 0;
                    foreach (PiezaPlano otro in plano) if (Buscar(otro, centro, giro) != null) cuentan++;
                    // At least three plan entries must find a matching piece, the anchor included,
                    // before the fit is accepted.
                    if (cuentan < 3) continue;
                    escudo.Vincular(nucleo);
                    foreach (PiezaPlano otro in plano) PiezaGremio.Marcar(Buscar(otro, centro, giro), nucleo);
                    MarcarServicios(nucleo);
                    // The first accepted anchor ends the search.
                    return true;
                }
            }
            return false;
        }

        private static Piece Buscar(PiezaPlano dato, Vector3 centro, Quaternion giro)
        {
            Vector3 esperada = centro + giro * new Vector3(dato.Px, dato.Py, dato.Pz);
            foreach (Piece cercana in Cercanas)
            {
                if (cercana == null || cercana.GetCreator() != 0L) continue;
                if (Nombre(cercana) != dato.Nombre) continue;
                Vector3 delta = cercana.transform.position - esperada;
                // A match needs less than 0.6 m horizontal distance (0.36 = 0.6²) and less than 8
                // m height difference.
                if (delta.x * delta.x + delta.z * delta.z < 0.36f && Mathf.Abs(delta.y) < 8f)
                    return cercana;
            }
            return null;
        }

        /// <summary>
        /// Marca como del gremio las piezas sin creador que están donde el plano, centrado y
        /// girado, las espera.
        /// </summary>
        public static void MarcarPlano(List<PiezaPlano> plano, Vector3 centro, float giro, Vector3 nucleo)
        {
            // A local list keeps Cercanas intact for RecuperarPuesto, which still iterates
            // Cercanas after calling this.
            List<Piece> cercanas = new List<Piece>();
            // The search radius is the plan's radius plus 3 m around the centre.
            Piece.GetAllPiecesInRadius(centro, PlanoRules.Radio(plano) + 3f, cercanas);
            // Only a yaw is applied here, while RecuperarLugar uses the full rotation inferred
            // from a piece.
            Quaternion rotacion = Quaternion.Euler(0f, giro, 0f);
            foreach (PiezaPlano pieza in plano)
            {
                Vector3 esperada = centro + rotacion * new Vector3(pieza.Px, pieza.Py, pieza.Pz);
                foreach (Piece cercana in cercanas)
                {
                    if (cercana == null || cercana.GetCreator() != 0L) continue;
                    if (Nombre(cercana) != pieza.Nombre) continue;
                    Vector3 delta = cercana.transform.position - esperada;
                    if (delta.x * delta.x + delta.z * delta.z < 0.36f && Mathf.Abs(delta.y) < 8f)
                    {
                        PiezaGremio.Marcar(cercana, nucleo);
                        // Each plan entry marks at most the first matching piece.
                        break;
                    }
                }
            }
        }
    }
}
