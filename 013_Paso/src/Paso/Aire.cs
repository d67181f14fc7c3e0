using HarmonyLib;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Paso;

/// <summary>
/// Tōki aéreo y de choque:
///
///  · Nivel 5: doble salto aéreo — un único impulso extra por tiempo en el aire (8 de carga).
///  · Nivel 8: dash en el aire hacia donde mira la cámara, uno por tiempo en el aire (12 de carga).
///  · Nivel 4: impulso en la esquiva corriendo en suelo (6 de carga).
///
/// Todos cuelgan del manto: con el manto apagado no ocurren ni cobran.
/// </summary>
public static class Aire
{
    private static bool _usedAirJump;
    private static bool _usedAirDash;
    private static float _lastImpulse = -999f;
    public const int NivelDobleSalto = 5;
    public const int NivelImpulso = 4;
    public const int NivelImpulsoAire = 8;

    private static Rigidbody Body(Player p) => PRIRONOR.Core.Campos.Cuerpo(p);

    /// <summary>Se reinician en cada contacto con el suelo o el agua (llamado cada frame desde PasoController).</summary>
    public static void Tick(Player p)
    {
        if (p.IsOnGround() || p.IsSwimming())
        {
            _usedAirJump = false;
            _usedAirDash = false;
        }
    }

    // Solo con el manto tōki y carga suficiente (escalada por Manto.CostMultiplier); sin manto no ocurre nada.
    private static bool Pay(Player p, float cost)
    {
        if (!Manto.Active || Manto.Charge < cost * Manto.CostMultiplier(p)) return false;
        Manto.Spend(p, cost, true);
        return true;
    }
    /// <summary>Reinicia también la referencia de altura de caída, o el siguiente aterrizaje se computa desde arriba y mata al jugador por fall damage.</summary>
    private static void ResetFall(Player p)
    {
        PRIRONOR.Core.Campos.AlturaMaxAire(p) = p.transform.position.y;
    }

    public static bool TryAirJump(Player p)
    {
        // La levitación del Null es ingrávida: no admite doble salto ni impulsos.
        if (PRIRONOR.Core.Estado.Levitando) return false;
        if (_usedAirJump || p.IsOnGround() || p.IsSwimming() || p.IsAttached() ||
            ToukiRules.Level(p) < NivelDobleSalto) return false;
        if (!Pay(p, 8f)) return false;
        Rigidbody rb = Body(p);
        if (rb == null) return false;
        _usedAirJump = true;
        Vector3 v = rb.linearVelocity;
        // Fuerza de salto escalada por nivel (CoreConfig.SaltoPorNivel).
        float extra = p.m_jumpForce * (1f + ToukiRules.Level(p) * PRIRONOR.Core.CoreConfig.SaltoPorNivel.Value);
        rb.linearVelocity = new Vector3(v.x, Mathf.Max(v.y, 0f) + extra, v.z);
        ResetFall(p);
        Magia_FxBridge.Dust(p.transform.position);
        Manto.TrainDominio(p, 0.3f); // coste blando, entrenamiento ínfimo
        return true;
    }

    /// <summary>Culmina la esquiva corriendo (y el dash aéreo del nivel 8): ráfaga hacia donde se quiere ir.</summary>
    public static bool TryDodgeImpulse(Player p, Vector3 dir)
    {
        // La levitación del Null es ingrávida: nada de dashes ni impulsos.
        if (PRIRONOR.Core.Estado.Levitando) return false;
        if (!Manto.Active || p.IsAttached() || Time.time - _lastImpulse < 0.6f) return false;
        int level = ToukiRules.Level(p);
        Rigidbody rb = Body(p);
        if (rb == null) return false;

        bool airborne = !p.IsOnGround() && !p.IsSwimming();
        if (airborne)
        {
            // Imbued Dash en el aire (Lv 8): uno por tiempo en el aire, 12 + nivel de velocidad, caro.
            if (_usedAirDash || level < NivelImpulsoAire || !Pay(p, 12f)) return false;
            _usedAirDash = true;
            // Lo lidera la CÁMARA: se va hacia donde se mira.
            Vector3 leader = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
            rb.linearVelocity = leader.normalized * (12f + level) + Vector3.up * 2f;
        }
        else
        {
            if (level < NivelImpulso || !p.IsRunning() || !Pay(p, 6f)) return false;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            rb.linearVelocity = dir.normalized * (14f + level * 0.8f) + Vector3.up * 1.5f;
        }
        _lastImpulse = Time.time;
        ResetFall(p);
        Magia_FxBridge.Dust(p.transform.position);
        if (MTPasoPlugin.Afterimages.Value)
            Afterimage.SpawnTrail(p, p.transform.position, p.transform.position + rb.linearVelocity.normalized * 3f,
                MTPasoPlugin.AfterimageColor.Value);
        PasoController.MarkDash();
        Manto.TrainDominio(p, 0.5f);
        return true;
    }
}

/// <summary>Doble salto: prefix en Jump cuando el jugador local ya está en el aire.</summary>
[HarmonyPatch(typeof(Character), "Jump")]
public static class AirJumpPatch
{
    private static bool Prefix(Character __instance)
    {
        if (__instance is Player p && p == Player.m_localPlayer && !p.IsOnGround())
            return !Aire.TryAirJump(p);
        return true;
    }
}

/// <summary>Esquiva: con el manto, el impulso del tōki sustituye a la esquiva.</summary>
[HarmonyPatch(typeof(Player), "Dodge")]
public static class DodgeImpulsePatch
{
    private static bool Prefix(Player __instance, Vector3 dodgeDir)
    {
        if (__instance != Player.m_localPlayer) return true;
        return !Aire.TryDodgeImpulse(__instance, dodgeDir); // Prefix: cortado → el impulso hace de esquiva
    }
}
