/*
 * Keeps, per world, the positions of each expedition destination's location type and picks where
 * an expedition should go. A client calls Consultar, which sends the world name to the server, or
 * to itself when hosting. RecibirConsulta on the server gathers matching location instances and
 * replies, and RecibirRespuesta validates the whole package before it replaces Lugares and sets
 * the ready flag. Elegir then ranks those positions by horizontal distance and skips any the
 * player already knows: explored on the minimap, near a saved pin, or recorded through Recordar in
 * the player's custom data. Registrar must run once the RPC system exists, and the Harmony postfix
 * on ZNet.Awake calls it there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Gremio.Expediciones
{
  internal static class DestinosExploracion
  {
    /// <summary>
    /// Maps a destination Id to the positions the server reported; only a fully validated response
    /// fills it, and a world change clears it.
    /// </summary>
    private static readonly Dictionary<string, List<Vector3>> Lugares = new Dictionary<string, List<Vector3>>();
    /// <summary>
    /// Scratch lists that Elegir reuses, index-aligned with the chosen destination's position list
    /// so ElegirDesconocido can pair each distance with its known flag.
    /// </summary>
    private static readonly List<float> Distancias = new List<float>();
    private static readonly List<bool> Conocidos = new List<bool>();
    /// <summary>
    /// Server side: maps a sender ID to the Time.time of its last accepted query, for the 5-second
    /// throttle.
    /// </summary>
    private static readonly Dictionary<long, float> UltimaConsulta = new Dictionary<long, float>();
    /// <summary>
    /// Reads the minimap's private pin list by field name.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pines =
      AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    /// <summary>
    /// Delegate to the minimap's non-public IsExplored(Vector3) overload.
    /// </summary>
    private static readonly Func<Minimap, Vector3, bool> Explorado = AccessTools.MethodDelegate<Func<Minimap, Vector3, bool>>(
      AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) }));

    private const string Consulta = "MT_ExpUbicaciones";
    private const string Respuesta = "MT_ExpUbicacionesRespuesta";
    /// <summary>
    /// Caps the positions per destination, both when the server builds a reply and again when a
    /// client reads one.
    /// </summary>
    private const int Maximo = 8192;
    /// <summary>
    /// _mundo is the world Lugares was loaded for, _reintentar is the earliest Time.time for
    /// another query, and _listo is whether Lugares holds a complete reply.
    /// </summary>
    private static string _mundo;
    private static float _reintentar;
    private static bool _listo;
    // Un personaje vive en un mundo y acabará explorando varios: la memoria local se separa por mundo.
    private static long _mundoId = long.MinValue;
    private static string Mundo
    {
      get
      {
        // Without a ZNet instance the id is 0 and the name becomes "0".
        long id = (ZNet.instance != null) ? ZNet.instance.GetWorldUID() : 0L;
        if (id != _mundoId)
        {
          _mundoId = id;
          _mundoNombre = id.ToString();
          // Throttle entries belong to the previous world, so they are dropped with it.
          UltimaConsulta.Clear();
        }
        return _mundoNombre;
      }
    }
    /// <summary>
    /// Raw text last parsed into Informados; ActualizarInformes compares against it to skip
    /// reparsing when nothing changed.
    /// </summary>
    private static string _informes;
    // La tabla guarda el mundo como texto tanto en disco como en cliente y servidor: reconstruirlo
    // en cada lectura arroja basura de GC mientras el jugador mira el mapa.
    private static string _mundoNombre;
    // Conocidos solamente annade sitios ya fundidos con la niebla; esto es lo aprendido a mano.
    private static readonly HashSet<Vector2> Informados = new HashSet<Vector2>();
    /// <summary>
    /// Ready only while the loaded data matches the current world, so a world switch reads as not
    /// ready even before Consultar resets it.
    /// </summary>
    internal static bool Listo { get { return _mundo == Mundo && _listo; } }

    internal static void Consultar()
    {
      // A new world invalidates the cached positions and any pending retry delay.
      if (_mundo != Mundo)
      {
        _mundo = Mundo;
        _listo = false;
        _reintentar = 0f;
        Lugares.Clear();
      }
      // Once ready, nothing is sent; until then at most one request goes out every 10 seconds,
      // whether or not a reply arrived.
      if (_listo || Time.time < _reintentar || ZNet.instance == null || ZRoutedRpc.instance == null) return;
      _reintentar = Time.time + 10f;
      // A host asks itself by its own session ID, and a client asks the server peer; when there is
      // no peer the target is 0 and nothing is sent.
      long dueno = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() :
        ((ZNet.instance.GetServerPeer() != null) ? ZNet.instance.GetServerPeer().m_uid : 0L);
      if (dueno != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(dueno, Consulta, new object[] { _mundo });
    }

    /// <summary>
    /// Counts a place as known when it was recorded by hand, is explored on the minimap, or lies
    /// within 100 units of a saved pin (squared distance 10000). With no minimap it also returns
    /// true, so Elegir picks nothing rather than a place that may be known.
    /// </summary>
    internal static bool Conocido(Vector3 lugar)
    {
      ActualizarInformes();
      if (Informados.Contains(new Vector2(lugar.x, lugar.z))) return true;
      Minimap mapa = Minimap.instance;
      if (mapa == null) return true;
      if (Explorado(mapa, lugar)) return true;
      List<Minimap.PinData> pines = Pines(mapa);
      for (int i = 0; i < pines.Count; i++)
        if (pines[i].m_save && Distancia(pines[i].m_pos, lugar) <= 10000f) return true;
      return false;
    }

    /// <summary>
    /// Parses the per-world entry "x,z;x,z" into Informados and skips malformed or out-of-range
    /// pairs. An empty entry splits into one empty part, which fails the two-field check and leaves
    /// the set empty.
    /// </summary>
    private static void ActualizarInformes()
    {
      string datos = (Player.m_localPlayer != null &&
        Player.m_localPlayer.m_customData.TryGetValue("mt_exp_lugares." + Mundo, out string valor)) ? valor : "";
      if (datos == _informes) return;
      _informes = datos;
      Informados.Clear();
      string[] partes = datos.Split(';');
      for (int i = 0; i < partes.Length; i++)
      {
        string[] xz = partes[i].Split(',');
        if (xz.Length == 2 && float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
          && float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
          && ExpedicionesRules.CoordenadaValida(x) && ExpedicionesRules.CoordenadaValida(z))
          Informados.Add(new Vector2(x, z));
      }
    }

    /// <summary>
    /// Adds the place and rewrites the whole entry with round-trip formatting so that parsing
    /// yields the same floats. A duplicate or a missing player returns before anything is written.
    /// </summary>
    internal static void Recordar(Vector3 lugar)
    {
      ActualizarInformes();
      if (!Informados.Add(new Vector2(lugar.x, lugar.z)) || Player.m_localPlayer == null) return;
      StringBuilder texto = new StringBuilder();
      foreach (Vector2 item in Informados)
      {
        if (texto.Length > 0) texto.Append(';');
        texto.Append(item.x.ToString("R", CultureInfo.InvariantCulture))
          .Append(',').Append(item.y.ToString("R", CultureInfo.InvariantCulture));
      }
      // Setting _informes to the written text keeps the next ActualizarInformes from clearing and
      // reparsing the same data.
      Player.m_localPlayer.m_customData["mt_exp_lugares." + Mundo] = _informes = texto.ToString();
    }

    /// <summary>
    /// Returns the squared distance on the horizontal plane and ignores height; that is enough for
    /// ranking, and callers compare it against squared radii.
    /// </summary>
    private static float Distancia(Vector3 a, Vector3 b)
    {
      float dx = a.x - b.x;
      float dz = a.z - b.z;
      return dx * dx + dz * dz;
    }

    /// <summary>
    /// Picks the position of the destination's location type nearest to origin that is not known.
    /// Returns false when data isn't ready, destino is null, the destination has no list, or every
    /// position is known.
    /// </summary>
    internal static bool Elegir(ExpedicionesRules.Destino destino, Vector3 origen, out Vector3 lugar)
    {
      lugar = Vector3.zero;
      if (!Listo || destino == null || !Lugares.TryGetValue(destino.Id, out List<Vector3> ubicaciones)) return false;
      Distancias.Clear();
      Conocidos.Clear();
      for (int i = 0; i < ubicaciones.Count; i++)
      {
        Distancias.Add(Distancia(ubicaciones[i], origen));
        Conocidos.Add(Conocido(ubicaciones[i]));
      }
      int elegida = ExpedicionesRules.ElegirDesconocido(Distancias, Conocidos);
      if (elegida < 0) return false;
      lugar = ubicaciones[elegida];
      return true;
    }

    private static void RecibirConsulta(long remitente, string mundo)
    {
      // Answers only on the server, and only for a query naming the server's current world.
      if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || mundo != Mundo) return;
      float ahora = Time.time;
      // A sender that asks again within 5 seconds is ignored; once more than 128 senders are
      // tracked, the table is emptied rather than trimmed.
      if (UltimaConsulta.TryGetValue(remitente, out float anterior) && ahora - anterior < 5f) return;
      if (UltimaConsulta.Count > 128) UltimaConsulta.Clear();
      UltimaConsulta[remitente] = ahora;

      // Layout is the world name, the destination count, then for each destination its Id,
      // position count and positions, in Destinos order; RecibirRespuesta reads in exactly this
      // order.
      ZPackage paquete = new ZPackage();
      paquete.Write(Mundo);
      paquete.Write(ExpedicionesRules.Destinos.Length);
      for (int d = 0; d < ExpedicionesRules.Destinos.Length; d++)
      {
        ExpedicionesRules.Destino destino = ExpedicionesRules.Destinos[d];
        List<Vector3> hallados = new List<Vector3>();
        foreach (ZoneSystem.LocationInstance instancia in ZoneSystem.instance.GetLocationList())
        {
          // Positions beyond Maximo for one destination are dropped, not sent.
          if (instancia.m_location != null && instancia.m_location.m_prefabName == destino.Lugar &&
            hallados.Count < Maximo)
            hallados.Add(instancia.m_position);
        }
        paquete.Write(destino.Id);
        paquete.Write(hallados.Count);
        foreach (Vector3 lugar in hallados) paquete.Write(lugar);
      }
      ZRoutedRpc.instance.InvokeRoutedRPC(remitente, Respuesta, new object[] { paquete });
    }

    private static void RecibirRespuesta(long remitente, ZPackage paquete)
    {
      if (ZNet.instance == null || paquete == null) return;
      long dueno = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() :
        ((ZNet.instance.GetServerPeer() != null) ? ZNet.instance.GetServerPeer().m_uid : 0L);
      // Only replies from the same peer that Consultar would ask are accepted.
      if (remitente != dueno) return;
      try
      {
        // Any mismatch from here on returns with Lugares untouched, because everything is
        // collected in temporal first.
        if (paquete.ReadString() != Mundo) return;
        int cantidad = paquete.ReadInt();
        if (cantidad != ExpedicionesRules.Destinos.Length) return;
        Dictionary<string, List<Vector3>> temporal = new Dictionary<string, List<Vector3>>();
        for (int d = 0; d < cantidad; d++)
        {
          string id = paquete.ReadString();
          int total = paquete.ReadInt();
          // Rejects unknown Ids, negative or oversized counts and repeated Ids, so a bad count
          // can't size a huge list.
          if (ExpedicionesRules.Buscar(id) == null || total < 0 || total > Maximo || temporal.ContainsKey(id))
            return;
          List<Vector3> hallados = new List<Vector3>(total);
          for (int i = 0; i < total; i++)
          {
            // Un paquete ajeno no puede meter coordenadas inválidas ni invalidar la caché ya cargada.
            Vector3 lugar = paquete.ReadVector3();
            if (!ExpedicionesRules.CoordenadaValida(lugar.x) || !ExpedicionesRules.CoordenadaValida(lugar.z)) return;
            hallados.Add(lugar);
          }
          temporal.Add(id, hallados);
        }
        // Swapping the data in only after the whole package has passed keeps the cache
        // all-or-nothing.
        Lugares.Clear();
        foreach (KeyValuePair<string, List<Vector3>> item in temporal) Lugares.Add(item.Key, item.Value);
        _mundo = Mundo;
        _listo = true;
      }
      catch (Exception ex)
      {
        // A truncated package throws while reading; the error is logged once under this key and
        // the cache stays as it was.
        PRIRONOR.Core.AvisoUnaVez.Log("expediciones.ubicaciones", ex);
      }
    }

    internal static void Registrar()
    {
      // Without the routed RPC system nothing is registered.
      if (ZRoutedRpc.instance == null) return;
      ZRoutedRpc.instance.Register<string>(Consulta, RecibirConsulta);
      ZRoutedRpc.instance.Register<ZPackage>(Respuesta, RecibirRespuesta);
    }

  }

  [HarmonyPatch(typeof(ZNet), "Awake")]
  internal static class DestinosExploracionRpcPatch
  {
    /// <summary>
    /// Runs after ZNet.Awake, so both handlers are registered before any query is sent.
    /// </summary>
    private static void Postfix() { DestinosExploracion.Registrar(); }
  }
}
