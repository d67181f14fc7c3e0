using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Los NPC que siguen al Thrall se sientan en una silla o se acuestan en una cama cercana cuando él se sienta
    /// o duerme, y se levantan cuando deja de hacerlo.  A bordo ocupan una silla o un punto de la cubierta del barco.
    /// Al llegar al sitio se les coloca en el punto y se les mantiene ahí.
    /// </summary>
    public class MuebleNpc : MonoBehaviour
    {
        private const float Radio = 15f;   // a esta distancia del Thrall
        private const float Llegar = 2.2f;  // a esta distancia del punto, lo ocupa
        private const float Embarcar = 25f;   // alcance a bordo

        // Sillas y camas ya reservadas, para que dos NPC no se pongan encima de la misma.
        private static readonly Dictionary<Transform, MuebleNpc> Ocupados = new Dictionary<Transform, MuebleNpc>();
        private static readonly Collider[] Cerca = new Collider[128];

        // Todos los NPC y los que están con el Thrall ahora mismo, para repartir las sillas de un mismo sitio.
        private static readonly List<MuebleNpc> Todos = new List<MuebleNpc>();
        private static readonly List<MuebleNpc> Grupo = new List<MuebleNpc>();
        private static readonly List<Transform> Puntos = new List<Transform>();
        private static readonly List<string> Anims = new List<string>();
        private static readonly List<GameObject> Raices = new List<GameObject>();

        private CompaneroNpc _comp;
        private Character _c;
        private ZNetView _view;
        private Rigidbody _body;

        private Transform _punto;   // la silla o cama que ocupa
        private string _anim;    // la animación según el sitio — ·attach_chair en una silla, ·attach_bed en una cama
        private Collider[] _ignorados;
        private bool _usando;
        private bool _aBordo;    // sentado en una silla o en la cubierta del barco
        private Ship _barco;      // de cuál
        private float _siguiente;
        private float _vel, _correr;

        /// <summary>Si tiene reservado un sitio, lo ocupe ya o no.</summary>
        public bool Reservado => _punto != null;
        public bool Usando => _usando;      // sentado o acostado de verdad
        public bool DescansandoEnTierra => _punto != null && !_aBordo;   // con sitio reservado y fuera del barco
        /// <summary>Deja el sitio para atender al combate, salvo a bordo.</summary>
        public void InterrumpirParaCombate()
        {
            // Aboard, the seat is kept even in combat.
            if (!_aBordo) Soltar();   // a bordo conserva el sitio
        }

        private void Awake()
        {
            _comp = GetComponent<CompaneroNpc>();
            _c = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            Todos.Add(this);
        }

        /// <summary>El punto al que ir — la silla o cama reservada y aún no ocupada.</summary>
        public bool Destino(out Vector3 p)
        {
            p = _punto != null ? _punto.position : Vector3.zero;
            // Returns false both with no reservation and once the NPC is seated. In either case
            // there is nowhere to walk to.
            return _punto != null && !_usando;
        }

        private void Update()
        {
            // The search and the decisions run at most twice a second. LateUpdate keeps the NPC in
            // place between checks.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + 0.5f;

            // Only the owner of the network object reserves or frees spots. On other clients this
            // component does nothing here.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _c == null || _comp == null) return;

            if (_c.IsDead())
            {
                Soltar();
                return;
            }

            // Con el Thrall en un barco (o ya sentado a bordo), el sitio se busca en el barco.
            Player ml = _comp.Siguiendo ? _comp.Lider : null;
            Ship barco = BarcoDe(ml);
            // Already seated aboard, it stays on this path even if the Thrall leaves the ship.
            // EnBarco then receives a null ship and frees the spot.
            if (barco != null || _aBordo)
            {
                EnBarco(ml, barco);
                return;
            }

            Player lider = ml;
            // Read before Quiere, so the bed or chair choice and the reason to rest come from the
            // same moment.
            bool cama = lider != null && lider.InBed();
            if (!Quiere(lider)) { Soltar(); return; }

            if (_punto == null) Buscar(lider, cama);
            if (_punto == null) return;

            if (!_usando)
            {
                // Al llegar cerca del punto, lo ocupa.
                if ((transform.position - _punto.position).sqrMagnitude < Llegar * Llegar) Usar(cama);
            }
        }

        /// <summary>Si debe sentarse o tumbarse: solo con el Thrall en cama o sentado, y sin peligro ni objetivo.</summary>
        private bool Quiere(Player lider)
        {
            if (lider == null || _c == null || _c.IsDead() || _c.IsSwimming()) return false;
            // El peligro manda: con bestias cerca dejan la silla o la cama.
            if (_comp != null && _comp.PeligroCombate) return false;
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null && ai.GetTargetCreature() != null) return false;
            return lider.InBed() || (lider.IsAttached() && lider.IsSitting());
        }

        // El barco del Thrall: el que pisa o, en su propio cliente, al que está sujeto.
        private static Ship BarcoDe(Player lider)
        {
            if (lider == null) return null;
            Ship vivo = lider.GetStandingOnShip();
            if (vivo != null) return vivo;
            // Ship.GetLocalShip refers to the local player's ship, so it is used only when the
            // Thrall is that player.
            if (lider.IsAttachedToShip() && lider == Player.m_localPlayer) return Ship.GetLocalShip();
            return null;
        }

        /// <summary>A bordo: reserva un sitio del barco y se le coloca en él directamente.</summary>
        private void EnBarco(Player lider, Ship barco)
        {
            // It also frees the spot on a ship change, so the NPC never stays pinned to a ship
            // other than the Thrall's.
            if (barco == null || (_barco != null && barco != _barco) || _c.IsDead()) { Soltar(); return; }
            if (_usando) return; // ya está sentado
            // Solo cerca del Thrall.
            if (lider == null || (transform.position - lider.transform.position).sqrMagnitude > 25f * 25f) return;
            if (_punto == null) BuscarABordo(lider, barco);
            if (_punto == null) return; // sin sitio libre — de pie con los demás
            // Aboard, the NPC is moved straight onto the point instead of walking there.
            transform.position = _punto.position;
            Usar(false);
        }

        private void BuscarABordo(Player lider, Ship barco)
        {
            Grupo.Clear();
            for (int i = 0; i < Todos.Count; i++)
            {
                MuebleNpc m = Todos[i];
                if (m == null || m._punto != null || m._comp == null || !m._comp.Siguiendo || m._comp.Lider != lider) continue;
                if (m._view == null || !m._view.IsValid() || !m._view.IsOwner() || m._c == null || m._c.IsDead()) continue;
                if ((m.transform.position - lider.transform.position).sqrMagnitude > 25f * 25f) continue;
                // At most six NPCs per assignment. Only those without a reservation take part, so
                // those already seated keep their spot.
                if (Grupo.Count < 6) Grupo.Add(m);
            }
            if (!Grupo.Contains(this))
            {
                // If the group is full without the caller, the last one added gives up its place.
                // The NPC running the search is always assigned.
                if (Grupo.Count >= 6) Grupo.RemoveAt(Grupo.Count - 1);
                Grupo.Add(this);
            }

            Puntos.Clear();
            Anims.Clear();
            Raices.Clear();
            // Las sillas libres del barco.
            foreach (Chair ch in barco.GetComponentsInChildren<Chair>())
            {
                if (Puntos.Count >= 24) break;
                if (ch == null || ch.IsInUse() || ch.m_attachPoint == null || Ocupados.ContainsKey(ch.m_attachPoint)) continue;
                if ((ch.m_attachPoint.position - lider.transform.position).sqrMagnitude < 0.8f * 0.8f) continue;   // con el Thrall no se mete dentro
                Puntos.Add(ch.m_attachPoint);
                Anims.Add(ch.m_attachAnimation);
                Raices.Add(ch.gameObject);
            }
            // Y los puntos libres de la cubierta.
            foreach (Transform p in CubiertaBarco.Puntos(barco))
            {
                if (Puntos.Count >= 24) break;
                if (p == null || Ocupados.ContainsKey(p)) continue;
                Puntos.Add(p);
                Anims.Add("");
                Raices.Add(barco.gameObject);
            }
            if (Puntos.Count == 0) return;

            float[,] coste = new float[Grupo.Count, Puntos.Count];
            for (int i = 0; i < Grupo.Count; i++)
                for (int p = 0; p < Puntos.Count; p++)
                    coste[i, p] = (Puntos[p].position - Grupo[i].transform.position).sqrMagnitude
                                + (Anims[p].Length == 0 ? 20f * 20f : 0f);   // las sillas van antes que la cubierta
            // One entry per group row. A negative value means that NPC got no spot this round; it
            // tries again on its next update if it still has no reservation.
            int[] pts = AsignacionRules.Repartir(coste);
            for (int i = 0; i < Grupo.Count; i++)
            {
                int p = pts[i];
                if (p < 0) continue;
                MuebleNpc m = Grupo[i];
                m._punto = Puntos[p];
                m._anim = Anims[p];
                // These colliders are ignored while seated so they do not push the NPC off the
                // point. For a deck point this covers every collider of the ship. Ignorar(false)
                // in Soltar restores them.
                m._ignorados = Raices[p] != null ? Raices[p].GetComponentsInChildren<Collider>() : null;
                m._barco = barco;
                Ocupados[m._punto] = m;
            }
        }

        // Silla, o cama si el Thrall duerme, repartidas de una vez entre los que le acompañan para que
        // dos no se queden con la misma.
        private void Buscar(Player lider, bool cama)
        {
            Vector3 pos = lider.transform.position;

            // Los de alrededor que quieren sentarse o acostarse.
            Grupo.Clear();
            for (int i = 0; i < Todos.Count; i++)
            {
                MuebleNpc m = Todos[i];
                if (m == null || m._punto != null || m._comp == null || !m._comp.Siguiendo || m._comp.Lider != lider) continue;
                if (m._view == null || !m._view.IsValid() || !m._view.IsOwner()) continue;
                if (!m.Quiere(lider)) continue;
                // Hasta seis por reparto.
                if (Grupo.Count < 6) Grupo.Add(m);
            }
            // Y él mismo siempre entra en el reparto.
            if (!Grupo.Contains(this))
            {
                if (Grupo.Count >= 6) Grupo.RemoveAt(Grupo.Count - 1);
                Grupo.Add(this);
            }

            Puntos.Clear();
            Anims.Clear();
            Raices.Clear();
            // Only the first 128 colliders are examined. One chair or bed can have several
            // colliders, so the Contains check below keeps its point from being listed twice.
            int n = Physics.OverlapSphereNonAlloc(pos, Radio, Cerca);
            for (int i = 0; i < n && Puntos.Count < 24; i++)
            {
                if (Cerca[i] == null) continue;
                Transform p = null; string anim = null; GameObject raiz = null;
                if (cama)
                {
                    Bed b = Cerca[i].GetComponentInParent<Bed>();
                    if (b != null) { p = b.m_spawnPoint; anim = "attach_bed"; raiz = b.gameObject; }
                }
                else
                {
                    // Las del barco, no (·Chair.m_inShip)
                    Chair ch = Cerca[i].GetComponentInParent<Chair>();
                    if (ch != null && !ch.m_inShip && !ch.IsInUse()) { p = ch.m_attachPoint; anim = ch.m_attachAnimation; raiz = ch.gameObject; }
                }
                if (p == null || Ocupados.ContainsKey(p) || Puntos.Contains(p)) continue;
                // Skips the seat within 0.8 m of the Thrall, which is taken to be the one he is
                // using.
                if ((p.position - pos).sqrMagnitude < 0.8f * 0.8f) continue;   // con el Thrall no se le mete dentro

                Puntos.Add(p);
                Anims.Add(anim);
                Raices.Add(raiz);
            }
            if (Puntos.Count == 0) return;

            float[,] coste = new float[Grupo.Count, Puntos.Count];
            for (int i = 0; i < Grupo.Count; i++)
                for (int p = 0; p < Puntos.Count; p++)
                    coste[i, p] = (Puntos[p].position - Grupo[i].transform.position).sqrMagnitude;
            int[] pts = AsignacionRules.Repartir(coste);
            for (int i = 0; i < Grupo.Count; i++)
            {
                int p = pts[i];
                if (p < 0) continue;
                MuebleNpc m = Grupo[i];
                m._punto = Puntos[p];
                // Chairs without their own animation use the plain chair pose.
                m._anim = string.IsNullOrEmpty(Anims[p]) ? "attach_chair" : Anims[p];
                m._ignorados = Raices[p] != null ? Raices[p].GetComponentsInChildren<Collider>() : null;
                Ocupados[m._punto] = m;
            }
        }

        private void Usar(bool cama)
        {
            _usando = true;
            _aBordo = _barco != null;
            // Speeds are saved before being zeroed. Soltar restores them only while _usando is
            // true, so Usar must not run twice without a Soltar in between.
            _vel = _c.m_speed; _correr = _c.m_runSpeed;
            _c.m_speed = 0f; _c.m_runSpeed = 0f;

            // En cama no va armado
            if (cama && _c is Humanoid h) h.HideHandItems(false, true);

            Ignorar(true);
            if (!string.IsNullOrEmpty(_anim)) _c.GetComponent<ZSyncAnimation>()?.SetBool(_anim, true);
            // Placed at once, in the same tick it takes the spot, so there is no frame standing
            // next to the seat.
            Mantener();
        }

        /// <summary>Plantado sobre el punto, sin gravedad ni empuje — sentado o tumbado, hasta que se suelta.</summary>
        internal void Mantener()
        {
            if (!_usando || _punto == null) return;
            transform.position = _punto.position;
            transform.rotation = _punto.rotation;
            if (_body != null)
            {
                _body.useGravity = false;
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
            _c.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Runs every frame after animation and physics, so nothing can move the NPC off the point
        /// while it is seated.
        /// </summary>
        private void LateUpdate()
        {
            Mantener();
        }

        private void Soltar()
        {
            if (_punto != null) Ocupados.Remove(_punto);
            if (_usando)
            {
                if (!string.IsNullOrEmpty(_anim)) _c.GetComponent<ZSyncAnimation>()?.SetBool(_anim, false);
                // Stands the NPC up half a metre above the spot so it does not start inside the
                // furniture. On land it also moves 0.6 m forward off the chair or bed. On a ship
                // it stays over the spot so it is not pushed off the deck.
                if (_punto != null) transform.position = _punto.position + Vector3.up * 0.5f + (_aBordo ? Vector3.zero : _punto.forward * 0.6f);   // de pie en el sitio; en tierra, un poco por delante
                if (_body != null) _body.useGravity = true;
                Ignorar(false);
                _c.m_speed = _vel; _c.m_runSpeed = _correr;
            }
            _usando = false;
            _aBordo = false;
            _barco = null;
            _punto = null;
            _ignorados = null;
        }

        private void Ignorar(bool si)
        {
            Collider mio = _c != null ? _c.GetComponent<Collider>() : null;
            if (mio == null || _ignorados == null) return;
            for (var k = 0; k < _ignorados.Length; k++)
                if (_ignorados[k] != null)
                    Physics.IgnoreCollision(mio, _ignorados[k], si);
        }

        private void OnDestroy()
        {
            Todos.Remove(this);
            // The entry is removed only if it still belongs to this NPC.
            if (_punto != null && Ocupados.TryGetValue(_punto, out MuebleNpc q) && q == this) Ocupados.Remove(_punto);
        }
    }

    /// <summary>Orienta a un NPC que nada hacia la dirección en la que avanza.</summary>
    public static class NadoNpc
    {
        private const float VelocidadMinima = 0.5f;

        public static void Orientar(Character c)
        {
            if (c == null || !c.IsSwimming() || c.IsOnGround() || c.IsDead()) return;
            Vector3 v = c.GetVelocity(); v.y = 0f;
            // Below 0.5 m/s of horizontal speed the direction is too unstable to turn towards.
            if (v.sqrMagnitude < VelocidadMinima * VelocidadMinima) return;
            Vector3 dir = v.normalized;
            c.SetLookDir(dir);
            // Turns at most m_swimTurnSpeed degrees per second, not all at once.
            c.transform.rotation = Quaternion.RotateTowards(c.transform.rotation, Quaternion.LookRotation(dir), c.m_swimTurnSpeed * Time.deltaTime);
        }
    }

    /// <summary>Un humanoide sin nada en las manos queda con el estado de animación en reposo
    /// (·statef y ·statei a 0), tras ·Humanoid.SetupAnimationState.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
    public static class HumanoideAnimacionEstadoPatch
    {
        private static readonly int HashStatef = ZSyncAnimation.GetHash("statef");
        private static readonly int HashStatei = ZSyncAnimation.GetHash("statei");

        private static void Postfix(Humanoid __instance)
        {
            if (__instance == null) return;
            // Resets only when both hands are empty.
            if (Campos.ManoIzquierda(__instance) != null || Campos.ManoDerecha(__instance) != null) return;

            // Set both on the synced animation and on the local Animator, so the idle state also
            // applies in this frame.
            ZSyncAnimation zanim = Campos.Anim((Character)__instance);
            if (zanim != null) { zanim.SetFloat(HashStatef, 0f); zanim.SetInt(HashStatei, 0); }
            Animator animator = Campos.Animador((Character)__instance);
            if (animator != null) { animator.SetFloat(HashStatef, 0f); animator.SetInteger(HashStatei, 0); }
        }
    }

    /// <summary>En un NPC con aspecto de jugador, muestra a la espalda las armas que lleva ocultas
    /// (·SetupVisEquipment solo lo hace para el jugador).</summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    public static class HumanoideVisEquipoPatch
    {
        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (isRagdoll || __instance == null || visEq == null) return;
            // Only for non-player characters whose equipment is shown as a player's.
            if (((Character)__instance).IsPlayer() || !visEq.m_isPlayer) return;

            ItemDrop.ItemData li = Campos.OcultoManoIzquierda != null ? Campos.OcultoManoIzquierda(__instance) : null;
            ItemDrop.ItemData ld = Campos.OcultoManoDerecha != null ? Campos.OcultoManoDerecha(__instance) : null;
            // An item without a drop prefab counts as empty, because its prefab name is needed for
            // the hash.
            if (li != null && li.m_dropPrefab == null) li = null;
            if (ld != null && ld.m_dropPrefab == null) ld = null;
            // A value of 0 clears the slot on the back.
            visEq.SetLeftBackItem(li != null ? li.m_dropPrefab.name.GetStableHashCode() : 0, li != null ? li.m_variant : 0, li != null ? li.m_quality : 0);
            visEq.SetRightBackItem(ld != null ? ld.m_dropPrefab.name.GetStableHashCode() : 0, ld != null ? ld.m_quality : 0);
        }
    }
}
