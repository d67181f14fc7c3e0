using System;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core; using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Registro;
using PRIRONOR.Gremio.Guardias;
using PRIRONOR.Gremio.Quests;

namespace PRIRONOR.Gremio.Correo
{
    /// <summary>
    /// El jugador pide al gremio desde el buzón hasta tres aventureros y los paga en el acto; llegan al buzón
    /// al día siguiente y se unen a su compañía si hay sitio.
    /// </summary>
    /// <remarks>
    /// El día entero tiene un cupo, no cada pedido: lo ya pedido hoy cuenta contra él (<see cref="CupoHoy"/>).
    /// </remarks>
    public static class PedidoAventurero
    {
        /// <summary>
        /// Partida → <see cref="PedidoRules.Pedido"/> en curso. Una clave por mundo y por personaje
        /// (Player.m_customData se guarda con él).
        /// </summary>
        private const string Clave = "mt_pedido_av.";

        private const float Distancia = 20f;

        /// <summary>Un registro por día y partida de cuántos aventureros le han pedido al buzón.</summary>
        private const string ClaveCupo = "mt_bolsa_correo.";

        /// <summary>Partida de <see cref="Clave"/> y <see cref="ClaveCupo"/>: una clave por mundo.</summary>
        private static string Mundo => ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "0";

        private static double Ahora => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

        /// <summary>El pedido en curso —para el correo— o null.</summary>
        public static PedidoRules.Pedido Actual(Player p)
        {
            if (p == null) return null;
            p.m_customData.TryGetValue(Clave + Mundo, out string raw);
            return PedidoRules.Leer(raw);
        }

        /// <summary>
        /// Lo que paga el jugador a la compañía por un aventurero de ese rango: el doble del sueldo de un aventurero
        /// en el tier del mundo por el precio del rango.
        /// </summary>
        public static int Contrato(int rango)
        {
            int tier = Companeros.TierMundo();
            var ofOro = Oficio.Aventurero;
            return 2 * Mathf.Max(1, Mathf.RoundToInt(MochilaRules.Sueldo(ofOro, tier) * FuerzaRules.PrecioDeRango(rango)));
        }

        /// <summary>El día de hoy, el mismo que usan los contratos.</summary>
        private static long Hoy => Contratos.Hoy;

        /// <summary>Aventureros que le quedan hoy al jugador para pedirle al buzón.</summary>
        public static int CupoHoy(Player p) => BolsaRules.Quedan(BolsaRules.CupoCorreo(Mundo.GetHashCode(), Hoy), UsadosHoy(p));

        private static int UsadosHoy(Player p)
        {
            if (p == null || !p.m_customData.TryGetValue(ClaveCupo + Mundo, out string raw)) return 0;
            var partes = raw.Split(':');   // "día:usados"; mientras el día sea otro no cuenta
            return partes.Length == 2 && long.TryParse(partes[0], out long dia) && dia == Hoy && int.TryParse(partes[1], out int n) ? n : 0;
        }

        /// <summary>Apunta <paramref name="n"/> aventureros más contra el cupo de hoy.</summary>
        private static void Usar(Player p, int n) => p.m_customData[ClaveCupo + Mundo] = Hoy + ":" + (UsadosHoy(p) + n);

        /// <summary>Lo que cuesta atender la pedida: el contrato de cada hueco con su oficio, si lleva.</summary>
        public static int Coste(List<int> rangos, List<int> roles = null)
        {
            var costes = new List<int>(rangos.Count);
            for (int i = 0; i < rangos.Count; i++)
                costes.Add(PedidoRules.ConRol(Contrato(rangos[i]), roles != null && i < roles.Count ? roles[i] : -1));
            return PedidoRules.TotalSolicitud(costes);
        }

        /// <summary>Concreta la solicitud en un <see cref="PedidoRules.Pedido"/> y cobra en ese momento.
        /// Devuelve false —sin cobrar y con el porqué en <paramref name="mensaje"/>— si ya hay un pedido en curso, algún rango no le toca al jugador,
        /// el jugador ya ha pedido todo su cupo de hoy o no hay oro.</summary>
        public static bool Pedir(Player p, List<int> rangos, List<int> roles, Vector3 buzon, out string mensaje)
        {
            int rankJugador = (int)GuildQuestManager.GetPlayerRank(p);
            if (Actual(p) != null) { mensaje = Tr.Get("gremio_pedido_ya"); return false; }

            // Hasta 3 del mismo rango o mezclados, y ninguno pasa del rango del jugador.
            bool validas = rangos != null && rangos.Count >= 1 && rangos.Count <= 3;
            if (validas) foreach (var rango in rangos) validas &= PedidoRules.PuedePedir(rango, rankJugador);
            if (!validas)
            {
                mensaje = Tr.Get("gremio_pedido_rango", FuerzaRules.RangosAventurero[PedidoRules.RangoMaximo(rankJugador)]);
                return false;
            }

            int quedan = CupoHoy(p);
            if (rangos.Count > quedan) { mensaje = Tr.Get("gremio_bolsa_cupo", quedan); return false; }
            if (roles != null && roles.Count != rangos.Count) roles = null;
            int coste = Coste(rangos, roles);
            if (!Monedas.Tiene(p.GetInventory(), coste) || !Monedas.Retirar(p.GetInventory(), coste))
            { mensaje = Tr.Get("gremio_adv_no_gold", coste); return false; }

            var pedido = new PedidoRules.Pedido
            {
                Rango = rangos[0],
                Cantidad = rangos.Count,
                Rangos = new List<int>(rangos),
                Roles = roles != null ? new List<int>(roles) : null,
                Llega = PedidoRules.SiguienteDia(Ahora, EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L, EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f),
                X = buzon.x, Y = buzon.y, Z = buzon.z,
            };
            p.m_customData[Clave + Mundo] = PedidoRules.Escribir(pedido);
            Usar(p, rangos.Count);

            mensaje = Tr.Get("gremio_compania_enviada", rangos.Count, Lista(rangos));
            Noticias.Pedir("recluta", p.GetPlayerName(), Codigo(rangos, roles));
            return true;
        }

        /// <summary>El código de la compañía: por cada hueco, el número de su oficio —o «-» sin oficio escogido— seguido de su rango, separados
        /// por espacios.</summary>
        public static string Codigo(List<int> rangos, List<int> roles)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < rangos.Count; i++)
            {
                int rol = roles != null && i < roles.Count ? roles[i] : -1;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(rol >= 0 ? rol.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-").Append(FuerzaRules.RangosAventurero[rangos[i]]);
            }
            return sb.ToString();
        }
        public static string Lista(List<int> rangos)
        {
            var nombres = new string[rangos.Count];
            for (int i = 0; i < rangos.Count; i++) nombres[i] = FuerzaRules.RangosAventurero[rangos[i]];
            return string.Join(", ", nombres);
        }

        /// <summary>
        /// Casa el pedido con el reloj del mundo. Lo llama el temporizador del correo (<see cref="EntregaPedidos"/>);
        /// se ejecuta aunque nadie tenga abierto el buzón.
        /// </summary>
        public static void Revisar(Player p)
        {
            var pedido = Actual(p);
            if (!PedidoRules.Toca(pedido, Ahora)) return;

            // El aventurero aparece junto al buzón, pero sólo si el jugador está cerca: si no, se entrega
            // cuando vuelva.
            var buzon = new Vector3(pedido.X, pedido.Y, pedido.Z);
            if ((p.transform.position - buzon).sqrMagnitude > 80f * 80f) return;

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MT_Aventurero") : null;
            if (prefab == null) return;   // el prefab todavía no llegó a la escena; lo casa el próximo repaso

            // Se quita del pedido antes de instanciar; si el Instantiate falla, se repone.
            var rango = pedido.Rango;
            var rol = pedido.RolSiguiente;
            var guardado = PedidoRules.Escribir(pedido);   // por si el Instantiate falla y hay que re-guardarlo
            pedido.Entregado();
            if (pedido.Cantidad == 0) p.m_customData.Remove(Clave + Mundo);
            else p.m_customData[Clave + Mundo] = PedidoRules.Escribir(pedido);

            bool encontrado = BuscarSitioLlegada(buzon, out var sitio, out var dirHaciaBuzon);

            GameObject aventurero;
            try { aventurero = UnityEngine.Object.Instantiate(prefab, sitio, Quaternion.LookRotation(dirHaciaBuzon)); }
            catch (Exception e)
            {
                // El pedido ya está pagado: no se puede perder por un error de instanciación. Se reactiva y el próximo repaso lo reintenta.
                p.m_customData[Clave + Mundo] = guardado;
                Debug.LogWarning("[PRIRONOR.Gremio] Entrega pendiente: " + e.Message);
                return;
            }
            var view = aventurero.GetComponent<ZNetView>();
            AventureroGremio.FijarRango(view, rango);
            AventureroGremio.FijarRol(view, rol);
            var npc = aventurero.GetComponent<FichaNpc>();
            var gremio = aventurero.GetComponent<AventureroGremio>();
            string nombre = npc != null && !string.IsNullOrEmpty(npc.Nombre) ? npc.Nombre
                : gremio != null && gremio.Character != null ? gremio.Character.GetHoverName() : "";

            if (gremio != null && gremio.Companero != null && !gremio.Companero.Seguir(p, out _))
            {
                // Sin sitio en la compañía: espera anclado en el buzón.
                gremio.Companero.Esperar(p);
                gremio.Companero.Anclar(buzon);
                p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_compania_espera", nombre, 4));
            }
            else p.Message(MessageHud.MessageType.TopLeft, Tr.Get("gremio_compania_llega"));

            if (!encontrado) LlegadaNpc.Aparecer(sitio);

            // Y queda la carta en el buzón.
            Buzon.Enviar(p, CorreoRules.Tipo.AventureroLlega, 0, nombre, FuerzaRules.RangosAventurero[rango]);
        }

        /// <summary>
        /// Busca un poco de terreno despejado donde caer, alrededor del buzón y a su altura, probando radios y
        /// ángulos con un rayo y una cápsula de comprobación. Si no encuentra nada, cae recto sobre el buzón.
        /// </summary>
        private static bool BuscarSitioLlegada(Vector3 buzon, out Vector3 sitio, out Vector3 dirHaciaBuzon)
        {
            int mRay = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            int mColl = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float inicio = UnityEngine.Random.Range(0f, 360f);
            foreach (float radio in new[] { 18f, 14f, 10f, 6f, 3.5f })
                for (int k = 0; k < 12; k++)
                {
                    float ang = inicio + k * 30f;
                    Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                    if (!Physics.Raycast(buzon + dir * radio + Vector3.up * 8f, Vector3.down, out var hit, 18f, mRay)) continue;
                    if (hit.normal.y < 0.65f || hit.point.y < water + 0.3f) continue;
                    if (Mathf.Abs(hit.point.y - buzon.y) > 3.2f) continue;
                    Vector3 p = hit.point + Vector3.up * 0.1f;
                    if (Physics.CheckCapsule(p + Vector3.up * 0.4f, p + Vector3.up * 1.8f, 0.35f, mColl)) continue;
                    sitio = p;
                    dirHaciaBuzon = (buzon - sitio).normalized;
                    if (dirHaciaBuzon.sqrMagnitude < 0.01f) dirHaciaBuzon = -dir;
                    return true;
                }
            // Sin suelo donde quepa el NPC: cae sobre el suelo del buzón.
            sitio = Physics.Raycast(buzon + Vector3.up * 3f, Vector3.down, out var fallback, 6f, mRay)
                ? fallback.point + Vector3.up * 0.1f : buzon + Vector3.up * 0.2f;
            dirHaciaBuzon = Vector3.forward;
            return false;
        }
    }
}
