/*
 * Holds the expedition rules that don't touch the game: the fixed destination table, cost,
 * duration, refund and success odds per company, the seeded outcome roll, nearest-unknown
 * selection, and the text format stored on the player. The per-company arrays are indexed by the
 * Compania value, so their order must follow the enum. Escribir and Leer are inverses, using five
 * colon-separated fields, or seven when a target position is present.
 */
using System;
using System.Globalization;

namespace PRIRONOR.Gremio.Expediciones
{
  // Memorias y grandes amenazas que el Gremio envía a explorar desde el tablón.
  public static class ExpedicionesRules
  {
    public enum Compania { Rastreadores, Veteranos, Elite }
    public enum Resultado { Exito, Parcial, Fracaso }
    /// <summary>
    /// Lugar is matched against location prefab names on the server; Peligro drives cost, duration
    /// and odds, and Jefe raises the cost base.
    /// </summary>
    public sealed class Destino
    {
      public string Id;
      public string Lugar;
      public int Peligro;
      public bool Jefe;
    }

    /// <summary>
    /// A running expedition; X and Z carry meaning only when TieneLugar is set.
    /// </summary>
    public sealed class EnCurso
    {
      public string Destino;
      public Compania Compania;
      public Resultado Resultado;
      public double Llega;
      public int Coste;
      public bool TieneLugar;
      public float X;
      public float Z;
    }
    public static readonly Destino[] Destinos =
    {
      new Destino { Id = "eikthyr", Lugar = "Eikthyrnir", Peligro = 1, Jefe = true },
      new Destino { Id = "elder", Lugar = "GDKing", Peligro = 2, Jefe = true },
      new Destino { Id = "cripta", Lugar = "Crypt2", Peligro = 2 },
      new Destino { Id = "troll", Lugar = "TrollCave02", Peligro = 2 },
      new Destino { Id = "bonemass", Lugar = "Bonemass", Peligro = 3, Jefe = true },
      new Destino { Id = "hundida", Lugar = "SunkenCrypt4", Peligro = 3 },
      new Destino { Id = "moder", Lugar = "Dragonqueen", Peligro = 4, Jefe = true },
      new Destino { Id = "escarcha", Lugar = "MountainCave02", Peligro = 4 },
      new Destino { Id = "yagluth", Lugar = "GoblinKing", Peligro = 5, Jefe = true },
      new Destino { Id = "fulin", Lugar = "GoblinCamp2", Peligro = 5 },
      new Destino { Id = "reina", Lugar = "Mistlands_DvergrBossEntrance1", Peligro = 6, Jefe = true },
      new Destino { Id = "fader", Lugar = "FaderLocation", Peligro = 7, Jefe = true }
    };
    /// <summary>
    /// Indexed by Compania: price multiplier, success percent, partial percent, refund percent and
    /// duration factor.
    /// </summary>
    private static readonly float[] Precio = { 1f, 2f, 3.5f };
    private static readonly int[] Exito = { 55, 70, 85 };
    private static readonly int[] Parcial = { 25, 20, 12 };
    private static readonly int[] Devuelve = { 0, 25, 50 };
    private static readonly float[] Rapidez = { 1f, 1f, 0.75f };

    public static Destino Buscar(string id)
    {
      foreach (Destino d in Destinos) if (d.Id == id) return d;
      return null;
    }
    /// <summary>
    /// Takes a base of 150 for bosses or 90 otherwise, times danger and price, rounded to tens.
    /// Math.Round sends halves to even: eikthyr with Elite is 150 * 1 * 3.5 / 10 = 52.5, which
    /// becomes 52 and a cost of 520. A crypt (90, danger 2) with Veteranos costs 360.
    /// </summary>
    public static int Coste(Destino d, Compania c)
    {
      return (int)System.Math.Round((d.Jefe ? 150 : 90) * d.Peligro * Precio[(int)c] / 10.0) * 10;
    }
    /// <summary>
    /// Result is in days; danger 3 gives 2 with Rastreadores and 1.5 with Elite.
    /// </summary>
    public static float Dias(Destino d, Compania c)
    {
      return (1f + d.Peligro / 3f) * Rapidez[(int)c];
    }
    /// <summary>
    /// Integer division truncates: a cost of 360 refunds 90 with Veteranos and nothing with
    /// Rastreadores.
    /// </summary>
    public static int Devolucion(int coste, Compania c)
    {
      return coste * Devuelve[(int)c] / 100;
    }
    // Cuanto mayor el peligro, más difícil; la compañía cara lo disimula.
    public static int ProbExito(Destino d, Compania c)
    {
      // Loses 4 points per danger level above 1, with a floor of 10; Rastreadores at danger 7 gets
      // 55 - 24 = 31.
      return System.Math.Max(10, Exito[(int)c] - 4 * (d.Peligro - 1));
    }
    public static int ProbParcial(Compania c) { return Parcial[(int)c]; }
    /// <summary>
    /// Mixes the seed through a multiply and a shift, then reduces it to 0..99 after the unsigned
    /// cast. A roll below the success chance is success, the next ProbParcial values are partial,
    /// and the rest are failure; Rastreadores at danger 1 gives 0-54 success, 55-79 partial and
    /// 80-99 failure.
    /// </summary>
    public static Resultado Decidir(Destino d, Compania c, int semilla)
    {
      int dado = (int)((uint)(semilla * unchecked((int)0x9E3779B1) ^ (int)((uint)(semilla * unchecked((int)0x9E3779B1)) >> 15)) % 100);
      int exito = ProbExito(d, c);
      if (dado < exito) return Resultado.Exito;
      if (dado >= exito + ProbParcial(c)) return Resultado.Fracaso;
      return Resultado.Parcial;
    }
    /// <summary>
    /// Null gives an empty string, which Leer reads back as null; round-trip formatting keeps
    /// doubles and floats exact when reparsed.
    /// </summary>
    public static string Escribir(EnCurso e)
    {
      return e == null ? "" : string.Join(":",
        e.Destino, ((int)e.Compania).ToString(CultureInfo.InvariantCulture),
        ((int)e.Resultado).ToString(CultureInfo.InvariantCulture), e.Llega.ToString("R", CultureInfo.InvariantCulture),
        e.Coste.ToString(CultureInfo.InvariantCulture))
        + (e.TieneLugar ? ":" + e.X.ToString("R", CultureInfo.InvariantCulture) + ":" +
          e.Z.ToString("R", CultureInfo.InvariantCulture) : "");
    }

    public static bool CoordenadaValida(float valor)
    {
      // Rejects NaN, infinities and any value beyond 50000 units from the origin on one axis.
      return !float.IsNaN(valor) && !float.IsInfinity(valor) && System.Math.Abs(valor) <= 50000f;
    }

    /// <summary>
    /// Returns the index of the smallest distance not marked known, or -1 for null or mismatched
    /// lists or when none qualifies. The strict comparison keeps the first of equal distances, and
    /// NaN and negative entries are skipped.
    /// </summary>
    public static int ElegirDesconocido(System.Collections.Generic.IList<float> distancias,
      System.Collections.Generic.IList<bool> conocidos)
    {
      if (distancias == null || conocidos == null || distancias.Count != conocidos.Count) return -1;
      int mejor = -1;
      float distancia = float.MaxValue;
      for (int i = 0; i < distancias.Count; i++)
      {
        if (conocidos[i] || float.IsNaN(distancias[i]) || distancias[i] < 0f || distancias[i] >= distancia) continue;
        distancia = distancias[i];
        mejor = i;
      }
      return mejor;
    }
    /// <summary>
    /// Returns null for any malformed entry: wrong field count, unknown destination, company or
    /// result outside 0..2, non-finite arrival, negative cost, or, with seven fields, an unparsable
    /// or out-of-range position.
    /// </summary>
    public static EnCurso Leer(string s)
    {
      if (string.IsNullOrEmpty(s)) return null;
      string[] p = s.Split(':');
      CultureInfo inv = CultureInfo.InvariantCulture;
      if ((p.Length != 5 && p.Length != 7) || Buscar(p[0]) == null ||
        !int.TryParse(p[1], NumberStyles.Integer, inv, out int c) || c < 0 || c > 2 ||
        !int.TryParse(p[2], NumberStyles.Integer, inv, out int r) || r < 0 || r > 2 ||
        !double.TryParse(p[3], NumberStyles.Float, inv, out double llega) ||
        double.IsNaN(llega) || double.IsInfinity(llega) ||
        !int.TryParse(p[4], NumberStyles.Integer, inv, out int coste) || coste < 0)
        return null;
      EnCurso resultado = new EnCurso
      {
        Destino = p[0], Compania = (Compania)c, Resultado = (Resultado)r, Llega = llega, Coste = coste
      };
      if (p.Length == 7)
      {
        if (!float.TryParse(p[5], NumberStyles.Float, inv, out resultado.X) ||
          !float.TryParse(p[6], NumberStyles.Float, inv, out resultado.Z) ||
          !CoordenadaValida(resultado.X) || !CoordenadaValida(resultado.Z)) return null;
        resultado.TieneLugar = true;
      }
      return resultado;
    }
  }
}
