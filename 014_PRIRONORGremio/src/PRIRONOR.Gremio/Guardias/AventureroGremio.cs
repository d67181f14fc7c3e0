/*
 * Layers guild-adventurer behaviour on top of a CompaneroNpc companion. It reads the rank from the
 * ZDO, rolling one from the NPC seed when none is stored. From the rank and role it sets the
 * companion multipliers, the backpack outfit and wage, the titles, the badge and the character
 * sheet. Awake sets companion defaults and adds the evolution and combat components; Update polls
 * every 1.5 seconds to rebuild when the stored rank, outfit or experience change, and to reapply
 * hostility, the name and the anchor. The static setters write the ZDO and refresh any local
 * component, and Registrar hooks the dialogue-wheel options.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Rueda;
using PRIRONOR.Dialogos.Rueda;
using UnityEngine;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// El aventurero DEL GREMIO. Va encima de <see cref="CompaneroNpc"/>
    /// (correa, ancla y líder). Aquí vive lo de <i>aventurero</i>:
    /// rango, rol, sueldo, traje, título y el diálogo.
    /// </summary>
    public class AventureroGremio : MonoBehaviour
    {
        /// <summary>
        /// Rank key in the ZDO; a missing value reads as -1, which PonerInsignia treats as "not
        /// rolled yet".
        /// </summary>
        private static readonly int ZdoRango = "mt_aventurero_rango_v2".GetStableHashCode();

        // El traje de cada rango.
        public static readonly int[] EquipoDeRango =
        {
            0, 1, 2, 3, 4, 5, 7
        };

        /// <summary>
        /// Hostility flag kept in the ZDO so every peer sees it; nothing in this class ever sets it
        /// back to false.
        /// </summary>
        private static readonly int ZdoHostil = "mt_aventurero_hostil".GetStableHashCode();

        private CompaneroNpc _comp;
        private Character _character;
        private string _tituloCombate;
        private string _nombreLibre;
        /// <summary>
        /// Experience shown on the sheet at the last rebuild; RevisarCambioRango compares against
        /// it to notice gains.
        /// </summary>
        private int _expVista;
        /// <summary>
        /// Next Time.time at which Update runs its checks; it starts at 0, so the first frame runs
        /// them.
        /// </summary>
        private float _revisarCiclo;

        public int Rango { get; private set; }

        public MochilaRules.RolAventurero Rol { get; private set; }

        public CompaneroNpc Companero { get { return _comp; } }
        /// <summary>El Character del aventurero.</summary>
        public Character Character { get { return _character; } }

        private void Awake()
        {
            _character = GetComponent<Character>();
            var comp = GetComponent<CompaneroNpc>();
            // The companion is reused if the prefab already has one, otherwise it is added here so
            // _comp is never null after Awake.
            if (comp == null) comp = gameObject.AddComponent<CompaneroNpc>();
            _comp = comp;
            _comp.TierBase              = 3;
            _comp.Correa                = 25f;
            _comp.RadioAncla            = 20f;

            // Keeps the AI from attacking player-built objects; AplicarHostil repeats this after
            // switching faction.
            MonsterAI ai = GetComponent(typeof(MonsterAI)) as MonsterAI;
            if (ai != null) ai.m_attackPlayerObjects = false;

            // La EVOLUCIÓN por experiencia entra sola.
            if (GetComponent<EvolucionAventurero>() == null)
                gameObject.AddComponent<EvolucionAventurero>();
            if (GetComponent<CombateNpc>() == null)
                gameObject.AddComponent<CombateNpc>();

            // May do nothing if the ZDO is not valid yet; Start calls it again.
            PonerInsignia();
            // Restores the hostile faction on load, since the flag outlives the object in the ZDO.
            AplicarHostil();
        }

        /// <summary>Fija el rango en el ZDO (acotado a la escala) y reviste
        /// al aventurero.</summary>
        public static void FijarRango(ZNetView nv, int rango)
        {
            if (nv == null || !nv.IsValid()) return;
            // Ownership is claimed first so the ZDO write below comes from the owner.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            // Clamps into the scale: 99 becomes RangosAventurero.Length - 1 and -3 becomes 0.
            nv.GetZDO().Set(ZdoRango,
                Math.Max(0, Math.Min(FuerzaRules.RangosAventurero.Length - 1, rango)), false);
            var aventurero = nv.GetComponent<AventureroGremio>();
            if (aventurero != null) aventurero.PonerInsignia();
        }

        /// <summary>Fija el rol en el ZDO y aplica sus multiplicadores.</summary>
        public static void FijarRol(ZNetView nv, int rol)
        {
            // Negative roles are ignored without touching the ZDO.
            if (nv == null || !nv.IsValid() || rol < 0) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            RolNpc.Fijar(nv.GetZDO(), rol);
            var aventurero = nv.GetComponent<AventureroGremio>();
            if (aventurero != null && aventurero._comp != null)
            {
                // The role is read back from the ZDO, so Rol holds whatever RolNpc.Fijar stored.
                aventurero.Rol = RolNpc.De(nv.GetZDO());
                aventurero._comp.MultVidaRol = MochilaRules.VidaRol(aventurero.Rol);
                aventurero._comp.MultDanoRol = MochilaRules.DanoRol(aventurero.Rol);
            }
        }

        private void Start()
        {
            PRIRONOR.Core.Npc.CombateHumanoNpc.Aplicar(GetComponent<MonsterAI>());

            // Second rebuild, after the ZDO has had time to become valid.
            PonerInsignia();
        }

        /// <summary>Rango, rol, traje, sueldo, título, insignia y ficha del
        /// aventurero, todo a partir de su ZDO.</summary>
        private void PonerInsignia()
        {
            ZNetView nv = GetComponent(typeof(ZNetView)) as ZNetView;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return;
            // -1 means no rank is stored yet.
            int rango = zdo.GetInt(ZdoRango, -1);
            if (rango < 0)
            {
                // The seed mixed with a constant gives a fraction in [0,1). For example, h =
                // 2500000 gives 500000 / 1000000 = 0.5. The same seed always yields the same rank,
                // but only the owner stores it.
                uint h = (uint)(SemillaNpc.De(zdo) ^ 0x3F1A9E);
                rango = FuerzaRules.RangoAventurero((h % 1000000) / 1000000.0);
                if (nv.IsOwner()) zdo.Set(ZdoRango, rango);
            }
            Rango = rango;
            Rol = RolNpc.De(zdo);
            _comp.MultRango = FuerzaRules.PoderDeRango(rango);
            _comp.MultVidaRol = MochilaRules.VidaRol(Rol);
            _comp.MultDanoRol = MochilaRules.DanoRol(Rol);

            var mochila = GetComponent(typeof(MochilaNpc)) as MochilaNpc;
            if (mochila != null)
            {
                mochila.MultSueldo = FuerzaRules.PrecioDeRango(rango);
                // Outfit tier for the rank; rank 6 maps to tier 7. Equipar runs only when the tier
                // actually changes.
                int traje = EquipoDeRango[rango];
                if (mochila.TierFijo != traje)
                {
                    mochila.TierFijo = traje;
                    // Non-owners only record the tier; the owner re-equips.
                    if (nv.IsOwner()) mochila.Equipar();
                }
            }

            // The combat title is computed once here; ActualizarNombre chooses between it and the
            // generic name.
            _tituloCombate = AventureroNombres.GenerarTitulo(SemillaNpc.De(zdo), Rol, rango);
            _nombreLibre = Tr.Get("gremio_adventurer_name");
            ActualizarNombre();

            // La insignia: el icono del rango.
            var insignia = GetComponent(typeof(InsigniaNpc)) as InsigniaNpc;
            if (insignia == null) insignia = gameObject.AddComponent<InsigniaNpc>();
            insignia.Icono = Arte.Icono("gremio_" + FuerzaRules.RangosAventurero[rango]);

            // La ficha del personaje: rango, rol, cargo y experiencia.
            var fc = GetComponent(typeof(FichaNpc)) as FichaNpc;
            if (fc == null) fc = gameObject.AddComponent<FichaNpc>();
            fc.Rango = FuerzaRules.RangosAventurero[rango];
            fc.Rol = (int)Rol;
            fc.Nombre = AventureroNombres.GenerarTitulo(SemillaNpc.De(zdo), Rol, rango);

            // Becomes the baseline that RevisarCambioRango compares against.
            _expVista = EvolucionAventurero.Experiencia(nv);
            fc.ExperienciaActual = Mathf.Max(0, _expVista);
            fc.ExperienciaObjetivo = EvolucionRules.Necesita(rango);
            EspecialidadCombate esp = CombateRules.EspecialidadDe(rango, (int)Rol, zdo.m_uid.GetHashCode());
            // Builds "rank · role", then "· exp/needed" only below rank 6, then the specialty if
            // there is one. Rank 2 with 5 points shows 5 out of Necesita(2) = 16.
            fc.Cargo = Tr.Get("gremio_adv_rank", FuerzaRules.RangosAventurero[rango]) + " · " + Tr.Get("gremio_adv_role_" + (int)Rol)
                + (rango < 6 ? " · " + Tr.Get("gremio_adv_exp", _expVista, EvolucionRules.Necesita(rango)) : "")
                + (esp != EspecialidadCombate.Ninguna
                    ? " · " + Tr.Get("core_spec_" + (int)esp) : "");
        }

        public bool Hostil
        {
            get
            {
                var nv = GetComponent(typeof(ZNetView)) as ZNetView;
                // Reads as not hostile whenever there is no valid ZDO.
                return nv != null && nv.IsValid() && nv.GetZDO().GetBool(ZdoHostil, false);
            }
        }

        private void Update()
        {
            if (Time.time < _revisarCiclo) return;
            // Throttles every check below to once every 1.5 seconds.
            _revisarCiclo = Time.time + 1.5f;

            // Lo que nos pongan desde fuera habla por el ZDO, que aquí lo
            // miramos.
            RevisarCambioRango();
            AplicarHostil();
            ActualizarNombre();
            QuedarseEnSuSitio();
        }

        /// <summary>Siguiendo al líder lleva su título; libre, el nombre
        /// genérico.</summary>
        private void ActualizarNombre()
        {
            if (_character == null) return;
            // Following a leader, it shows its combat title; free, it shows the generic adventurer
            // name.
            string nombre = _comp != null && _comp.Siguiendo ? _tituloCombate : _nombreLibre;
            // Writes only when the name differs, and never writes an empty name.
            if (!string.IsNullOrEmpty(nombre) && _character.m_name != nombre)
                _character.m_name = nombre;
        }

        /// <summary>Si está libre y sin ancla, se ancla donde está. Solo el
        /// dueño lo retoca.</summary>
        private void QuedarseEnSuSitio()
        {
            var nv = GetComponent(typeof(ZNetView)) as ZNetView;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Skipped when hostile, hired, or already anchored, so the spot is fixed the first
            // time it is free and unanchored.
            if (Hostil || _comp.LiderId != 0 || _comp.Anclado) return;
            _comp.Anclar(transform.position);
        }

        private void RevisarCambioRango()
        {
            var nv = GetComponent(typeof(ZNetView)) as ZNetView;
            if (nv == null || !nv.IsValid()) return;
            int zdo = nv.GetZDO().GetInt(ZdoRango, -1);
            // A different in-range stored rank counts as a change; an out-of-range one is ignored.
            bool cambioRango = zdo != Rango && zdo >= 0 &&
                zdo < FuerzaRules.RangosAventurero.Length;
            // A missing rank also forces a rebuild, so PonerInsignia rolls and stores one.
            if (zdo < 0) cambioRango = true;
            var mochila = GetComponent(typeof(MochilaNpc)) as MochilaNpc;
            // Also catches the backpack outfit drifting away from the rank's outfit.
            bool cambioTraje = mochila != null
                && Rango >= 0
                && Rango < EquipoDeRango.Length
                && mochila.TierFijo != EquipoDeRango[Rango];
            bool cambioExp = EvolucionAventurero.Experiencia(nv) != _expVista;
            // Any one of the three changes rebuilds everything through PonerInsignia.
            if (cambioRango || cambioTraje || cambioExp) PonerInsignia();
        }

        private void AplicarHostil()
        {
            // Does nothing unless hostile, and does nothing twice once the faction is
            // ForestMonsters.
            if (_character == null || !Hostil || _character.m_faction == Character.Faction.ForestMonsters) return;
            _character.m_faction = Character.Faction.ForestMonsters;
            var ai = GetComponent(typeof(MonsterAI)) as MonsterAI;
            if (ai != null) ai.m_attackPlayerObjects = false;
        }

        private void Desafiar(Player p)
        {
            var nv = GetComponent(typeof(ZNetView)) as ZNetView;
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            // A challenged hireling leaves its leader before turning hostile.
            if (_comp.LiderId != 0) _comp.Despedir(); // desafiado, ya no se reporta

            // Order matters: the flag is set before AplicarHostil, which reads it through Hostil.
            nv.GetZDO().Set(ZdoHostil, true);
            AplicarHostil();
            var ai = GetComponent(typeof(MonsterAI)) as MonsterAI;
            // Aims the AI straight at the player who issued the challenge.
            if (ai != null) PRIRONOR.Core.Campos.ObjetivoIA.Invoke(ai) = p;
            Decir(p, PRIRONOR.Core.I18n.Tr.Get("gremio_adv_fight_say"));
        }

        /// <summary>Lo que cuesta alquilarle: dos días de sueldo.</summary>
        public int Contrato() { return 2 * SueldoDia(); }

        /// <summary>Su tarifa diaria; sin mochila, la del oficio al tier
        /// del mundo.</summary>
        public int SueldoDia()
        {
            var m = GetComponent(typeof(MochilaNpc)) as MochilaNpc;
            // Without a backpack, the wage is the adventurer trade's rate at the world tier.
            if (m == null)
                return MochilaRules.Sueldo(Oficio.Aventurero, Companeros.TierMundo());
            return m.SueldoDia();
        }

        /// <summary>Las opciones del diálogo.</summary>
        internal static void Registrar()
        {
            ConversacionNpc.Registrar(Opciones, 0);
        }

        private static void Opciones(Character npc, Player p, List<PRIRONOR.Core.Rueda.RuedaOpcion> lista)
        {
            var espada = npc.GetComponent<AventureroGremio>();
            // Hostile or half-built adventurers offer no options at all.
            if (espada == null || espada._comp == null || espada.Hostil) return;

            CompaneroNpc comp = espada._comp;

            // Challenge is the first option and is always available to a non-hostile adventurer.
            lista.Add(ConversacionNpc.Opcion(Tr.Get("gremio_adv_fight"), Tr.Get("gremio_adv_fight_d"),
                    _ => espada.Desafiar(_), new Color(1f, 0.35f, 0.3f), true, null, "combatir", true));

            // Free adventurers offer hiring. It is enabled only when the adventurer is in today's
            // pool and the player holds the price; otherwise the reason is either no gold or pool
            // busy.
            if (comp.LiderId == 0)
            {
                int precio = espada.Contrato();
                bool libre = ContratacionAventurero.DisponibleHoy(espada);
                bool puede = libre && Monedas.Tiene(p.GetInventory(), precio);
                lista.Add(ConversacionNpc.Opcion(
                    Tr.Get("gremio_adv_hire_short"),
                    Tr.Get("gremio_adv_hire", precio) + " · " + Tr.Get("gremio_adv_hire_d",
                        MochilaRules.SueldoSemana(espada.SueldoDia())),
                    _ => espada.Contratar(_),
                    new Color(1f, 0.8f, 0.3f), puede, puede ? null : Tr.Get(libre ? "gremio_adv_no_gold" : "gremio_bolsa_ocupado", precio),
                    "contratar"));
            }
            else if (comp.PuedeMandar(p))
            {
                // Follow is offered only when not already following.
                if (!comp.Siguiendo)
                    lista.Add(ConversacionNpc.Opcion(Tr.Get("gremio_adv_follow"), Tr.Get("gremio_adv_follow_d"), _ => espada.Ordenar(_, 1),
                        new Color(0.5f, 1f, 0.6f), true, null, "seguir", false, "ordenes"));
                // Guard is offered while following or resting, so a resting adventurer can be put
                // back on guard.
                if (comp.Siguiendo || espada.Descansando)
                    lista.Add(ConversacionNpc.Opcion(Tr.Get("core_order_guard"), Tr.Get("gremio_adv_wait_d"), _ => espada.Ordenar(_, 0),
                        new Color(0.6f, 0.75f, 1f), true, null, "guardia", false, "ordenes"));
                // Rest is hidden while already resting.
                if (!espada.Descansando)
                    lista.Add(ConversacionNpc.Opcion(Tr.Get("core_order_rest"), Tr.Get("core_order_rest_d"), _ => espada.Ordenar(_, 2),
                        new Color(1f, 0.75f, 0.45f), true, null, "descansar", false, "ordenes"));
                lista.Add(ConversacionNpc.Opcion(Tr.Get("gremio_adv_dismiss"), Tr.Get("gremio_adv_dismiss_d"), _ => espada.Despedir(_),
                        new Color(1f, 0.45f, 0.4f), true, null, "despedir", true, null));
            }
        }

        private void Contratar(Player p)
        {
            string mensaje;
            // The hire re-checks every condition; only a failure message is shown here, because
            // success is spoken by the adventurer.
            if (!ContratacionAventurero.Contratar(p, this, out mensaje))
                p.Message(MessageHud.MessageType.Center, mensaje, 0, null);
        }

        public bool Descansando
        {
            // False when there is no OcioNpc on the object.
            get { return _ocio != null && _ocio.Descansa; }
        }

        private OcioNpc _ocio
        {
            // Looked up on every access; it is not cached.
            get { return GetComponent<OcioNpc>(); }
        }

        // =================================================================
        //  Órdenes
        // =================================================================

        /// <summary>1 = seguir, 0 = esperar, 2 = descansar.</summary>
        private void Ordenar(Player p, int orden)
        {
            if (orden == 1)
            {
                string error;
                // On failure the player sees the reason and the adventurer stays as it was.
                if (!_comp.Seguir(p, out error))
                {
                    p.Message(MessageHud.MessageType.Center, error, 0, null);
                    return;
                }
                // Following always ends any rest.
                _ocio?.Descansar(false);
                Decir(p, Tr.Get("gremio_adv_follow_say"));
                return;
            }
            // When following or not anchored, Esperar decides; when already anchored and free, it
            // counts as success without calling Esperar.
            bool espera = _comp.Siguiendo || !_comp.Anclado ? _comp.Esperar(p) : true;
            if (espera)
            {
                // Order 2 starts resting and order 0 ends it.
                _ocio?.Descansar(orden == 2);
                Decir(p, Tr.Get(orden == 2 ? "core_order_rest_say" : "gremio_adv_wait_say"));
            }
        }

        private void Despedir(Player p)
        {
            _comp.Despedir();
            Decir(p, Tr.Get("gremio_adv_dismiss_say"));
        }

        /// <summary>
        /// Speech with no player, used by the hiring code.
        /// </summary>
        internal void Decir(string texto) { Decir(null, texto); }

        /// <summary>El aventurero habla, con su nombre.</summary>
        private void Decir(Player p, string texto)
        {
            // The bubble carries the current hover name, which is the title or generic name set
            // above.
            string nombre = _character != null ? _character.GetHoverName() : "";
            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 3.5f, nombre, texto, false);
        }
    }
}
