/*
 * Two breath utilities and the status effect that one of them applies. Second wind heals in one of
 * two ways. With the toki mantle active and holding at least 5 charge, it spends part of the
 * charge and heals at least 15. Otherwise it costs 40 stamina and heals 20. Breath restores 30
 * stamina and applies SE_Respiracion, which doubles stamina regeneration. Each ability then runs a
 * short effects coroutine on UtilidadesController.Instance, which stops early if the player is
 * gone or dead.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Core.Touki;
using UnityEngine;
using Vivace = PRIRONOR.Core.Habilidades.Habilidad;

namespace PRIRONOR.Espada;

/// <summary>Segundo aliento: con manto de toki suficiente gasta parte de su carga para curar; si no, cobra 40 de
///     resistencia y cura 20.</summary>
public class UtilSegundoAliento : DefUtilidad
{
    protected override bool PuedeAhora(Player p)
    {
        if (!base.PuedeAhora(p))
            return false;
        // Uses the same test as Lanzar, so the cast cannot reach the stamina branch without 40
        // stamina.
        if ((Manto.Active && Manto.Charge >= 5f) || p.HaveStamina(40f))
            return true;
        Vivace.Avisar(p, TextoSinEstamina());
        return false;
    }

    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        float curado;
        if (Manto.Active && Manto.Charge >= 5f)
            curado = Mathf.Max(15f, Manto.Spend(p, Manto.Charge * 0.4f / Mathf.Max(0.01f, Manto.CostMultiplier(p)), true));
        else
        {
            p.UseStamina(40f);
            curado = 20f;
        }
        p.Heal(curado, true);
        p.GetSEMan()?.AddStatusEffect(SE_SegundoAliento.Hash, true, 0, 0f, -1);
        SonidoHabilidad.Reproducir(Pecho(p), "vida", 2, 0.4f);
        TajoAnillo.Onda(p.transform.position + Vector3.up * 0.15f, Vector3.up, Color, 1.8f);
        TrazosViento.Rizos(Pecho(p), Vector3.up, 6, Color, 1.2f);
        UtilidadesController.Instance.StartCoroutine(Espiral(p, Color));
    }

    private static IEnumerator Espiral(Player p, Color c)
    {
        for (int i = 0; i < 4; i++)
        {
            if (p == null || p.IsDead())
                yield break;
            // Rings rise 0.45 m each (0.3, 0.75, 1.2, 1.65) and shrink by 0.1. Droplets appear on
            // i = 1 and 3.
            Vector3 pecho = p.transform.position + Vector3.up * (0.3f + 0.45f * i);
            TrazosViento.Giro(pecho, 1.25f - 0.1f * i, 6, 1f, c, 3f);
            if (i % 2 == 1)
                PasivasNuevasVfx.Gotas(pecho, c);
            yield return new WaitForSeconds(0.2f);
        }
    }
}

public class SE_Respiracion : StatusEffect
{
    public const string Name = "MT_UtilRespiracion";
    public static readonly int Hash = Name.GetStableHashCode();
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= 2f;
}

public class UtilRespiracion : DefUtilidad
{
    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        Vector3 pecho = Pecho(p);
        p.AddStamina(30f);
        SonidoHabilidad.Reproducir(pecho, "aire", 3, 0.9f);
        p.GetSEMan()?.AddStatusEffect(SE_Respiracion.Hash, true, 0, 0f, -1);
        TrazosViento.Giro(pecho, 1.1f, 5, 1f, Color, 0.8f);
        TrazosViento.Rizos(pecho, Vector3.up, 4, Color, 0.9f);
        UtilidadesController.Instance.StartCoroutine(Pulsos(p, Color));
    }

    private static IEnumerator Pulsos(Player p, Color c)
    {
        for (int i = 0; i < 3; i++)
        {
            // The wait comes before each pulse, so the three pulses land at 0.45, 0.9 and 1.35 s,
            // with alternating spin.
            yield return new WaitForSeconds(0.45f);
            if (p == null || p.IsDead())
                yield break;
            Vector3 pecho = Pecho(p);
            TrazosViento.Giro(pecho, 1.3f + 0.2f * i, 6, i % 2 == 0 ? -1f : 1f, c, 2.5f);
            PasivasNuevasVfx.Corriente(pecho, Frente(p), c);
        }
    }
}
