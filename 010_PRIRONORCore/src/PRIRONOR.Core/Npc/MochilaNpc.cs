using System;
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    public class MochilaNpc : MonoBehaviour
    {
        private const string ZdoMochila = "mt_mochila";
        private const string ZdoDado    = "mt_equipo_dado";
        private const string ZdoTier    = "mt_equipo_tier";
        private const string ZdoOro     = "mt_oro";
        private const string ZdoPago    = "mt_pago_t";
        private const string ZdoAlta    = "mt_alta_t";   // día de la contratación
        private const string ZdoInicio  = "mt_mochila_ini";
        private const string ZdoMejoras = "mt_equipo_mejoras";
        private const string ZdoMejoraDia = "mt_mejora_dia";

        public Oficio Oficio;
        public bool   Mercenario;

        /// <summary>Sueldo de este trabajador por su oficio y su etapa.</summary>
        public int SueldoDia() =>
            Mathf.Max(1, Mathf.RoundToInt(MochilaRules.Sueldo(Oficio, Companeros.TierMundo()) * MultSueldo));

        // factores del trabajador
        public float MultSueldo = 1f;
        /// <summary>
        /// -1 means follow the world tier.
        /// </summary>
        public int TierFijo = -1;
        public bool EquipoAutomatico = true;
        public bool PermiteCambiarCapa = true;
        /// <summary>Con cuántas monedas llega al mundo el trabajador.</summary>
        public int OroInicial = 20;

        /// <summary>Etapa del equipo: la propia o la del mundo.</summary>
        public int TierEquipo =>
            TierFijo >= 0 ? TierFijo : Companeros.TierMundo();

        private ZNetView _nview;
        private Humanoid _humanoid;
        private CompaneroNpc _comp;

        // copia local que se lee una vez y luego solo cuando cambia el ZDO
        private Dictionary<string, int> _mochila = new Dictionary<string, int>();
        /// <summary>
        /// The last ZDO string parsed or written. Mochila() reparses only when the stored string
        /// differs from it. Any change to _mochila must be followed by GuardarMochila, or a later
        /// write from another peer replaces it.
        /// </summary>
        private string _mochilaLeida;
        private bool   _equipadoComoDueno;

        private float _cada;
        private float _ultimoConsumo = -999f;
        private float _siguienteCompra;
        private float _siguienteSueldo;
        private float _siguienteEtapa;

        // qué consume o lanza cada poción
        public static readonly Dictionary<string, Func<Character, Character, bool>> Usos =
            new Dictionary<string, Func<Character, Character, bool>>();
        private static readonly char[] Coma = { ',' };

        private void Awake()
        {
            _nview    = GetComponent<ZNetView>();
            _humanoid = GetComponent<Humanoid>();
            _comp     = GetComponent<CompaneroNpc>();
            if (_humanoid != null)
            {
                _humanoid.m_onDeath += AlMorir;
            }
        }

        private void OnDestroy()
        {
            if (_humanoid != null)
            {
                // Unsubscribes so the death handler doesn't fire on a destroyed component.
                _humanoid.m_onDeath -= AlMorir;
            }
        }

        private ZDO Zdo() =>
            _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        private bool Propio => _nview != null && _nview.IsValid() && _nview.IsOwner();

        // ---- Monedas ------------------------------------------------------

        public int Oro => Zdo()?.GetInt(ZdoOro, 0) ?? 0;

        private void SumarOro(int n)
        {
            var z = Zdo();
            if (z != null)
            {
                // Gold never goes below 0. Taking 25 from 10 leaves 0.
                z.Set(ZdoOro, Mathf.Max(0, z.GetInt(ZdoOro, 0) + n));
            }
        }

        // ---- Mochila ------------------------------------------------------

        private Dictionary<string, int> Mochila()
        {
            var z = Zdo();
            var guardada = z?.GetString(ZdoMochila, "") ?? "";
            if (guardada != _mochilaLeida)
            {
                // When the ZDO string changed elsewhere, the local dictionary is replaced
                // wholesale.
                _mochila     = MochilaRules.Leer(guardada);
                _mochilaLeida = guardada;
            }
            return _mochila;
        }

        private void GuardarMochila()
        {
            // Storing the written string as the read one avoids reparsing our own write on the
            // next Mochila() call.
            _mochilaLeida = MochilaRules.Escribir(_mochila);
            Zdo()?.Set(ZdoMochila, _mochilaLeida);
        }

        public int Pociones => MochilaRules.Contar(Mochila(), MochilaRules.PocionesVida);

        /// <summary>Saca un objeto de su mochila.</summary>
        public bool Sacar(string id)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return false;
            }
            if (!_nview.IsOwner())
            {
                // Takes ownership before writing the bag string to the ZDO.
                _nview.ClaimOwnership();
            }
            if (!MochilaRules.Sacar(Mochila(), id))
            {
                return false;
            }
            GuardarMochila();
            return true;
        }

        public string Resumen()
        {
            var s = Tr.Get("core_npc_bag", Oro, Pociones);
            // trabajadores: que el jugador vea cuánto va a costar a la semana
            if (Mercenario)
            {
                s += " · " + Tr.Get("core_npc_wage_info", MochilaRules.SueldoSemana(SueldoDia()));
            }
            return s;
        }

        /// <summary>Días que lleva con él y lo que tardará en cobrar.</summary>
        public string Jornada()
        {
            var z = Zdo();
            if (!Mercenario || z == null)
            {
                return null;
            }
            var alta = z.GetLong(ZdoPago, 0);
            // Falls back to the pay stamp when the hiring day was never written.
            var paraAlta = z.GetLong(ZdoAlta, alta);   // guardados antes no lo tenían
            if (alta == 0)
            {
                return null;
            }
            // Without ZNet the local clock stands in for server time.
            double ahora = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            var dias = MochilaRules.DiasDebidos(paraAlta, ahora, 1800f);
            return Tr.Get("core_npc_jornada",
                dias, MochilaRules.DiasParaCobrar(alta, ahora, 1800f));
        }

        // ---- Cada cuanto --------------------------------------------------

        private void Update()
        {
            if (_humanoid == null || _humanoid.IsDead())
            {
                return;
            }

            // sin ser dueño del ZDO solo se revisa el sueldo
            if (!Propio)
            {
                // al volver a ser su dueño se vestirá de nuevo
                _equipadoComoDueno = false;
                // The wage check runs even without ZDO ownership, because it is driven by the
                // leader's client. Every write in it claims ownership first.
                RevisarSueldoLocal();
                return;
            }

            // al quedarse con la propiedad, vestirlo con el equipo y la mochila iniciales
            if (!_equipadoComoDueno)
            {
                Inicio();
                Equipar();
                _equipadoComoDueno = true;
            }

            RevisarSueldoLocal();

            var ahora = Time.time;
            // el resto se mira cada medio segundo
            if (ahora < _cada)
            {
                return;
            }
            // Everything below runs at most twice a second.
            _cada = ahora + 0.5f;

            Consumir(ahora);
            // sin equipo dado por el dueño, se viste de nuevo cuando cambia la etapa
            if (EquipoAutomatico && ahora >= _siguienteEtapa)
            {
                // The tier check runs every 30 s.
                _siguienteEtapa = ahora + 30f;
                var z = Zdo();
                if (z != null && string.IsNullOrEmpty(z.GetString(ZdoDado, "")) && z.GetInt(ZdoTier, -1) != TierEquipo)
                {
                    Equipar();
                }
            }
            // cada rato repone pociones y mira si puede mejorar su equipo
            if (ahora >= _siguienteCompra)
            {
                // Restocking and upgrade attempts run every 20 s.
                _siguienteCompra = ahora + 20f;
                Reponer();
                MejoraEquipoNpc.Intentar(this, _humanoid, _comp);
            }
        }

        private void Inicio()
        {
            var z = Zdo();
            if (z == null || z.GetBool(ZdoInicio, false))
            {
                return;
            }
            // The flag is set before anything is handed out, so the two starting potions and
            // OroInicial are given once per ZDO, not once per ownership change.
            z.Set(ZdoInicio, true);
            MochilaRules.Meter(Mochila(), MochilaRules.PocionDeEtapa(Companeros.TierMundo()), 2);
            GuardarMochila();
            if (OroInicial > 0)
            {
                SumarOro(OroInicial);
            }
        }

        /// <summary>Se viste con su tier, compre lo que compre. Si el dueño le ha
        /// dado un equipo concreto, ese manda; si no, el que toca al tiempo.</summary>
        public void Equipar()
        {
            var z = Zdo();
            if (_humanoid == null || z == null || ObjectDB.instance == null)
            {
                return;
            }

            var dado = z.GetString(ZdoDado, "");
            // With automatic equipment off and nothing given, it returns before clearing anything,
            // so the current gear stays.
            if (!EquipoAutomatico && string.IsNullOrEmpty(dado))
            {
                return;
            }
            var tier = TierEquipo;
            var inv  = _humanoid.GetInventory();

            // Equipar rebuilds from scratch. It unequips everything and empties the whole humanoid
            // inventory. Bag contents live in the ZDO string, not here, so they survive.
            _humanoid.UnequipAllItems();
            inv.RemoveAll();

            var prefabs = string.IsNullOrEmpty(dado)
                ? MochilaRules.Equipo(Oficio, tier, Semilla(z), RolNpc.Elegido(z))
                : dado.Split(Coma, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < prefabs.Length; i++)
            {
                Dar(prefabs[i]);
            }

            // Lo comprado se pone donde va mejor que lo que lleva.
            if (string.IsNullOrEmpty(dado))
            {
                foreach (var prefab in z.GetString(ZdoMejoras, "").Split(Coma, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (VaMejor(prefab))
                    {
                        Dar(prefab);
                    }
                }
            }

            // un trabajador de tier reducido (pueblo lejano) no se queda sin arma: si el oficio
            // le calza mal, se echa mano de lo que cuelgue de un tier anterior
            for (var tr = tier - 1; tr >= 0 && SinArma(); tr--)
            {
                var reserva = MochilaRules.Equipo(Oficio, tr, Semilla(z), RolNpc.Elegido(z));
                Dar(reserva[0]);
            }

            // Records the tier dressed for. Update compares it with TierEquipo every 30 s to
            // re-dress when the world tier changes.
            z.Set(ZdoTier, tier);
        }

        /// <summary>Su semilla guardada, o la del mundo para los que se crearon antes de que existiera.</summary>
        private static int Semilla(ZDO z) => SemillaNpc.De(z);

        private bool SinArma() =>
            Campos.ManoDerecha.Invoke(_humanoid) is null && Campos.ManoIzquierda.Invoke(_humanoid) is null;

        private void Dar(string prefab)
        {
            var pieza  = ObjectDB.instance.GetItemPrefab(prefab);
            var drop   = pieza != null ? pieza.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return;
            }

            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = pieza;
            // Stackables come in full stacks capped at 100. Max 50 gives 50, max 200 gives 100.
            // Non-stackables give 1.
            item.m_stack      = item.m_shared.m_maxStackSize > 1
                ? Mathf.Min(100, item.m_shared.m_maxStackSize) : 1;
            item.m_durability = item.GetMaxDurability();

            // A full inventory drops the piece without notice.
            if (!_humanoid.GetInventory().AddItem(item))
            {
                return;
            }
            if (item.IsEquipable())
            {
                _humanoid.EquipItem(item, triggerEquipEffects: false);
            }
        }

        // ---- Recibir entregas del dueño -----------------------------------

        /// <summary>El jugador le da algo: no lo mete sin más, le pregunta antes.
        /// La confirmación pasa por RecibirConfirmado.</summary>
        public bool Recibir(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null || _nview == null || !_nview.IsValid())
            {
                return false;
            }
            // Solo le da cosas quien puede mandarle.
            if (_comp != null && _comp.LiderId != 0 && !_comp.PuedeMandar(p))
            {
                p.Message(MessageHud.MessageType.Center, _comp.MotivoAjeno());
                return false;
            }
            var pregunta = GetComponent<ConfirmarEntregaNpc>() ?? gameObject.AddComponent<ConfirmarEntregaNpc>();
            pregunta.Abrir(this, p, item);
            return true;
        }

        /// <summary>Mete en su mochila lo que el jugador le ha dado y confirmado.
        /// Monedas van a su bolsa, consumibles a la mochila; una pieza de equipo
        /// pasa a su equipo y se la pone.</summary>
        internal bool RecibirConfirmado(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null || _nview == null || !_nview.IsValid())
            {
                return false;
            }
            // Checked again at confirmation because the leader can change while the question is
            // open.
            if (_comp != null && _comp.LiderId != 0 && !_comp.PuedeMandar(p))
            {
                p.Message(MessageHud.MessageType.Center, _comp.MotivoAjeno());
                return false;
            }

            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            var id = Economia.ValorObjeto.Id(item);
            if (id == null)
            {
                return false;
            }
            var nombre = Tr.Localize(item.m_shared.m_name);
            var inv    = p.GetInventory();

            // Moneda: va a su bolsa, no a la mochila.
            if (id == "Coins")
            {
                var n = item.m_stack;
                inv.RemoveItem(item);
                SumarOro(n);
                p.Message(MessageHud.MessageType.Center, Tr.Get("core_npc_gift_gold", _humanoid.GetHoverName(), n));
                return true;
            }

            // Equipo: pasa a ser el suyo y sustituye la pieza del mismo hueco.
            if (item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            {
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && !PermiteCambiarCapa)
                {
                    return false;
                }
                var z      = Zdo();
                // Starts from the given list or, if none, the whole generated set. After the first
                // gift every piece is stored in ZdoDado. From then on automatic tier changes and
                // upgrades stop, because both check that ZdoDado is empty.
                var piezas = new List<string>((string.IsNullOrEmpty(z.GetString(ZdoDado, ""))
                    ? MochilaRules.Equipo(Oficio, TierEquipo, Semilla(z), RolNpc.Elegido(z))
                    : z.GetString(ZdoDado, "").Split(Coma, StringSplitOptions.RemoveEmptyEntries)));
                // Walks backwards so RemoveAt doesn't skip the next piece.
                for (var i = piezas.Count - 1; i >= 0; i--)
                {
                    var anterior = ObjectDB.instance.GetItemPrefab(piezas[i])?.GetComponent<ItemDrop>();
                    if (anterior != null && MismoHueco(anterior.m_itemData.m_shared.m_itemType, item.m_shared.m_itemType))
                    {
                        piezas.RemoveAt(i);
                    }
                }
                piezas.Add(id);
                // Only one unit leaves the player's inventory, even from a stack.
                inv.RemoveItem(item, 1);   // el prefab entra en su equipo
                z.Set(ZdoDado, string.Join(",", piezas.ToArray()));
                Equipar();
                p.Message(MessageHud.MessageType.Center, Tr.Get("core_npc_given", _humanoid.GetHoverName(), nombre));
                return true;
            }

            // Consumibles y provisiones: lo que sabe aprovechar.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
                Usos.ContainsKey(id) || DomaNpc.EsProvision(id))
            {
                var metido = MochilaRules.Meter(Mochila(), id, item.m_stack);
                if (metido <= 0)
                {
                    return false;
                }
                // Removes only what Meter accepted. The rest stays with the player.
                inv.RemoveItem(item, metido);
                GuardarMochila();
                p.Message(MessageHud.MessageType.Center,
                    Tr.Get("core_npc_given", _humanoid.GetHoverName(), nombre + " x" + metido));
                return true;
            }

            return false;
        }

        /// <summary>Dos piezas del mismo hueco: del mismo tipo, o dos armas
        /// (de una mano, de dos manos o arco).</summary>
        private static bool MismoHueco(ItemDrop.ItemData.ItemType a, ItemDrop.ItemData.ItemType b)
        {
            if (a == b)
            {
                return true;
            }
            // Any two weapon types count as the same slot here, so a bow replaces a sword. The
            // string overload below also requires the same skill.
            var armaA = a == ItemDrop.ItemData.ItemType.OneHandedWeapon || a == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                        a == ItemDrop.ItemData.ItemType.Bow || a == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            var armaB = b == ItemDrop.ItemData.ItemType.OneHandedWeapon || b == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                        b == ItemDrop.ItemData.ItemType.Bow || b == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            return armaA && armaB;
        }

        // ---- Consumo de pociones ------------------------------------------

        private void Consumir(float ahora)
        {
            var se = _humanoid.GetSEMan();
            var mochila = Mochila();
            if (mochila.Count == 0 || se == null)
            {
                return;
            }

            // a sí mismo: poción cuando el umbral lo aconseja
            if (MochilaRules.DebeBeber(_humanoid.GetHealthPercentage(), CombateNpc.UmbralPocion(_humanoid, 0.4f), ahora, _ultimoConsumo))
            {
                var id = MochilaRules.Primero(mochila, MochilaRules.PocionesVida);
                if (id != null && Usar(id, _humanoid))
                {
                    _ultimoConsumo = ahora;
                    return;
                }
            }

            // un antídoto en cuanto se le pega el veneno
            if (se.HaveStatusEffect("Poison".GetStableHashCode()) && ahora - _ultimoConsumo >= 30f)
            {
                var id = MochilaRules.Primero(mochila, MochilaRules.Antidotos);
                if (id != null && Usar(id, _humanoid))
                {
                    _ultimoConsumo = ahora;
                    return;
                }
            }

            // al dueño cuando va muy mal
            var lider = _comp != null && _comp.Siguiendo ? _comp.Lider : null;
            if (lider != null && !lider.IsDead() && lider.GetHealthPercentage() < 0.35f &&
                ahora - _ultimoConsumo >= 30f &&
                Vector3.Distance(lider.transform.position, transform.position) < 20f &&
                mochila.ContainsKey("MT_PergaminoCuracion") &&
                Usar("MT_PergaminoCuracion", lider))
            {
                _ultimoConsumo = ahora;
            }
        }

        private bool Usar(string id, Character objetivo)
        {
            var hizo = false;
            // A registered use wins. The plain status-effect fallback only applies when drinking
            // himself.
            if (Usos.TryGetValue(id, out var accion))
            {
                hizo = accion(_humanoid, objetivo);
            }
            else if (objetivo == _humanoid)
            {
                // una poción cualquiera: su efecto de estado
                var pocion = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
                StatusEffect se = pocion?.m_itemData.m_shared.m_consumeStatusEffect;
                if (se != null)
                {
                    _humanoid.GetSEMan().AddStatusEffect(se, true);
                    hizo = true;
                }
            }
            if (!hizo)
            {
                return false;
            }

            // The item leaves the bag only after its effect was applied.
            MochilaRules.Sacar(Mochila(), id);
            GuardarMochila();

            // se avisa de la cura a otro o del consumo propio
            if (objetivo != null && objetivo != _humanoid)
            {
                EventosNpc.Curo(_humanoid, objetivo);
            }
            else
            {
                EventosNpc.Consumio(_humanoid, id);
            }
            return true;
        }

        // ---- Mejoras de equipo --------------------------------------------

        internal bool PuedeMejorar()
        {
            var z = Zdo();
            // One upgrade attempt per in-game day, and only while the equipment is automatic.
            return z != null && EquipoAutomatico && z.GetString(ZdoDado, "") == "" && z.GetInt(ZdoMejoraDia, -1) != Dia();
        }

        internal void MarcarIntentoMejora() => Zdo()?.Set(ZdoMejoraDia, Dia());

        internal void PagarMejora(int oro, string prefab)
        {
            var z = Zdo();
            if (z == null)
            {
                return;
            }
            // Gold is taken before the upgrade is stored and put on, and SumarOro floors the
            // balance at 0.
            SumarOro(-oro);
            var mejoras = new List<string>();
            foreach (var guardada in z.GetString(ZdoMejoras, "").Split(Coma, StringSplitOptions.RemoveEmptyEntries))
            {
                // Drops a stored upgrade for the same slot, so each slot keeps only the newest.
                if (!MismoHueco(guardada, prefab))
                {
                    mejoras.Add(guardada);
                }
            }
            mejoras.Add(prefab);
            z.Set(ZdoMejoras, string.Join(",", mejoras.ToArray()));
            // y se la pone ya
            Dar(prefab);
        }

        private static ItemDrop.ItemData.SharedData Datos(string prefab)
        {
            var pieza = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop  = pieza != null ? pieza.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        // Mismo hueco: mismo tipo de pieza y misma habilidad.
        private static bool MismoHueco(string a, string b)
        {
            var da = Datos(a);
            var db = Datos(b);
            return da != null && db != null && da.m_itemType == db.m_itemType && da.m_skillType == db.m_skillType;
        }

        /// <summary>Si vale más que lo que lleva en ese hueco, o si ahí no lleva nada.</summary>
        private bool VaMejor(string prefab)
        {
            var shared = Datos(prefab);
            if (shared == null)
            {
                return false;
            }
            // Compares against the first equipped piece of the same type and skill. An empty slot
            // counts as better.
            foreach (var equipado in _humanoid.GetInventory().GetEquippedItems())
            {
                if (equipado.m_shared.m_itemType == shared.m_itemType &&
                    equipado.m_shared.m_skillType == shared.m_skillType)
                {
                    return Economia.ValorObjeto.ValorPrefab(prefab)
                         > Economia.ValorObjeto.Valor(equipado);
                }
            }
            return true;
        }

        /// <summary>
        /// Day index from server seconds at 1800 s per day. Example: 5400 s is day 3. Without ZNet
        /// every call gives day 0.
        /// </summary>
        private static int Dia() => ZNet.instance != null
            ? (int)(ZNet.instance.GetTimeSeconds() / 1800d) : 0;

        // ---- Abastecerse --------------------------------------------------

        /// <summary>En una tienda cercana compra pociones de su etapa hasta tener
        /// tres; si no las hay, las menores.</summary>
        private void Reponer()
        {
            // Tops up to three. Example: one potion on hand means two are bought.
            var falta = 3 - Pociones;
            if (falta <= 0 || Oro <= 0)
            {
                return;
            }
            var tienda = Economia.Tiendas.Cercana(transform.position, 10f);
            if (tienda == null)
            {
                return;
            }
            var pocion = MochilaRules.PocionDeEtapa(Companeros.TierMundo());
            // The return value is the gold spent. The amount actually bought comes from
            // UltimaCompraNpc and may be less than falta.
            var gano   = tienda.ComprarParaNpc(pocion, falta, Oro);
            // Sin lo suyo en el mostrador, la poción menor.
            if (gano <= 0)
            {
                gano = tienda.ComprarParaNpc("MeadHealthMinor", falta, Oro);
                pocion = "MeadHealthMinor";
            }
            if (gano <= 0)
            {
                return;
            }
            SumarOro(-gano);
            MochilaRules.Meter(Mochila(), pocion, tienda.UltimaCompraNpc);
            GuardarMochila();
        }

        // ---- Sueldo -------------------------------------------------------

        /// <summary>Cada semana cobra del jugador al que sigue lo que se le debe.
        /// Si el jugador no lleva las monedas, se queda esperando y el jugador lo oye.</summary>
        private void RevisarSueldoLocal()
        {
            if (!Mercenario || _comp == null || Time.time < _siguienteSueldo)
            {
                return;
            }
            // The wage is looked at every 5 s, not every frame.
            _siguienteSueldo = Time.time + 5f;

            var p = Player.m_localPlayer;
            ZDO z  = Zdo();
            // Only the client whose local player is the followed leader charges the wage. This way
            // each week is taken once, from the leader's own inventory.
            if (p == null || z == null || !_comp.Siguiendo || _comp.LiderId != p.GetPlayerID())
            {
                return;
            }

            double ahora = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            var    alta  = z.GetLong(ZdoPago, 0);
            if (alta == 0)
            {
                // Zero means "never stamped". The first check only starts the clock, so nothing is
                // charged at hiring time.
                Escribir(ZdoPago, (long)ahora);
                Escribir(ZdoAlta, (long)ahora);
                return;
            }
            // Los que se contrataron antes de guardar el día de la contratación
            // se cuentan desde el último pago.
            if (z.GetLong(ZdoAlta, 0) == 0)
            {
                Escribir(ZdoAlta, alta);
            }

            // semanas que se le deben desde el último pago
            var dias = MochilaRules.DiasDebidos(alta, ahora, 12600f);
            if (dias <= 0)
            {
                return;
            }
            // Example: if SueldoSemana returns 70 and two weeks are owed, 140 is charged in one
            // go.
            var paga = MochilaRules.SueldoSemana(SueldoDia()) * dias;
            if (Economia.Monedas.Retirar(p.GetInventory(), paga))
            {
                if (!_nview.IsOwner())
                {
                    _nview.ClaimOwnership();
                }
                SumarOro(paga);
                // Moves the last-pay stamp forward by exactly the weeks just paid (1800 × 7 =
                // 12600 s each, the same length passed to DiasDebidos above), so time past the
                // last whole week still counts toward the next one. Example: stamp 1000, two weeks
                // paid, new stamp 26200.
                z.Set(ZdoPago, alta + (long)(dias * 1800f * 7f));
                p.Message(MessageHud.MessageType.TopLeft,
                    Tr.Get("core_npc_wage_paid", _humanoid.GetHoverName(), paga));
            }
            else
            {
                // sin pagar no se acumulan las semanas: se queda esperando y el jugador lo oye
                Escribir(ZdoPago, (long)ahora);
                _comp.Esperar(p);
                p.Message(MessageHud.MessageType.Center,
                    Tr.Get("core_npc_wage_unpaid",
                        _humanoid.GetHoverName(), MochilaRules.SueldoSemana(SueldoDia())));
            }
        }

        private void Escribir(string clave, long v)
        {
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
            Zdo()?.Set(clave, v);
        }

        // ---- Botín de la partida ------------------------------------------

        /// <summary>Recibe su parte del botín: va a su bolsa, no a la del jugador.</summary>
        public void RecibirBotin(int oro)
        {
            if (oro <= 0 || _nview == null || !_nview.IsValid())
            {
                return;
            }
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
            SumarOro(oro);
        }

        /// <summary>Reparte lo que se ha llevado el jugador entre quienes llevan
        /// mochila entre los suyos. Devuelve lo que acaba guardado.</summary>
        public static int RepartirBotin(Player p, int oro)
        {
            System.Collections.Generic.List<MochilaNpc> softares = ConMochila(p);
            int parte = MochilaRules.ParteBotin(oro, softares.Count);
            for (var i = 0; i < softares.Count; i++)
            {
                softares[i].RecibirBotin(parte);
            }
            // Returns parte × count, so any remainder ParteBotin doesn't hand out is not counted
            // as stored.
            return parte * softares.Count;
        }

        /// <summary>Lo que se llevaría cada uno. El aviso de antes y el reparto
        /// de verdad tienen que decir lo mismo.</summary>
        public static int ParteBotin(Player p, int oro)
        {
            var n = ConMochila(p).Count;
            // Same computation as RepartirBotin, so the preview and the payout agree.
            return MochilaRules.ParteBotin(oro, n) * n;
        }

        private static System.Collections.Generic.List<MochilaNpc> ConMochila(Player p)
        {
            var siguiendo = new System.Collections.Generic.List<Character>();
            Companeros.Siguiendo(p, siguiendo);
            var softares  = new System.Collections.Generic.List<MochilaNpc>();
            for (var i = 0; i < siguiendo.Count; i++)
            {
                var m = siguiendo[i].GetComponent<MochilaNpc>();
                if (m != null)
                {
                    softares.Add(m);
                }
            }
            return softares;
        }

        // ---- Caer ---------------------------------------------------------

        /// <summary>Al caer suelta las monedas y lo que llevaba en la mochila.</summary>
        private void AlMorir()
        {
            // Only the owner drops the loot, so it doesn't appear once per connected peer.
            if (!Propio || ObjectDB.instance == null)
            {
                return;
            }
            var pos    = transform.position + Vector3.up;
            var oro    = Oro;
            var moneda = ObjectDB.instance.GetItemPrefab("Coins");
            if (oro > 0 && moneda != null)
            {
                Soltar(moneda, oro, pos);
            }
            foreach (var guardado in Mochila())
            {
                var prefab = ObjectDB.instance.GetItemPrefab(guardado.Key);
                if (prefab != null)
                {
                    Soltar(prefab, guardado.Value, pos);
                }
            }
        }

        /// <summary>Reparte la cantidad en los stacks máximos que caben en uno.</summary>
        private static void Soltar(GameObject prefab, int cantidad, Vector3 pos)
        {
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return;
            }
            // At least 1 per stack. Example: 250 coins with max 100 fall as 100, 100 and 50.
            var stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (cantidad > 0)
            {
                var tanto = Mathf.Min(stack, cantidad);
                cantidad -= tanto;
                // Scattered within half a metre so the stacks don't overlap exactly.
                var caido = Instantiate(prefab, pos + UnityEngine.Random.insideUnitSphere * 0.5f,
                    Quaternion.identity).GetComponent<ItemDrop>();
                if (caido != null)
                {
                    caido.SetStack(tanto);
                }
            }
        }
    }
}
