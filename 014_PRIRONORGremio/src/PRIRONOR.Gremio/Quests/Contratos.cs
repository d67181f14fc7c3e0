using System.Collections.Generic;
using PRIRONOR.Comercio.Mercado;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Gremio.Correo;
using PRIRONOR.Gremio.Guardias;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// Contratos activos — servicio.
    /// Antes era uno solo y cerrabas → cobras aquí. Ahora hay hasta tres, con
    /// pruebas o sin ellas, y cada uno se cobra a su modo: sin pruebas lo pide un
    /// carteado, con pruebas el aventurero apunta a mano lo que caza y lo deja en
    /// cualquier tierra, porque ni él sabe adónde va a mirar.
    /// </summary>
    internal static class Contratos
    {
        private static readonly List<AventureroGremio> Acompanantes = new List<AventureroGremio>(4);

        /// <summary>Día del juego — no el de máquina: cada jugador viviría el suyo.</summary>
        public static long Hoy =>
            ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() / 1800d) : 0;

        public static List<ContratosRules.Activo> Activos(Player p) => ContratosActivos.Leer(p);

        public static ContratosRules.Activo Activo(Player p, string id) => ContratosActivos.Buscar(Activos(p), id);

        public static int Maximo(Player p) => ContratosRules.Maximo((int)GuildQuestManager.GetPlayerRank(p));

        /// <summary>Por contrato, no por receta: hay de sobra y de los que traen pruebas.</summary>
        public static bool PidePruebas(Player p, GuildQuestDef q)
        {
            var a = Activo(p, q.QuestId);
            if (a != null) return a.ConPruebas;
            return q.Prueba != null && ContratosRules.PidePruebas(q.QuestId, Hoy, q.ProbPruebas);
        }

        public static bool Aceptar(Player p, GuildQuestDef q)
        {
            if (p == null || q == null) return false;
            if (q.RequiredRank > GuildQuestManager.GetPlayerRank(p))
            {
                p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_rank_too_low"));
                return false;
            }
            var lista = Activos(p);
            if (ContratosActivos.Buscar(lista, q.QuestId) != null) return false; // ya lo tienes
            if (lista.Count >= Maximo(p))
            {
                p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_contratos_max", Maximo(p)));
                return false;
            }
            lista.Add(new ContratosRules.Activo { Id = q.QuestId, ConPruebas = PidePruebas(p, q) });
            ContratosActivos.Guardar(p, lista);
            var msg = string.Format(Tr.Get("gremio_quest_accepted"), Tr.Get(q.TitleKey));
            p.Message(MessageHud.MessageType.Center, msg);
            Chat.instance?.AddString("[Gremio] " + msg);
            return true;
        }

        /// <summary>
        /// Da uno por hecho — y paga, porque el Gremio no mantiene a quien abandona.
        /// Sin penalizar, el techo de tres compromisos se volvería perderlos uno tras otro.
        /// </summary>
        public static bool Abandonar(Player p, string id)
        {
            var lista = Activos(p);
            var a = ContratosActivos.Buscar(lista, id);
            var q = GuildQuestManager.GetQuestById(id);
            if (a == null || q == null) return false;
            lista.Remove(a);
            ContratosActivos.Guardar(p, lista);

            var multa = ContratosRules.Multa(ContratosRules.Puntos(q.RewardPoints, a.ConPruebas), GuildQuestManager.GetPlayerPoints(p));
            if (multa > 0) GuildQuestManager.SumarRegistro(p, -multa, 0);

            var msg = Tr.Get("gremio_abandono_multa", Tr.Get(q.TitleKey), multa);
            p.Message(MessageHud.MessageType.Center, msg);
            Chat.instance?.AddString("[Gremio] " + msg);
            return true;
        }

        /// <summary>Baja contra contrato. El gremio la anota solo; la presa no es de nadie, llegue quien llegue.</summary>
        public static void Baja(Player p, string presa, Vector3 sitio)
        {
            if (p == null) return;
            var lista = Activos(p);
            bool cambio = false;
            foreach (var a in lista.ToArray())
            {
                var q = GuildQuestManager.GetQuestById(a.Id);
                if (q == null || !q.MatchesMonster(presa)) continue;

                // La prueba se anota TAMBIÉN sobre una presa ya cumplida: puede llegar
                // después de la baja y el contrato no caduca, igual que la baja.
                if (a.ConPruebas) PruebasContrato.Baja(a.Id, sitio);

                if (a.Bajas >= q.TargetCount) continue;
                a.Bajas++;
                cambio = true;

                if (a.Bajas < q.TargetCount) { p.Message(MessageHud.MessageType.TopLeft, Tr.Get(q.TitleKey) + ": " + a.Bajas + "/" + q.TargetCount); continue; }

                if (!a.ConPruebas)
                {
                    // Sin pruebas no hay nada que pruebe el resto, y puedes estar cobrando: al buzón.
                    ContratosActivos.Guardar(p, lista);
                    if (Cerrar(p, lista, a, q, true)) continue;
                    p.Message(MessageHud.MessageType.Center, string.Format(Tr.Get("gremio_quest_buzon_lleno"), Tr.Get(q.TitleKey)));
                    continue;
                }
                p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_pruebas_falta", Tr.Get(q.TitleKey), Faltan(a, q), NombrePrueba(q)));
            }
            if (cambio) ContratosActivos.Guardar(p, lista);
        }

        /// <summary>El jugador echa al baúl lo que pide un contrato con pruebas, estés donde estés.</summary>
        public static void PruebaRecogida(Player p, string prefab, int cantidad, Vector3 sitio)
        {
            if (p == null) return;
            var lista = Activos(p);
            bool cambio = false;
            foreach (var a in lista)
            {
                var q = GuildQuestManager.GetQuestById(a.Id);
                if (q == null || !a.ConPruebas || q.Prueba != prefab) continue;
                // Solo si viene de la pieza: una lasca cualquiera en el baúl no prueba nada.
                if (!PruebasContrato.Cerca(a.Id, sitio)) continue;
                if (ContratosRules.SumarPruebas(a, cantidad, q.PruebasPedidas) <= 0) continue;
                cambio = true;
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("gremio_pruebas_recogida", Tr.Get(q.TitleKey), a.Recogidas, q.PruebasPedidas));
            }
            if (cambio) ContratosActivos.Guardar(p, lista);
        }

        /// <summary>Lo que llevas de ese pedido encima. La mochila mandada al gremiero no cuenta.</summary>
        public static int EnInventario(Player p, GuildQuestDef q)
        {
            if (p == null || q.Prueba == null) return 0;
            int n = 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == q.Prueba) n += it.m_stack;
            return n;
        }

        public static bool PuedeEntregar(Player p, ContratosRules.Activo a, GuildQuestDef q) =>
            a != null && a.ConPruebas && ContratosRules.BajasHechas(a, q.TargetCount)
            && ContratosRules.PruebasListas(a, q.PruebasPedidas)
            && EnInventario(p, q) >= q.PruebasPedidas;

        /// <summary>Entrega en persona o por correo (contenedor pedido a distancia).</summary>
        public static bool Entregar(Player p, string id, bool porCarta)
        {
            var lista = Activos(p);
            var a = ContratosActivos.Buscar(lista, id);
            var q = GuildQuestManager.GetQuestById(id);
            if (q == null || !PuedeEntregar(p, a, q))
            {
                if (p != null) p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_pruebas_sin"));
                return false;
            }

            // Primero el buzón: si lo está no se saca nada del baúl, que volvería a faltar.
            if (porCarta && !Cerrar(p, lista, a, q, true))
            {
                p.Message(MessageHud.MessageType.Center, string.Format(Tr.Get("gremio_quest_buzon_lleno"), Tr.Get(q.TitleKey)));
                return false;
            }

            p.GetInventory().RemoveItem(Nombre(q), q.PruebasPedidas);
            MercadoMundo.Flujo(q.Prueba, q.PruebasPedidas);
            return porCarta || Cerrar(p, lista, a, q, false);
        }

        /// <summary>Premio a mano — el contrato sin pruebas ya acabó por sí solo. Nada que gastar aquí.</summary>
        public static bool Cobrar(Player p, string id)
        {
            var lista = Activos(p);
            var a = ContratosActivos.Buscar(lista, id);
            var q = GuildQuestManager.GetQuestById(id);
            if (a == null || q == null || a.ConPruebas || !ContratosRules.BajasHechas(a, q.TargetCount)) return false;
            return Cerrar(p, lista, a, q, false);
        }

        private static bool Cerrar(Player p, List<ContratosRules.Activo> lista, ContratosRules.Activo a, GuildQuestDef q, bool porCarta)
        {
            var oro = ContratosRules.Oro(q.RewardGold, a.ConPruebas);
            var puntos = ContratosRules.Puntos(q.RewardPoints, a.ConPruebas);

            // El mediador no cuela oro al retirarse: da su parte fija y la cuenta del cofre.
            // Por carta B también de mercader se lleva el pellizco del papel.
            var aJugador = oro - MochilaNpc.ParteBotin(p, oro);
            if (porCarta && !Buzon.Enviar(p, CorreoRules.Tipo.ContratoCumplido, aJugador, q.QuestId, puntos.ToString()))
                return false;

            MochilaNpc.RepartirBotin(p, oro);

            // Efectivo: si hay buzón puede llegarte en monedas de mercader.
            var coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (!porCarta && aJugador > 0 && coins != null) p.GetInventory().AddItem(coins, aJugador);

            // Por presencia, no por contrato: el que estorbaba quería su parte
            // saliera lo que saliera, y pasar a petición no le paga nada.
            EvolucionAventurero.Testigos(p, p.transform.position, Acompanantes);
            foreach (var a2 in Acompanantes)
                EvolucionAventurero.Dar(a2, EvolucionRules.PorMision((int)q.RequiredRank, a2.Rango));

            lista.Remove(a);
            ContratosActivos.Guardar(p, lista);

            GuildQuestManager.SumarRegistro(p, puntos, q.TargetCount);
            var msg = porCarta
                ? string.Format(Tr.Get("gremio_quest_por_correo"), Tr.Get(q.TitleKey), aJugador, puntos)
                : string.Format(Tr.Get("gremio_reward_claimed"), aJugador, puntos);
            p.Message(MessageHud.MessageType.Center, msg);
            Chat.instance?.AddString("[Gremio] <color=#00FF88>" + msg + "</color>");
            return true;
        }

        public static int Faltan(ContratosRules.Activo a, GuildQuestDef q) => Mathf.Max(0, q.PruebasPedidas - (a != null ? a.Recogidas : 0));

        public static string NombrePrueba(GuildQuestDef q) => Tr.Localize(Nombre(q));

        /// <summary>Siempre llega como clave (<c>$item_…</c>): localizado aquí era texto de arriba.</summary>
        private static string Nombre(GuildQuestDef q)
        {
            var go = ObjectDB.instance != null && q.Prueba != null ? ObjectDB.instance.GetItemPrefab(q.Prueba) : null;
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared.m_name : (q.Prueba ?? "");
        }
    }

    internal static class ContratosActivos
    {
        public const string Clave = "mt_guild_contracts";
        private static Player _de;
        private static string _datos;
        private static List<ContratosRules.Activo> _lista;

        public static List<ContratosRules.Activo> Leer(Player p)
        {
            if (p == null) return new List<ContratosRules.Activo>();
            Migrar(p);
            p.m_customData.TryGetValue(Clave, out string datos);
            if (_lista != null && _de == p && ReferenceEquals(datos, _datos)) return _lista;
            var lista = ContratosRules.Leer(datos);
            // Lo que ya no existe no estorba ni ocupa hueco.
            lista.RemoveAll(a => GuildQuestManager.GetQuestById(a.Id) == null);
            _de = p; _datos = datos; _lista = lista;
            return lista;
        }

        public static void Guardar(Player p, List<ContratosRules.Activo> lista)
        {
            if (p == null) return;
            if (lista.Count == 0) { p.m_customData.Remove(Clave); return; }
            p.m_customData[Clave] = ContratosRules.Escribir(lista);
        }

        public static ContratosRules.Activo Buscar(List<ContratosRules.Activo> lista, string id)
        {
            for (int i = 0; i < lista.Count; i++) if (lista[i].Id == id) return lista[i];
            return null;
        }

        /// <summary>El contrato único de antes pasa a ser el primero de la lista.</summary>
        private static void Migrar(Player p)
        {
            if (!p.m_customData.TryGetValue("mt_guild_active_quest", out string id) || string.IsNullOrEmpty(id)) return;
            p.m_customData.TryGetValue("mt_guild_active_kills", out string kills);
            int.TryParse(kills, out int bajas);
            p.m_customData.TryGetValue(Clave, out string datos);
            var lista = ContratosRules.Leer(datos);
            if (ContratosActivos.Buscar(lista, id) == null)
                lista.Insert(0, new ContratosRules.Activo { Id = id, Bajas = bajas });
            p.m_customData[Clave] = ContratosRules.Escribir(lista);
            p.m_customData.Remove("mt_guild_active_quest");
            p.m_customData.Remove("mt_guild_active_kills");
        }
    }
}
