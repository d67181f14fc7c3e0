/*
 * Settles PvP damage through a triangle of three styles. Every 2 s, each client's component packs
 * the local player's Espada, Agua and Norte ranks into one int. It writes that int to the player's
 * ZDO only when the value changed and this client owns the object. Factor reads the victim's
 * published value and the attacker's live ranks and hands both to TrianguloRules.Factor. Magic
 * techniques, non-player targets, self-hits, the option turned off or PvP disabled on either side
 * all yield 1.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada;

public class TrianguloJcJ : MonoBehaviour
{
    private const string Clave = "mt_rangos_estilo";
    private float _cada;
    private Player _de;
    private int _publicado = -1;
    private static readonly int Hash = Clave.GetStableHashCode();

    private void Update()
    {
        _cada -= Time.deltaTime;
        if (_cada > 0f)
            return;
        // Throttles the check to once every 2 s.
        _cada = 2f;

        Player yo = Player.m_localPlayer;
        if (yo == null)
            return;
        if (_de != yo)
        {
            _de = yo;
            // A different local player forces a publish even if its ranks pack to the same value.
            _publicado = -1;
        }
        int empaquetado = TrianguloRules.Empaquetar(
            Estilos.Rank(yo, Estilo.Espada), Estilos.Rank(yo, Estilo.Agua), Estilos.Rank(yo, Estilo.Norte));
        if (empaquetado == _publicado)
            return;
        ZNetView view = yo.GetComponent<ZNetView>();
        // Only the owner writes the ZDO. _publicado stays unchanged, so the write is retried on
        // the next check.
        if (view == null || !view.IsValid() || !view.IsOwner())
            return;
        view.GetZDO().Set(Hash, empaquetado);
        _publicado = empaquetado;
    }

    public static float Factor(Player atacante, Character objetivo, Tecnica t)
    {
        if (t == Tecnica.Magica || !(objetivo is Player victima) || atacante == null
            || victima == atacante || MTEspadaPlugin.TrianguloEscuelas == null
            || !MTEspadaPlugin.TrianguloEscuelas.Value
            || !atacante.IsPVPEnabled() || !victima.IsPVPEnabled())
            return 1f;
        DefTecnica def = Tecnicas.Def(t);
        ZNetView view = victima.GetComponent<ZNetView>();
        if (def == null || view == null || !view.IsValid())
            return 1f;
        int[] rangos = TrianguloRules.Desempaquetar(view.GetZDO().GetInt(Hash));
        int[] mios = { Estilos.Rank(atacante, Estilo.Espada), Estilos.Rank(atacante, Estilo.Agua),
                       Estilos.Rank(atacante, Estilo.Norte) };
        // Indexing by (int)Estilo requires the enum values to follow the array order Espada, Agua,
        // Norte.
        return TrianguloRules.Factor((int)def.Estilo, mios, rangos);
    }
}

public static class TrianguloRules
{
    public const float PorRango = 0.03f;
    public const float Tope = 0.18f;

    /// <summary>
    /// Espada beats Norte, Norte beats Agua and Agua beats Espada. VencidoPor is the reverse
    /// mapping.
    /// </summary>
    public static int Vence(int s) => s == (int)Estilo.Espada ? (int)Estilo.Norte
        : s == (int)Estilo.Norte ? (int)Estilo.Agua : (int)Estilo.Espada;

    public static int VencidoPor(int s) => s == (int)Estilo.Agua ? (int)Estilo.Norte
        : s == (int)Estilo.Espada ? (int)Estilo.Agua : (int)Estilo.Espada;

    /// <summary>
    /// A missing array or an out-of-range index reads as rank 0. Ranks are clamped to 0–6.
    /// </summary>
    private static int R(int[] rangos, int i) => rangos != null && i >= 0 && i < rangos.Length
        ? Math.Max(0, Math.Min(6, rangos[i])) : 0;

    public static float Factor(int s, int[] atacante, int[] defensor)
    {
        if (s < 0 || s > 2)
            return 1f;
        // Example: attacker Espada rank 4, defender Norte 5 and Agua 2. The advantage is 0.03 ×
        // min(4, 5) = 0.12, the penalty is 0.03 × 2 = 0.06, and the factor is 1.12 × 0.94 ≈ 1.053.
        float ventaja = Math.Min(Tope, PorRango * Math.Min(R(atacante, s), R(defensor, Vence(s))));
        float desventaja = Math.Min(Tope, PorRango * R(defensor, VencidoPor(s)));
        return (1f + ventaja) * (1f - desventaja);
    }

    /// <summary>Espada en los bits 0-2, agua 3-5 y norte 6-8.</summary>
    public static int Empaquetar(int espada, int agua, int norte) => Math.Max(0, Math.Min(7, espada))
        | (Math.Max(0, Math.Min(7, agua)) << 3) | (Math.Max(0, Math.Min(7, norte)) << 6);

    /// <summary>
    /// Each field takes 3 bits (0–7). Packing 4, 2, 5 gives 4 | 16 | 320 = 340, which unpacks back
    /// to 4, 2, 5.
    /// </summary>
    public static int[] Desempaquetar(int v) => new[] { v & 7, (v >> 3) & 7, (v >> 6) & 7 };
}
