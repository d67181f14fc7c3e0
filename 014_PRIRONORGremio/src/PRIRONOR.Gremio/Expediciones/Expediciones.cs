/*
 * Runs the expedition lifecycle for one player and keeps the running expedition as a serialized
 * string in the player's custom data, under a per-world key. Encargar checks that no expedition is
 * running, that location data is ready and that an unknown place exists; only then does it charge
 * and store the decided outcome, arrival time and target. Once arrival time has passed, Revisar
 * sends the result mail, clears the entry and posts news. On success or partial success it also
 * marks the place known and reveals it on the minimap.
 */
using System;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Registro;
using PRIRONOR.Gremio.Correo;
using UnityEngine;

namespace PRIRONOR.Gremio.Expediciones
{
  // Estado de la expedición junto al personaje: un cliente que se desconecta no pierde el pago.
  internal static class Expediciones
  {
    /// <summary>
    /// Key prefix; the world UID is appended so each world keeps its own expedition.
    /// </summary>
    private const string Clave = "mt_expedicion.";
    /// <summary>
    /// Radius, in world units, of the random offset applied to a partial result's pin.
    /// </summary>
    private const float DesvioParcial = 220f;
    private static string Mundo
    {
      get { return (ZNet.instance != null) ? ZNet.instance.GetWorldUID().ToString() : "0"; }
    }
    /// <summary>
    /// Network time in seconds, or 0 without ZNet.
    /// </summary>
    private static double Ahora { get { return (ZNet.instance != null) ? ZNet.instance.GetTimeSeconds() : 0.0; } }

    /// <summary>
    /// Returns null when there is no player, no stored entry, or an entry that Leer rejects.
    /// </summary>
    public static ExpedicionesRules.EnCurso Actual(Player p)
    {
      if (p == null) return null;
      p.m_customData.TryGetValue(Clave + Mundo, out string s);
      return ExpedicionesRules.Leer(s);
    }

    public static string Nombre(string destino) { return Tr.Get("gremio_exp_" + destino); }

    public static bool Encargar(Player p, ExpedicionesRules.Destino d, ExpedicionesRules.Compania c, out string mensaje)
    {
      if (Actual(p) != null) { mensaje = Tr.Get("gremio_exp_ya"); return false; }
      // The first call only sends the query, so the player gets the consulting message and must
      // try again once the reply has arrived.
      DestinosExploracion.Consultar();
      if (!DestinosExploracion.Listo) { mensaje = Tr.Get("gremio_exp_consultando"); return false; }
      // El destino se fija al contratar: si ya está conocido se rechaza antes de cobrar.
      if (!DestinosExploracion.Elegir(d, p.transform.position, out Vector3 destino))
      { mensaje = Tr.Get("gremio_exp_conocidos"); return false; }
      int coste = ExpedicionesRules.Coste(d, c);
      // Withdrawal only runs if the balance check passes.
      if (!Monedas.Tiene(p.GetInventory(), coste) || !Monedas.Retirar(p.GetInventory(), coste))
      { mensaje = Tr.Get("gremio_adv_no_gold", coste); return false; }
      // The seed mixes the player ID, the time scaled by 7 and the destination's hash; the outcome
      // is decided here and stored, not rolled on return.
      int semilla = (int)p.GetPlayerID() ^ (int)(Ahora * 7.0) ^ d.Id.GetHashCode();
      // Arrival is the duration in days times 1800 seconds; danger 3 with Elite gives (1 + 1) *
      // 0.75 = 1.5 days, so arrival is 2700 seconds from now.
      ExpedicionesRules.EnCurso vuelo = new ExpedicionesRules.EnCurso
      {
        Destino = d.Id, Compania = c, Coste = coste,
        Resultado = ExpedicionesRules.Decidir(d, c, semilla),
        Llega = Ahora + ExpedicionesRules.Dias(d, c) * 1800f,
        TieneLugar = true, X = destino.x, Z = destino.z
      };
      p.m_customData[Clave + Mundo] = ExpedicionesRules.Escribir(vuelo);
      mensaje = Tr.Get("gremio_exp_enviada", Nombre(d.Id));
      return true;
    }

    public static void Revisar(Player p)
    {
      ExpedicionesRules.EnCurso vuelo = Actual(p);
      // Nothing happens before the arrival time.
      if (vuelo == null || Ahora < vuelo.Llega) return;
      ExpedicionesRules.Destino destino = ExpedicionesRules.Buscar(vuelo.Destino);
      Vector3 lugar = new Vector3(vuelo.X, 0f, vuelo.Z);
      bool sinDestino = false;
      if (vuelo.Resultado != ExpedicionesRules.Resultado.Fracaso)
      {
        DestinosExploracion.Consultar();
        // Sin ubicaciones o sin mapa no se cierra la expedición: se reintentará al abrir el mapa.
        if (!DestinosExploracion.Listo || Minimap.instance == null) return;
        // Solo se rehace el sitio si se ha conocido durante el viaje; al conocerse antes de contratar
        // la expedición se rechazó y no puede llegar hasta aquí.
        if (!vuelo.TieneLugar || DestinosExploracion.Conocido(lugar))
          sinDestino = !DestinosExploracion.Elegir(destino, p.transform.position, out lugar);
      }
      // Only failures refund, by the company's share; a missing destination overrides this with a
      // full refund and its own mail type.
      int devolucion = (vuelo.Resultado == ExpedicionesRules.Resultado.Fracaso)
        ? ExpedicionesRules.Devolucion(vuelo.Coste, vuelo.Compania) : 0;
      CorreoRules.Tipo tipo = (vuelo.Resultado == ExpedicionesRules.Resultado.Exito) ? CorreoRules.Tipo.ExpedicionExito :
        ((vuelo.Resultado == ExpedicionesRules.Resultado.Parcial) ? CorreoRules.Tipo.ExpedicionParcial : CorreoRules.Tipo.ExpedicionFracaso);
      if (sinDestino)
      {
        tipo = CorreoRules.Tipo.ExpedicionSinDestino;
        devolucion = vuelo.Coste;
      }
      // If the mail can't be sent, the entry stays, so the next check retries the whole close.
      if (!Buzon.Enviar(p, tipo, devolucion, vuelo.Destino, ((int)vuelo.Compania).ToString())) return;
      p.m_customData.Remove(Clave + Mundo);
      // A close without a destination gets no news and no pin.
      if (sinDestino) return;
      Noticias.Pedir(vuelo.Resultado == ExpedicionesRules.Resultado.Fracaso ? "exp_mal" : "exp_ok",
        p.GetPlayerName(), vuelo.Destino);
      if (vuelo.Resultado == ExpedicionesRules.Resultado.Fracaso || destino == null) return;

      // The exact spot is recorded as known, even for a partial result whose pin is offset.
      DestinosExploracion.Recordar(lugar);
      bool parcial = (vuelo.Resultado == ExpedicionesRules.Resultado.Parcial);
      string nombre = Nombre(destino.Id) + (parcial ? " (?)" : "");
      if (parcial)
      {
        // A partial result shifts the pin by up to 220 units in a random direction and marks the
        // name with "(?)".
        Vector2 desvio = UnityEngine.Random.insideUnitCircle * DesvioParcial;
        lugar = lugar + new Vector3(desvio.x, 0f, desvio.y);
      }
      Minimap.instance.DiscoverLocation(lugar, Minimap.PinType.Boss, nombre, false);
    }
  }
}
